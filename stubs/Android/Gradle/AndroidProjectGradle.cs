// Stand-in for the engine's Gradle project library: the Gradle project's layout and the files generated from its templates.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Bee.BuildTools;
using NiceIO;
using Unity.Android.Types;

namespace Unity.Android.Gradle
{
    public static class AndroidProjectConstants
    {
        public const string kUnityAssetPackCore = "UnityDataAssetPack";
        public const string kUnityAssetPackStreamingAssets = "UnityStreamingAssetsPack";
    }

    public static class AndroidProjectExtensions
    {
        public const string StaticLibrary = ".a";
        public const string UnityExp = ".unityexp";
    }

    public class AndroidProjectGradle
    {
        public const string LibraryName = "unityLibrary";
        public const string LauncherName = "launcher";
        public const string LibraryLibs = LibraryName + "/libs";
        public const string LibrarySrcMain = LibraryName + "/src/main";
        public const string LibrarySrcMainJava = LibrarySrcMain + "/java";
        public const string LibrarySrcMainJniLibs = LibrarySrcMain + "/jniLibs";
        public const string LibrarySrcMainJniStaticLibs = LibrarySrcMain + "/jniStaticLibs";
        public const string LibrarySrcMainAssets = LibrarySrcMain + "/assets";
        public const string LibrarySymbols = LibraryName + "/symbols";
        public const string LauncherSrcMain = LauncherName + "/src/main";
        public const string StreamingAssets = "StreamingAssets";
        public const string Assets = "assets";
        public const string AssetsBinData = Assets + "/bin/Data";
        public static readonly IEnumerable<string> AssetPackValidGradleFiles = new[] { "build.gradle" };
        public static readonly IEnumerable<string> BuiltinNoCompress = new[] { ".unity3d", ".ress", ".resource", ".obb", ".bundle" };

        static readonly Regex s_FirstSceneResource = new Regex(@"^(level0|sharedassets0\.assets(\.resS)?|globalgamemanagers(\.assets)?|unity default resources)(\.split\d+)?$");

        /// <summary>
        /// Data files that the first scene loads stay in the base module, whatever the split mode.
        /// </summary>
        public static bool IsFirstSceneResource(string dataRelativePath) => s_FirstSceneResource.IsMatch(dataRelativePath.ForwardSlashes());

        protected readonly NPath m_ProjectPath;
        protected readonly AndroidGradleProjectCreateInfo m_CreateInfo;
        readonly List<AndroidTargetDeviceType> m_TargetDeviceTypes;

        public AndroidProjectGradle(string projectPath, AndroidGradleProjectCreateInfo createInfo, List<AndroidTargetDeviceType> targetDeviceTypes)
        {
            m_ProjectPath = projectPath;
            m_CreateInfo = createInfo;
            m_TargetDeviceTypes = targetDeviceTypes;
        }

        public IEnumerable<string> GetTargetFiles() => GenerateFileContents().Keys;

        public virtual Dictionary<string, string> GenerateFileContents()
        {
            var packs = m_CreateInfo.AssetPacks ?? new AndroidAssetPack[0];
            var files = new Dictionary<string, string>
            {
                [m_ProjectPath.Combine("build.gradle").ToString()] = FromTemplate(m_CreateInfo.BaseProjectTemplatePath),
                [m_ProjectPath.Combine("settings.gradle").ToString()] = FromTemplate(m_CreateInfo.SettingsTemplatePath),
                [m_ProjectPath.Combine("gradle.properties").ToString()] = FromTemplate(m_CreateInfo.GradlePropertiesTemplatePath),
                [m_ProjectPath.Combine("local.properties").ToString()] = $"sdk.dir={m_CreateInfo.AndroidSDKPath}\nndk.dir={m_CreateInfo.AndroidNDKPath}\n",
                [m_ProjectPath.Combine(LauncherName, "build.gradle").ToString()] = FromTemplate(m_CreateInfo.LauncherTemplatePath),
                [m_ProjectPath.Combine(LibraryName, "build.gradle").ToString()] = FromTemplate(m_CreateInfo.UnityLibraryTemplatePath),
            };
            foreach (var pack in packs.Where(p => p.CreateGradleFile))
                files[m_ProjectPath.Combine(pack.Name, "build.gradle").ToString()] = AssetPackGradleFile(pack);
            return files;
        }

        static string DeliveryTypeName(AndroidAssetPackDeliveryType type) => Regex.Replace(type.ToString(), "(?<=[a-z])([A-Z])", "-$1").ToLowerInvariant();

        static string AssetPackGradleFile(AndroidAssetPack pack)
        {
            return "apply plugin: 'com.android.asset-pack'\n\nassetPack {\n" +
                $"    packName = \"{pack.Name}\"\n    dynamicDelivery {{\n        deliveryType = \"{DeliveryTypeName(pack.DeliveryType)}\"\n    }}\n}}\n";
        }

