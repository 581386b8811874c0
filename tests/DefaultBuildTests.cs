/*
 * Checks what the Android player build produces for a sample project by reading its output back
 * and comparing it with the staged inputs and the player package. Most tests share one default
 * build, which runs once on first use. The others start their own run: in a named mode such as
 * VisualStudio or PatchPackage, with a change to the sample's settings, or with a stage callback
 * that changes files in the sample's folder. Paths are relative to the build's root and use
 * forward slashes; most of them are built from the static members imported from SampleBuild.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;
using static Tests.SampleBuild;

namespace Tests
{
    /// <summary>
    /// The jobs of the default build: Gradle, Mono, ARMv7 and ARM64, no split, symbols.
    /// </summary>
    public class DefaultBuildTests
    {
        /// <summary>
        /// The Lazy default mode runs the factory once, even when several threads ask at the same
        /// time. An exception from Run or Succeeded is cached and rethrown on every later access,
        /// so a failed default build fails every test that reads Default.
        /// </summary>
        static readonly Lazy<SampleBuild> s_Default = new Lazy<SampleBuild>(() => SampleBuild.Run().Succeeded());
        static SampleBuild Default => s_Default.Value;

        [Fact]
        public void Start_BuildsAndWritesTheOutputData()
        {
            // GetProperty throws KeyNotFoundException when a key is absent. Obb must therefore be
            // present and set to JSON null, not left out.
            var output = JsonDocument.Parse(Default.Read("output.json")).RootElement.GetProperty("AndroidPlayerBuildProgramOutput");
            Assert.Equal("Build/Game", output.GetProperty("GradleProjectDir").GetString());
            Assert.Equal($"{Artifacts}/ManagedStripped", output.GetProperty("PlayerManagedAssembliesDir").GetString());
            Assert.Equal(JsonValueKind.Null, output.GetProperty("Obb").ValueKind);
            Assert.Equal(SymbolsZip, output.GetProperty("SymbolsPackage").GetString());
            Assert.Equal("Build/Il2CppBackup", output.GetProperty("Il2CppBackupFolder").GetString());
        }

        [Fact]
        public void Start_FailingActionEndsTheProgramWithItsMessage()
        {
            // Deleting the Mono Release classes.jar from the staged player package makes one build
            // step fail. The run must then end with exit code 1, name the file in its error output
            // and leave no output.json.
            var build = SampleBuild.Run(stage: folder => folder.Combine("PlayerPackage/Variations/mono2x/Release/Classes/classes.jar").Delete());
            Assert.Equal(1, build.ExitCode);
            Assert.Contains("classes.jar", build.Errors);
            Assert.False(build.Exists("output.json"));
        }

        [Fact]
        public void PlayerData_IsCopiedAndSplitIntoMegabyteChunks()
        {
            // level0 is copied byte for byte, but sharedassets0.assets is replaced by chunks.
            // split0 is exactly 1,048,576 bytes, split1 holds the rest, and the two together equal
            // the staged file. With no split2, the staged file must be over 1 MiB and at most 2
            // MiB.
            Assert.Equal(Default.Bytes("Temp/StagingArea/Data/level0"), Default.Bytes($"{Data}/level0"));
            Assert.False(Default.Exists($"{Data}/sharedassets0.assets"));
            Assert.Equal(1024 * 1024, Default.Bytes($"{Data}/sharedassets0.assets.split0").Length);
            Assert.Equal(Default.Bytes("Temp/StagingArea/Data/sharedassets0.assets"),
                Default.Bytes($"{Data}/sharedassets0.assets.split0").Concat(Default.Bytes($"{Data}/sharedassets0.assets.split1")).ToArray());
            Assert.False(Default.Exists($"{Data}/sharedassets0.assets.split2"));
            // config.json sits in the assets folder outside Data, Data has no StreamingAssets
            // folder, and the default resources come from the player package's Data, not from the
            // staging area.
            Assert.True(Default.Exists($"{Project}/unityLibrary/src/main/assets/config.json"));
            Assert.False(Default.Exists($"{Data}/StreamingAssets"));
            Assert.Equal(Default.Bytes("PlayerPackage/Data/unity default resources"), Default.Bytes($"{Data}/unity default resources"));
        }

        [Fact]
        public void GradleProject_FilesComeFromTheTemplatesAndThePlayerPackage()
        {
            // The two modules must be included in this order, each line ending in a newline.
            Assert.Contains("include ':launcher'\ninclude ':unityLibrary'\n", Default.Read($"{Project}/settings.gradle"));
            var launcher = Default.Read($"{Project}/launcher/build.gradle");
            Assert.Contains("applicationId 'com.example.samplegame'", launcher);
            // Both default ABIs appear in the launcher's filter, ARMv7 first.
            Assert.Contains("abiFilters 'armeabi-v7a', 'arm64-v8a'", launcher);
            Assert.Contains("'bytes', 'intro.mp4'", launcher);
            // Compared in full: exactly these two lines, with the trailing newline.
            Assert.Equal("sdk.dir=AndroidSDK\nndk.dir=ndk\n", Default.Read($"{Project}/local.properties"));
            Assert.Equal(Default.Read("PlayerPackage/Tools/UnityProGuardTemplate.txt"), Default.Read($"{Project}/unityLibrary/proguard-unity.txt"));
            Assert.True(Default.Exists($"{Project}/unityLibrary/proguard-user.txt"));
            Assert.True(Default.Exists($"{Project}/unityLibrary/src/main/java/com/unity3d/player/UnityPlayerActivity.java"));
            Assert.Contains("loadJavaClass(com.example.plugin.SamplePlugin.class.getName());", Default.Read($"{Project}/unityLibrary/src/main/java/com/unity3d/JavaPluginPreloader.java"));
            Assert.Equal(Default.Bytes("PlayerPackage/Variations/mono2x/Release/Classes/classes.jar"), Default.Bytes($"{Project}/unityLibrary/libs/unity-classes.jar"));
            // Only the VisualStudio run below is expected to add the Gradle wrapper.
            Assert.False(Default.Exists($"{Project}/gradlew.bat"));
        }

        [Fact]
        public void GradleProject_ForVisualStudioSitsInItsFolderWithTheWrapper()
        {
            // In VisualStudio mode the Gradle files move one level down into GradleProject, and
            // the .androidproj refers to them with backslashes. The wrapper and the asset data
            // move along, so no settings.gradle is left at the project root.
            var build = SampleBuild.Run("VisualStudio").Succeeded();
            var gradle = $"{Project}/GradleProject";
            Assert.Contains("<GradleTemplate Include=\"GradleProject\\launcher\\build.gradle\" />", build.Read($"{Project}/Game.androidproj"));
            foreach (var file in new[] { "settings.gradle", "gradlew.bat", "gradle/wrapper/gradle-wrapper.jar", "gradle/wrapper/gradle-wrapper.properties.template", "launcher/src/main/AndroidManifest.xml", "unityLibrary/src/main/assets/bin/Data/level0" })
                Assert.True(build.Exists($"{gradle}/{file}"), file);
            Assert.False(build.Exists($"{Project}/settings.gradle"));
        }

        [Fact]
        public void GradleProject_NoPreloaderWithoutPreloadedClasses()
        {
            // An empty list of preloaded classes, rather than a list with entries, must drop the
            // preloader source altogether.
            var build = SampleBuild.Run(sample => sample.AndroidConfig.PreloadedJavaClasses = new string[0]).Succeeded();
            Assert.False(build.Exists($"{Project}/unityLibrary/src/main/java/com/unity3d/JavaPluginPreloader.java"));
        }

        [Fact]
        public void GradleResources_StringsStylesAndIcons()
        {
            // ids.xml comes unchanged from the player package and belongs to unityLibrary only;
            // the launcher gets the product name in strings.xml.
            var res = $"{Project}/launcher/src/main/res";
            Assert.Equal(Default.Read("PlayerPackage/Apk/res/values/ids.xml"), Default.Read($"{Project}/unityLibrary/src/main/res/values/ids.xml"));
            Assert.False(Default.Exists($"{res}/values/ids.xml"));
            Assert.Equal("SampleGame", Default.Xml($"{res}/values/strings.xml").Element("string").Value);
            // Target SDK 31: values-v33 is left out; the cutout mode is reset where the safe area is kept.
            foreach (var module in new[] { res, $"{Project}/unityLibrary/src/main/res" })
            {
                Assert.True(Default.Exists($"{module}/values/styles.xml") && Default.Exists($"{module}/values-v21/styles.xml"));
                Assert.False(Default.Exists($"{module}/values-v33"));
                Assert.Contains(">default</item>", Default.Read($"{module}/values-v28/styles.xml"));
            }
            // The staged app icon has no adaptive layers, so the default adaptive icons are dropped.
            Assert.Equal(Default.Bytes("Temp/StagingArea/res.mdpi.app_icon.png"), Default.Bytes($"{res}/mipmap-mdpi/app_icon.png"));
            Assert.False(Default.Exists($"{res}/mipmap-anydpi-v26"));
            Assert.False(Default.Exists($"{res}/mipmap-mdpi/ic_launcher_background.png"));
            Assert.False(Default.Exists($"{res}/drawable-xhdpi/app_banner.png"));
        }

        [Fact]
        public void Manifests_ArePatchedForTheSettingsAndTheUsedFeatures()
        {
            // The library manifest keeps the fixed com.unity3d.player package, while the launcher
            // below gets the application id.
            var library = Default.Xml(LibraryManifest);
            Assert.Equal("com.unity3d.player", (string)library.Attribute("package"));
            Assert.Equal("sensorLandscape", Manifest.ActivityAttribute(library, "screenOrientation"));
            // CAMERA and VIBRATE come from the features found in the game's scripts. INTERNET must
            // not be added, and multitouch is declared as not required.
            Assert.Contains("android.permission.CAMERA", Manifest.Permissions(library));
            Assert.Contains("android.permission.VIBRATE", Manifest.Permissions(library));
            Assert.DoesNotContain("android.permission.INTERNET", Manifest.Permissions(library));
            Assert.Equal("false", Manifest.Feature(library, "android.hardware.touchscreen.multitouch"));
            var launcher = Default.Xml($"{Project}/launcher/src/main/AndroidManifest.xml");
            Assert.Equal("com.example.samplegame", (string)launcher.Attribute("package"));
            // The diagnostics file uses a newline and one tab per level: permission and feature,
            // then the API, then the assembly it was found in.
            Assert.Contains("android.permission.CAMERA, android.hardware.camera (Auto Focus, Front) were added because:\n\tUnityEngine.WebCamTexture was present in:\n\t\tAssembly-CSharp.dll",
                Default.Read($"{Artifacts}/Manifest/LibraryManifestDiag.txt"));
            Assert.StartsWith("Using template 'PlayerPackage/Apk/LauncherManifest.xml'", Default.Read($"{Artifacts}/Manifest/LauncherManifestDiag.txt"));
        }

        [Fact]
        public void Manifests_WarnWhenTheTemplateHasNoPlayerActivity()
        {
            // A library template with an application but no activity is only warned about. The
            // build still succeeds, and the message carries the "warning: " prefix that
            // EmitWarning writes to standard error.
            var build = SampleBuild.Run(stage: folder => folder.Combine("PlayerPackage/Apk/LibraryManifest.xml").WriteAllText(
                "<manifest xmlns:android=\"http://schemas.android.com/apk/res/android\"><application/></manifest>")).Succeeded();
            Assert.Contains("warning: Unable to find unity activity in manifest", build.Errors);
        }

        [Fact]
        public void FeatureChecks_ScanTheGameAssembliesButNotSystemAssemblies()
        {
            // Copies the running runtime's own System.Runtime.dll, taken from the folder of the
            // assembly that defines object, into the staged Managed folder.
            var build = SampleBuild.Run(stage: folder => File.Copy(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(object).Assembly.Location), "System.Runtime.dll"),
                folder.Combine("Temp/StagingArea/Data/Managed/System.Runtime.dll").ToString())).Succeeded();
            // The checklist holds one feature a line with no trailing newline, so Split gives
            // exactly three entries. Their order follows the order of the checked features,
            // because UsedFeatures filters that list.
            Assert.Equal(new[] { "UnityEngine.WebCamTexture", "UnityEngine.Handheld::Vibrate", "UnityEngine.Input::get_touchCount" },
                build.Read($"{Artifacts}/FeatureCheck/Assembly-CSharp.dll.txt").Split('\n'));
            // The name System.Runtime starts with "System.", so it counts as a system assembly and
            // gets no checklist, yet it is still copied to Managed below.
            Assert.False(build.Exists($"{Artifacts}/FeatureCheck/System.Runtime.dll.txt"));
            Assert.True(build.Exists($"{Data}/Managed/System.Runtime.dll"));
        }

        [Fact]
        public void EngineNativeLibraries_AndMonoLibrariesGoToEachTargetAbi()
        {
            // Each ABI gets the engine libraries from the Libs folder and the three Mono libraries
            // from the MonoLibs folder of the mono2x Release variation.
            var variation = "PlayerPackage/Variations/mono2x/Release";
            foreach (var abi in new[] { "armeabi-v7a", "arm64-v8a" })
            {
                foreach (var library in new[] { "libmain.so", "libunity.so" })
                    Assert.Equal(Default.Bytes($"{variation}/Libs/{abi}/{library}"), Default.Bytes($"{JniLibs}/{abi}/{library}"));
                foreach (var library in new[] { "libmonobdwgc-2.0.so", "libMonoPosixHelper.so", "libmono-native.so" })
                    Assert.Equal(Default.Bytes($"{variation}/MonoLibs/{abi}/{library}"), Default.Bytes($"{JniLibs}/{abi}/{library}"));
            }
            // Only the two default ABIs are built, so no x86_64 folder is made.
            Assert.False(Default.Exists($"{JniLibs}/x86_64"));
        }

        [Fact]
        public void MonoScripting_PutsTheAssembliesIntoManaged()
        {
            // With Mono scripting the linker output is copied as is, so Assembly-CSharp.dll
            // matches the staged file byte for byte.
            Assert.Equal(Default.Bytes("Temp/StagingArea/Data/Managed/Assembly-CSharp.dll"), Default.Bytes($"{Data}/Managed/Assembly-CSharp.dll"));
            Assert.True(Default.Exists($"{Data}/Managed/EngineApi.dll"));
        }

        [Fact]
        public void PluginsAndBurstLibraries_AreCopied()
        {
            // The jar plugin goes to unityLibrary's libs, and the Burst library keeps its ABI
            // folder under jniLibs.
            Assert.Equal(Default.Bytes("Assets/Plugins/Android/sample-plugin.jar"), Default.Bytes($"{Project}/unityLibrary/libs/sample-plugin.jar"));
            Assert.Equal(Default.Bytes("Temp/StagingArea/libs/arm64-v8a/lib_burst_generated.so"), Default.Bytes($"{JniLibs}/arm64-v8a/lib_burst_generated.so"));
        }

        [Fact]
        public void PatchPackage_ListsTheDataFolderAndEveryShadowFile()
        {
            // The shadow file list is written only in PatchPackage mode. RemoveEmptyEntries drops
            // the empty string left by a trailing newline.
            Assert.False(Default.Exists($"{Project}/pram-shadow-files"));
            var lines = SampleBuild.Run("PatchPackage").Succeeded().Read($"{Project}/pram-shadow-files").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // The first line must name the Data folder; the files follow, relative to the project
            // folder.
            Assert.Equal("unityLibrary/src/main/assets/bin/Data", lines[0]);
            foreach (var file in new[] { "assets/config.json", "jniLibs/arm64-v8a/lib_burst_generated.so", "jniLibs/armeabi-v7a/libunity.so", "jniLibs/arm64-v8a/libmono-native.so" })
                Assert.Contains($"unityLibrary/src/main/{file}", lines);
        }

        [Fact]
        public void AppGuid_IsWrittenIntoTheData()
        {
            // The file's whole content must parse as a Guid.
            Assert.True(Guid.TryParse(Default.Read($"{Data}/unity_app_guid"), out _));
        }

        [Fact]
        public void Symbols_AreCopiedPerAbiAndZipped()
        {
            // Symbol files lose their .sym part: libunity.sym.so is copied as libunity.so into the
            // ABI's folder.
            foreach (var abi in new[] { "armeabi-v7a", "arm64-v8a" })
                foreach (var library in new[] { "libmain", "libunity", "libmonobdwgc-2.0" })
                    Assert.Equal(Default.Bytes($"PlayerPackage/Variations/mono2x/Release/Symbols/{abi}/{library}.sym.so"), Default.Bytes($"{Project}/unityLibrary/symbols/{abi}/{library}.so"));
            var entries = Default.ArchiveEntries(SymbolsZip);
            // 2 ABIs × 3 libraries gives 6 entries, each named ABI/library.so with no module
            // prefix.
            Assert.Equal(6, entries.Count);
            Assert.Contains("arm64-v8a/libmonobdwgc-2.0.so", entries.Keys);
        }
    }
}
