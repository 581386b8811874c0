/*
 * Supplies the list of features to check, namely every name in GenerateManifests.UsedFeatures, and
 * reports IgnoreSystemAssemblies as true.
 */
using System.Collections.Generic;
using AndroidPlayerBuildProgram.Actions;
using PlayerBuildProgramLibrary;

namespace AndroidPlayerBuildProgram.Data
{
    internal class AndroidFeatureChecks : FeatureChecks
    {
        public override bool IgnoreSystemAssemblies => true;
        public override IEnumerable<string> Features
        {
            get
            {
                // Being an iterator, this re-reads UsedFeatures on each enumeration, so later
                // changes to that collection are seen.
                foreach (var feature in GenerateManifests.UsedFeatures)
                    yield return feature;
            }
        }
    }
}
