/*
 * Plain data holder for how the player is built: target architectures, scripting backend, build
 * type and system, split mode, Gradle and Visual Studio project inputs, custom asset packs,
 * preloaded Java classes and the symbols option.
 */
using Unity.Android.Types;

namespace AndroidPlayerBuildProgram.Data
{
    public class AndroidPlayerBuildConfiguration
    {
        /// <summary>
        /// A [Flags] value, so ARMv7 | ARM64 is 3; GetTargetDeviceTypes turns it into one device
        /// type per set bit.
        /// </summary>
        public AndroidArchitecture Architectures;
        public AndroidScriptingImplementation ScriptingImplementation;
        public AndroidBuildType BuildType;
        public AndroidBuildSystem BuildSystem;
        public AndroidVisualStudioProjectCreateInfo VisualStudioCreateInfo;
        public AndroidApplicationSplitMode ApplicationSplitMode;
        public AndroidGradleResourcesInformation GradleResourcesInformation;
        public AndroidGradleProjectCreateInfo GradleProjectCreateInfo;
        public bool PatchPackage;
        public string[] CustomAssetPacks;
        public string SevenZipPath;
        public string[] PreloadedJavaClasses;
        public AndroidCreateSymbols CreateSymbols;
    }
}
