/*
 * Builds samples under the OBB, asset pack and custom asset pack settings and checks where each
 * piece of player data lands: in the library's assets, in an OBB archive, or in separate Gradle
 * asset pack modules. Archive contents come from SampleBuild.ArchiveEntries, a map from entry path
 * to compression method, so tests check both which files are present and how each is stored.
 * Gradle wiring is checked by searching settings.gradle and the module build.gradle files for the
 * include and asset pack lines the build writes.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static Tests.SampleBuild;

namespace Tests
{
    /// <summary>
    /// The split modes: OBB, asset packs and custom asset packs.
    /// </summary>
    public class SplitModeTests
    {
        const string Assets = Project + "/unityLibrary/src/main/assets";

        [Fact]
        public void Obb_HoldsTheDataOutsideTheFirstScene()
        {
            var build = SampleBuild.Run("OBB").Succeeded();
            Assert.Contains("\"Obb\": \"Build/Game.main.obb\"", build.Read("output.json"));
            var entries = build.ArchiveEntries("Build/Game.main.obb");
            // Data outside the first scene goes into the OBB; data.unity3d, the table, the video
            // and the guid entry are expected stored uncompressed, and the rest deflated.
            var expected = new Dictionary<string, string>
            {
                ["assets/bin/Data/level1"] = "Deflate",
                ["assets/bin/Data/sharedassets1.assets"] = "Deflate",
                ["assets/bin/Data/Managed/Assembly-CSharp.dll"] = "Deflate",
                ["assets/bin/Data/Managed/EngineApi.dll"] = "Deflate",
                ["assets/bin/Data/data.unity3d"] = "Store",
                ["assets/config.json"] = "Deflate",
                ["assets/table.bytes"] = "Store",
                ["assets/intro.mp4"] = "Store",
                ["unity_obb_guid"] = "Store",
            };
            // Ordering both sides by key makes the check independent of listing order while still
            // demanding the exact set, so a missing or extra entry, or a different method, fails.
            Assert.Equal(expected.OrderBy(e => e.Key), entries.OrderBy(e => e.Key));
            // The first scene, the second part of the split sharedassets0 and the global managers
            // stay in the APK data.
            foreach (var file in new[] { "level0", "sharedassets0.assets.split1", "globalgamemanagers", "globalgamemanagers.assets", "unity default resources" })
                Assert.True(build.Exists($"{Data}/{file}"), file);
            Assert.False(build.Exists($"{Data}/level1") || build.Exists($"{Assets}/config.json") || build.Exists($"{Data}/Managed"));
            // The guid file left in the library's assets must parse as a GUID.
            Assert.True(System.Guid.TryParse(build.Read($"{Assets}/unity_obb_guid"), out _));
            // Reading the OBB needs READ_EXTERNAL_STORAGE in the library manifest.
            Assert.Contains("android.permission.READ_EXTERNAL_STORAGE", Manifest.Permissions(build.Xml(LibraryManifest)));
        }

        [Fact]
        public void Obb_SitsInTheLibraryForAnIdeProjectAndInTheOutputPerCpu()
        {
            // For an IDE project on a Windows host, the OBB sits in unityLibrary under the product
            // name. A PushObb.cmd script pushes it with the Windows adb path to the main OBB name
            // for version 1 of the package.
            var ide = SampleBuild.Run(sample => sample.AndroidConfig.GradleProjectCreateInfo.HostPlatform = Unity.Android.Types.AndroidHostPlatform.Windows64, null, "OBB", "IdeProject").Succeeded();
            Assert.Contains("\"Obb\": \"Build/Game/unityLibrary/SampleGame.main.obb\"", ide.Read("output.json"));
            Assert.Contains("assets/bin/Data/level1", ide.ArchiveEntries($"{Project}/unityLibrary/SampleGame.main.obb").Keys);
            Assert.Contains(@"AndroidSDK\platform-tools\adb.exe push SampleGame.main.obb /sdcard/Android/obb/com.example.samplegame/main.1.com.example.samplegame.obb",
                ide.Read($"{Project}/unityLibrary/PushObb.cmd"));

            // Building an APK per CPU architecture puts the OBB in the project folder and writes
            // no push script.
            var perCpu = SampleBuild.Run(sample => sample.AndroidConfig.GradleProjectCreateInfo.BuildApkPerCpuArchitecture = true, null, "OBB").Succeeded();
            Assert.True(perCpu.Exists($"{Project}/SampleGame.main.obb"));
            Assert.False(perCpu.Exists($"{Project}/unityLibrary/PushObb.cmd"));
        }

        [Fact]
        public void AssetPacks_RouteTheDataIntoTheBaseTheCoreAndTheStreamingPack()
        {
            // Asset packs split the data three ways: the first scene stays in the base module, the
            // rest of the data and the managed code go into UnityDataAssetPack, and streaming
            // assets go into UnityStreamingAssetsPack. Both modules are included in
            // settings.gradle and listed by the launcher.
            var build = SampleBuild.Run("AssetPacks").Succeeded();
            Assert.Contains("\"AssetType\": \"FastFollow\"", build.Read($"{Artifacts}/AssetPacks/assets_info.json"));
            var core = $"{Project}/UnityDataAssetPack/src/main/assets";
            foreach (var file in new[] { "bin/Data/level1", "bin/Data/sharedassets1.assets", "bin/Data/datapack.unity3d", "bin/Data/Managed/Assembly-CSharp.dll" })
                Assert.True(build.Exists($"{core}/{file}"), file);
            Assert.True(build.Exists($"{Project}/UnityStreamingAssetsPack/src/main/assets/config.json"));
            Assert.True(build.Exists($"{Data}/level0") && build.Exists($"{Data}/sharedassets0.assets.split0"));
            Assert.False(build.Exists($"{Data}/level1") || build.Exists($"{Assets}/config.json") || build.Exists($"{core}/bin/Data/level0"));
            Assert.Contains("include ':UnityDataAssetPack'\ninclude ':UnityStreamingAssetsPack'", build.Read($"{Project}/settings.gradle"));
            Assert.Contains("assetPacks = [\":UnityDataAssetPack\", \":UnityStreamingAssetsPack\"]", build.Read($"{Project}/launcher/build.gradle"));
            // The data pack is expected to be delivered on demand and the streaming pack at
            // install time.
            Assert.Contains("deliveryType = \"on-demand\"", build.Read($"{Project}/UnityDataAssetPack/build.gradle"));
            Assert.Contains("deliveryType = \"install-time\"", build.Read($"{Project}/UnityStreamingAssetsPack/build.gradle"));
        }

        [Fact]
        public void AssetPacks_OnlyPacksThatGotFilesAreDeclared()
        {
            // Deleting the staged StreamingAssets folder leaves the streaming pack with no files,
            // so no module is created or included for it, while the data pack remains.
            var build = SampleBuild.Run(null, folder => folder.Combine("Temp/StagingArea/Data/StreamingAssets").Delete(), "AssetPacks").Succeeded();
            Assert.DoesNotContain("UnityStreamingAssetsPack", build.Read($"{Project}/settings.gradle"));
            Assert.False(build.Exists($"{Project}/UnityStreamingAssetsPack"));
            Assert.True(build.Exists($"{Project}/UnityDataAssetPack/build.gradle"));
        }

        [Fact]
        public void CustomAssetPacks_AreCopiedAndDeclared()
        {
            // Each .androidpack folder under Assets becomes a module of that name with its files
            // under src/main/assets. LevelPack's build.gradle is copied from its source folder,
            // while MusicPack's build.gradle names its pack.
            var build = SampleBuild.Run("CustomAssetPacks").Succeeded();
            Assert.Equal(build.Bytes("Assets/LevelPack.androidpack/levels/level-a.bin"), build.Bytes($"{Project}/LevelPack/src/main/assets/levels/level-a.bin"));
            // Files(true) lists the module's assets recursively, and the result must be exactly
            // one relative path, so the pack's build.gradle or any other extra file must not land
            // in assets.
            Assert.Equal(new[] { "levels/level-a.bin" }, build.Path($"{Project}/LevelPack/src/main/assets").Files(true).Select(f => f.RelativeTo(build.Path($"{Project}/LevelPack/src/main/assets")).ToString()));
            Assert.Equal(build.Read("Assets/LevelPack.androidpack/build.gradle"), build.Read($"{Project}/LevelPack/build.gradle"));
            Assert.True(build.Exists($"{Project}/MusicPack/src/main/assets/theme.ogg"));
            Assert.Contains("packName = \"MusicPack\"", build.Read($"{Project}/MusicPack/build.gradle"));
            Assert.Contains("include ':LevelPack'\ninclude ':MusicPack'", build.Read($"{Project}/settings.gradle"));
            Assert.Contains("assetPacks = [\":LevelPack\", \":MusicPack\"]", build.Read($"{Project}/launcher/build.gradle"));
        }

        [Fact]
        public void StaleAssetPackManifests_OfAnotherPackageAreRemoved()
        {
            const string manifests = Project + "/launcher/build/intermediates/asset_pack_manifests";
            // Stages an asset pack manifest left by an earlier Gradle build, carrying the given
            // package name.
            void Stage(NiceIO.NPath folder, string package) => folder.Combine(manifests, "release/AndroidManifest.xml").WriteAllText($"<manifest package=\"{package}\"/>");

            // The build removes the stale manifest folder when its package differs from the
            // sample's com.example.samplegame, and keeps it when the package matches.
            Assert.False(SampleBuild.Run(null, folder => Stage(folder, "com.example.other"), "CustomAssetPacks").Succeeded().Exists(manifests));
            Assert.True(SampleBuild.Run(null, folder => Stage(folder, "com.example.samplegame"), "CustomAssetPacks").Succeeded().Exists(manifests));
        }
    }
}
