/*
 * Builds an Android project description, either plain Gradle or Visual Studio with Gradle, from
 * Arguments, and registers a Bee C# action that writes the project's generated files. Setup builds
 * the project once to learn its target file list, then registers Run against those targets and the
 * given inputs. When the action executes, Run removes stale asset pack manifests, rebuilds the
 * project from the same arguments, checks that the number of generated files equals the declared
 * targets, and writes each file's text to disk. Both paths go through CreateProject, so the file
 * set declared at setup matches what Run produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using NiceIO;
using PlayerBuildProgramLibrary;
using Unity.Android.Gradle;
using Unity.Android.Types;

namespace AndroidPlayerBuildProgram.Actions
{
    class ActionGenerateProjectFiles
    {
        /// <summary>
        /// Bee stores this object with the action and hands it back to Run, which rebuilds the
        /// project from it.
        /// </summary>
        internal class Arguments
        {
            public string ProjectPath;
            public AndroidArchitecture Architectures;
            public AndroidBuildSystem BuildSystem;
            /// <summary>
            /// Used by both build systems and by CleanAssetPackManifests, which reads AssetPacks
            /// and PackageName from it.
            /// </summary>
            public AndroidGradleProjectCreateInfo GradleProjectCreateInfo;
            public AndroidVisualStudioProjectCreateInfo VisualStudioCreateInfo;
        }

        public static void Run(CSharpActionContext context, Arguments arguments)
        {
            // Ensure all AssetPack manifests are cleaned up before running gradle to not have wrong files generated
            CleanAssetPackManifests(arguments);

            var project = CreateProject(arguments);

            // Generate all files
            var fileContents = project.GenerateFileContents();
            // Only the counts are compared, not the paths, and a mismatch in either direction
            // throws before anything is written.
            if (fileContents.Count != context.Targets.Length)
            {
                var exceptionText = string.Format("Android Gradle project produced more files '{0}' than what we specified in target files '{1}'\nExpected:\n{2}\nWas:\n{3}\n", fileContents.Count, context.Targets.Length, String.Join("\n", context.Targets.Select(p => p.ToString())), String.Join("\n", fileContents.Select(p => p.Key.ToString())));
                throw new Exception(exceptionText);
            }

            // Write to disk
            foreach (var fileContent in fileContents)
            {
                // Each dictionary key is a generated file path and each value is its full text
                // content.
                var path = fileContent.Key.ToNPath();

                path.WriteAllText(fileContent.Value);
            }
        }


        public static IEnumerable<NPath> Setup(ActionGenerateProjectFiles.Arguments arguments, IEnumerable<NPath> inputFiles)
        {
            var project = CreateProject(arguments);
            // The targets are fixed here at setup, before Run ever executes.
            var targetFiles = project.GetTargetFiles().Select(p => p.ToNPath()).ToArray();

            Backend.Current.AddCSharpAction(
                "ActionGenerateProjectFiles",
                targetFiles,
                inputFiles.ToArray(),
                Run,
                arguments);

            return targetFiles;
        }

        static AndroidProjectGradle CreateProject(Arguments arguments)
        {
            var targetDeviceTypes = AndroidTargetDeviceType.GetTargetDeviceTypes(arguments.Architectures);

            // Only Gradle and VisualStudio are handled; any other value falls through to the
            // exception below.
            switch (arguments.BuildSystem)
            {
                case AndroidBuildSystem.Gradle:
                    return new AndroidProjectGradle(arguments.ProjectPath, arguments.GradleProjectCreateInfo,
                        targetDeviceTypes);
                case AndroidBuildSystem.VisualStudio:
                    // The Visual Studio variant also takes the Gradle info, and it must derive
                    // from AndroidProjectGradle to be returned here.
                    return new AndroidProjectVisualStudioGradle(arguments.ProjectPath, arguments.VisualStudioCreateInfo,
                        arguments.GradleProjectCreateInfo, targetDeviceTypes);
            }

            throw new NotImplementedException(string.Format("Unknown android build system: {0}", arguments.BuildSystem));
        }

        static void CleanAssetPackManifests(Arguments arguments)
        {
            // If there are no asset packs its fine to make no changes to unitys generated gradle files
            if (arguments.GradleProjectCreateInfo.AssetPacks == null)
                return;
            
            // The manifests live under the launcher module's build intermediates.
            var path = new NPath(arguments.ProjectPath + "/" + AndroidProjectGradle.LauncherName + "/build/intermediates/asset_pack_manifests");
            if (!path.DirectoryExists()) return;

            foreach (var manifestFile in path.Files("AndroidManifest.xml", true))
            {
                var content = manifestFile.ReadAllText();
                // If any manifest lacks the exact attribute package="<PackageName>", the whole
                // asset_pack_manifests directory is deleted and the scan stops at that file.
                if (!content.Contains("package=\"" + arguments.GradleProjectCreateInfo.PackageName + "\""))
                {
                    path.Delete();
                    break;
                }
            }
        }
    }
}