        /// <summary>
        /// Replaces each "**NAME**" marker of the template with its value.
        /// </summary>
        string FromTemplate(string templatePath)
        {
            var packs = m_CreateInfo.AssetPacks ?? new AndroidAssetPack[0];
            var noCompress = BuiltinNoCompress.Concat(m_CreateInfo.NoCompressOptions.FileExtensions).Concat(m_CreateInfo.NoCompressOptions.RelativeFilePaths);
            var markers = new Dictionary<string, string>
            {
                ["APPLICATIONID"] = m_CreateInfo.PackageName,
                ["VERSIONCODE"] = m_CreateInfo.VersionCode.ToString(),
                ["VERSIONNAME"] = m_CreateInfo.VersionName,
                ["ABIFILTERS"] = string.Join(", ", m_TargetDeviceTypes.Select(d => $"'{d.ABI}'")),
                ["NOCOMPRESS"] = string.Join(", ", noCompress.Select(n => $"'{n}'")),
                ["INCLUDES"] = string.Join("\n", new[] { LauncherName, LibraryName }.Concat(packs.Select(p => p.Name)).Select(m => $"include ':{m}'")),
                ["ASSETPACKS"] = packs.Length == 0 ? "" : $"assetPacks = [{string.Join(", ", packs.Select(p => $"\":{p.Name}\""))}]",
                ["IL2CPP"] = Il2CppBuildSetup(),
            };
            return Regex.Replace(new NPath(templatePath).ReadAllText(), @"\*\*([A-Z0-9_]+)\*\*", m => markers.TryGetValue(m.Groups[1].Value, out var value) ? value : m.Value);
        }

        /// <summary>
        /// Where the converter runs from Gradle, the library runs it for each ABI before the
        /// native libraries are merged.
        /// </summary>
        string Il2CppBuildSetup()
        {
            var il2cpp = m_CreateInfo.IL2CppConfiguration;
            if (il2cpp == null)
                return "";
            var abis = m_TargetDeviceTypes.Select(d => (d, il2cpp.ABI.FirstOrDefault(a => a.Architecture == d.TargetArchitecture)));
            return "def BuildIl2Cpp(String workingDir, String configuration, String architecture, String abi, String[] staticLibraries) {\n" +
                "    def commandLineArgs = []\n" +
                string.Concat(il2cpp.IL2CppCommandLineArguments.Select(a => $"    commandLineArgs.add({a})\n")) +
                "    staticLibraries.eachWithIndex { fileName, i -> commandLineArgs.add(\"--additional-libraries=\" + workingDir + \"/src/main/jniStaticLibs/\" + abi + \"/\" + fileName) }\n" +
                $"    exec {{\n        executable workingDir + {il2cpp.IL2CppBinaryPathWithoutExtension}\n        args commandLineArgs\n    }}\n}}\n\n" +
                "task BuildIl2CppTask {\n    doLast {\n" +
                string.Concat(abis.Select(a => $"        BuildIl2Cpp(projectDir.toString(), '{il2cpp.Name}', '{a.d.Il2CppArchitecture}', '{a.d.ABI}', [{string.Join(", ", (a.Item2?.StaticLibraries ?? new string[0]).Select(l => $"'{l}'"))}] as String[])\n")) +
                "    }\n}\npreBuild.dependsOn BuildIl2CppTask\n";
        }
    }

    public class AndroidProjectVisualStudioGradle : AndroidProjectGradle
    {
        readonly NPath m_VisualStudioProjectPath;
        readonly AndroidVisualStudioProjectCreateInfo m_VisualStudioCreateInfo;

        public AndroidProjectVisualStudioGradle(string projectPath, AndroidVisualStudioProjectCreateInfo visualStudioCreateInfo, AndroidGradleProjectCreateInfo createInfo, List<AndroidTargetDeviceType> targetDeviceTypes)
            : base(new NPath(projectPath).Combine(visualStudioCreateInfo.GradleProjectRelativePath).ToString(), createInfo, targetDeviceTypes)
        {
            m_VisualStudioProjectPath = projectPath;
            m_VisualStudioCreateInfo = visualStudioCreateInfo;
        }

        /// <summary>
        /// The Gradle files, and a Visual Studio project that builds them with the Gradle wrapper.
        /// </summary>
        public override Dictionary<string, string> GenerateFileContents()
        {
            var files = base.GenerateFileContents();
            var gradleDir = m_VisualStudioCreateInfo.GradleProjectRelativePath;
            var items = files.Keys.Select(f => $"    <GradleTemplate Include=\"{new NPath(f).RelativeTo(m_VisualStudioProjectPath).ToString().BackwardsSlashes()}\" />\n");
            files[m_VisualStudioProjectPath.Combine(m_VisualStudioProjectPath.FileName + ".androidproj").ToString()] =
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Project DefaultTargets=\"Build\" ToolsVersion=\"14.0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">\n" +
                $"  <PropertyGroup>\n    <RootNamespace>{m_VisualStudioProjectPath.FileName}</RootNamespace>\n    <GradleProjectDirectory>{gradleDir}</GradleProjectDirectory>\n    <GradleWrapper>{gradleDir}\\gradlew.bat</GradleWrapper>\n  </PropertyGroup>\n" +
                $"  <ItemGroup>\n{string.Concat(items)}  </ItemGroup>\n</Project>\n";
            return files;
        }
    }
}
