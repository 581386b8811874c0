/*
 * Builds samples whose staging folder is altered before the program runs, then checks how player
 * data is split, how launcher icons and styles are copied, and what goes into the symbols zip.
 * WriteBytes is the shared staging step: it creates the parent folder and writes a zero-filled
 * file of a given length, so tests control sizes and existence exactly. A stage callback runs
 * after the sample is written and before the build starts, so files it adds or deletes replace
 * what the sample provides.
 */
using System.IO;
using System.Linq;
using Unity.Android.Types;
using Xunit;
using static Tests.SampleBuild;

namespace Tests
{
    /// <summary>
    /// The rules beneath player data, Gradle resources and symbols.
    /// </summary>
    public class RuleTests
    {
        const string Res = Project + "/launcher/src/main/res";

        static void WriteBytes(NiceIO.NPath file, int length)
        {
            file.Parent.CreateDirectory();
            File.WriteAllBytes(file.ToString(), new byte[length]);
        }

        /// <summary>
        /// A file of exactly 1048576 bytes becomes a single split0 part with no split1, while a
        /// file one byte shorter stays whole. A 2 MB file under StreamingAssets is not split but
        /// lands in the library's assets root.
        /// </summary>
        [Fact]
        public void Splitting_StartsAtOneMegabyteAndSkipsStreamingAssets()
        {
            var build = SampleBuild.Run(stage: folder =>
            {
                WriteBytes(folder.Combine("Temp/StagingArea/Data/sharedassets1.assets"), 1024 * 1024);
                WriteBytes(folder.Combine("Temp/StagingArea/Data/level1"), 1024 * 1024 - 1);
                WriteBytes(folder.Combine("Temp/StagingArea/Data/StreamingAssets/extra.assets"), 2 * 1024 * 1024);
            }).Succeeded();
            Assert.Equal(1024 * 1024, build.Bytes($"{Data}/sharedassets1.assets.split0").Length);
            Assert.False(build.Exists($"{Data}/sharedassets1.assets.split1"));
            Assert.Equal(1024 * 1024 - 1, build.Bytes($"{Data}/level1").Length);
            Assert.Equal(2 * 1024 * 1024, build.Bytes($"{Project}/unityLibrary/src/main/assets/extra.assets").Length);
        }

        [Fact]
        public void Icons_AdaptiveLayersKeepTheAdaptiveIconsAndRoundIconsNeedSupport()
        {
            // Round icons are marked unsupported while an adaptive layer and a round icon are
            // staged. The anydpi-v26 adaptive icon must still be written, the staged 3-byte layer
            // becomes the background, and the foreground and round icons must match the package's
            // own files.
            var build = SampleBuild.Run(sample => sample.AndroidConfig.GradleResourcesInformation.RoundIconsSupported = false, folder =>
            {
                foreach (var icon in new[] { "res.mdpi.adaptive_icon-0.png", "res.mdpi.app_icon_round.png" })
                    WriteBytes(folder.Combine("Temp/StagingArea", icon), 3);
            }).Succeeded();
            Assert.True(build.Exists($"{Res}/mipmap-anydpi-v26/app_icon.xml"));
            Assert.Equal(3, build.Bytes($"{Res}/mipmap-mdpi/ic_launcher_background.png").Length);
            Assert.Equal(build.Bytes("PlayerPackage/Apk/res/mipmap-mdpi/ic_launcher_foreground.png"), build.Bytes($"{Res}/mipmap-mdpi/ic_launcher_foreground.png"));
            Assert.Equal(build.Bytes("PlayerPackage/Apk/res/mipmap-mdpi/app_icon_round.png"), build.Bytes($"{Res}/mipmap-mdpi/app_icon_round.png"));
        }

        /// <summary>
        /// Target SDK 33 must produce a values-v33 styles file, and with rendering outside the safe
        /// area the values-v28 styles are copied from the package unchanged.
        /// </summary>
        [Fact]
        public void Styles_UpToTheTargetSdkAndUnpatchedOutsideTheSafeArea()
        {
            var build = SampleBuild.Run(sample =>
            {
                sample.AndroidConfig.GradleResourcesInformation.TargetSDKVersion = 33;
                sample.ManifestConfig.RenderOutsideSafeArea = true;
            }).Succeeded();
            Assert.True(build.Exists($"{Res}/values-v33/styles.xml"));
            Assert.Equal(build.Read("PlayerPackage/Apk/res/values-v28/styles.xml"), build.Read($"{Res}/values-v28/styles.xml"));
        }

        [Fact]
        public void Symbols_DisabledMakesNoZip()
        {
            // Disabling symbols must leave no zip, and output.json reports the package as null.
            var build = SampleBuild.Run(sample => sample.AndroidConfig.CreateSymbols = AndroidCreateSymbols.Disabled).Succeeded();
            Assert.False(build.Exists(SymbolsZip));
            Assert.Contains("\"SymbolsPackage\": null", build.Read("output.json"));
        }

        /// <summary>
        /// The staged arm64 libmain.sym.so is deleted and a 5-byte libunity.dbg.so is added. The
        /// build only warns about libmain and skips it, takes the .dbg.so for libunity, and still
        /// zips libmain for armeabi-v7a.
        /// </summary>
        [Fact]
        public void Symbols_DebugSymbolsArePreferredAndAMissingSymbolIsAWarning()
        {
            var build = SampleBuild.Run(sample => sample.AndroidConfig.CreateSymbols = AndroidCreateSymbols.DebugSymbolSo, folder =>
            {
                var symbols = folder.Combine("PlayerPackage/Variations/mono2x/Release/Symbols");
                symbols.Combine("arm64-v8a/libmain.sym.so").Delete();
                WriteBytes(symbols.Combine("arm64-v8a/libunity.dbg.so"), 5);
            }).Succeeded();
            Assert.Contains("warning: Failed to locate 'libmain.{.dbg.so,.sym.so,.so}' symbol in PlayerPackage/Variations/mono2x/Release/Symbols/arm64-v8a", build.Errors);
            Assert.False(build.Exists($"{Project}/unityLibrary/symbols/arm64-v8a/libmain.so"));
            Assert.Equal(5, build.Bytes($"{Project}/unityLibrary/symbols/arm64-v8a/libunity.so").Length);
            Assert.Contains("armeabi-v7a/libmain.so", build.ArchiveEntries(SymbolsZip).Keys);
        }
    }
}
