/*
 * Sorts build assets into asset pack types and saves the result as the output of a Bee C# action.
 * Setup registers Run as the action that produces one target file from the given input files, and
 * hands it the arguments. When the backend runs the action, Run classifies each asset by its
 * destination path and feeds it to AssetPacksDistribution. WriteResult then serializes the
 * collected output information to the first target.
 */
using Bee.Core;
using System.Collections.Generic;
using NiceIO;
using Bee.Serialization;
using System.Linq;
using System;
using Unity.Android.Gradle;

namespace AndroidPlayerBuildProgram.Actions
{
    class ActionAssetPackDistribution
    {
        public static void Run(CSharpActionContext context, Arguments arguments)
        {
            var assetPackDistribution = new AssetPacksDistribution();
            foreach (AssetInputInformation assetInfo in arguments.Assets)
            {
                // Classification looks at the destination path, not the source, to decide whether
                // the asset lands under the streaming assets folder.
                bool isInStreamingAssetsFolder = new NPath(assetInfo.DestinationFile).IsChildOf(AndroidProjectGradle.StreamingAssets);

                AssetPacksDistribution.AssetType type;
                if (isInStreamingAssetsFolder)
                {
                    // Files located in StreamingsAssets folder marked as InstallTime asset pack type
                    type = AssetPacksDistribution.AssetType.InstallTime;
                }
                else
                {
                    // First scene should always on base module
                    type = AndroidProjectGradle.IsFirstSceneResource(assetInfo.DestinationFile)
                        ? AssetPacksDistribution.AssetType.Base
                        : AssetPacksDistribution.AssetType.OnDemand; // Put all the other assets on OnDemand pack
                }
                // Assets are registered by source file, so the output refers to each asset by the
                // path it is read from.
                assetPackDistribution.RegisterAsset(assetInfo.SourceFile, type);
            }

            var result = assetPackDistribution.GetOutputInformation();
            // Targets[0] is the single target file that Setup passed to the backend.
            WriteResult(context.Targets[0], result);
        }

        static void WriteResult(NPath path, AssetPacksDistribution.AssetPacksOutputInformation result)
        {
            var writer = new ObjectsToDisk();
            writer.Add(result);
            writer.Write(path.ToString());
            // The timestamp is set explicitly after writing, so the file's modification time marks
            // the end of this action.
            path.SetLastWriteTimeUtc(DateTime.UtcNow);
        }

        public static NPath Setup(NPath targetFile , IEnumerable<NPath> inputFiles, Arguments arguments)
        {
            // The target list holds only targetFile, and the arguments are stored with the action
            // so Run receives them when it executes.
            Backend.Current.AddCSharpAction(
                "ActionAssetPackDistribution",
                new NPath[] { targetFile },
                inputFiles.ToArray(),
                Run,
                arguments
                );

            return targetFile;
        }

        internal class AssetInputInformation
        {
            public string SourceFile;
            public string DestinationFile;

            public override string ToString() { return SourceFile + " -> " + DestinationFile; }
        }
        
        internal class Arguments
        {
            public AssetInputInformation[] Assets;
        }
    }
}
