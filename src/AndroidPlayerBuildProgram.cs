/*
 * Builds the build graph that turns a player build into an Android Gradle project. The constructor
 * reads the Android and manifest settings from the context input data and derives the target
 * device types and the variation folder of prebuilt engine files. SetupPlayerBuild then runs a
 * chain of setup steps; each registers Bee copy, text or tool actions and returns the paths they
 * produce. Data files routed through SetupPlayerDataFile are split when needed and then sent to an
 * OBB entry list, a core asset-pack list, the streaming-assets folder or the base data folder, and
 * each is also recorded as an app-GUID input and, where copied directly, as a shadow file. Later
 * steps read those lists, so the step order in SetupPlayerBuild matters: adding an app-GUID input
 * after SetupAppGuid has run, or a pack file after asset-pack setup, throws. For IL2CPP IDE
 * exports the IL2CPP command line is rewritten into Gradle expressions, and native symbols are
 * collected per ABI and can be zipped.
 */
using AndroidPlayerBuildProgram.Data;
using AndroidPlayerBuildProgram.Actions;
using Bee.BuildTools;
using Bee.Core;
using Bee.Toolchain.Android;
using NiceIO;
using PlayerBuildProgramLibrary;
using PlayerBuildProgramLibrary.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Unity.Android.Gradle;
using static Unity.Android.Gradle.AssetPacksDistribution;
using Unity.Android.Types;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;

namespace AndroidPlayerBuildProgram
{
    /// <summary>
    /// Android version of the player build program. Most members are either project paths derived
    /// from GradleProjectPath or setup steps that return the output paths of the backend actions
    /// they register.
    /// </summary>
    public class AndroidPlayerBuildProgram : PlayerBuildProgramBase
    {
        /// <summary>
        /// Cache behind AssetPackDistribution. It stays null until the asset-pack JSON exists and
        /// has been read once; after that it is never read again.
        /// </summary>
        private AssetPacksOutputInformation m_AssetPackDistribution = null;

        /// <summary>
        /// Burst plugin libraries are taken from the staging area and placed in the library
        /// module's jniLibs folder.
        /// </summary>
        protected override NPath BurstPluginSourcePath => "Temp/StagingArea/libs";
        protected override NPath BurstPluginDestinationPath => LibrarySrcMainJniLibs;
        AndroidPlayerBuildConfiguration AndroidConfig { get; }
        AndroidManifestConfiguration AndroidManifestConfig { get; }

        /// <summary>
        /// AndroidConfig must be assigned before DeviceTypes and VariationDirectory, because both
        /// are derived from it.
        /// </summary>
        public AndroidPlayerBuildProgram(string[] args) : base(args)
        {
            var backend = (Backend)m_Context.Backend;

            // PNG inputs are compared by content hash, so a staged icon whose timestamp changes
            // while its bytes stay the same does not make its copy actions rebuild.
            backend.AddExtensionToBeScannedByHashInsteadOfTimeStamp(new[] { ".png" });

            AndroidConfig = m_Context.InputData.Get<AndroidPlayerBuildConfiguration>();
            AndroidManifestConfig = m_Context.InputData.Get<AndroidManifestConfiguration>();

            DeviceTypes = AndroidTargetDeviceType.GetTargetDeviceTypes(AndroidConfig.Architectures);
            // For example, with IL2CPP the result is
            // "<PlayerPackage>/Variations/il2cpp/<BuildType>"; the scripting backend name is
            // lower-cased, but the build type keeps its enum spelling.
            VariationDirectory = new NPath(PlayerBuildConfig.PlayerPackage)
                .Combine("Variations", AndroidConfig.ScriptingImplementation.ToString().ToLower(), AndroidConfig.BuildType.ToString())
                ;
        }

        const string MonoLibName = "libmonobdwgc-2.0.so";
        const string MonoPosixHelperName = "libMonoPosixHelper.so";
        const string MonoNativeName = "libmono-native.so";

        NPath ProjectPath
        {
            get
            {
                return DestinationPath;
            }
        }
        /// <summary>
        /// With the Visual Studio build system the Gradle project lives in a subfolder of the
        /// destination; otherwise it is the destination itself. Every Library*, Launcher* and
        /// asset-pack path below is built on this value.
        /// </summary>
        NPath GradleProjectPath
        {
            get
            {
                return AndroidConfig.BuildSystem == AndroidBuildSystem.VisualStudio ?
                    ProjectPath.Combine(AndroidConfig.VisualStudioCreateInfo.GradleProjectRelativePath) :
                    ProjectPath;
            }
        }
        NPath Library
        {
            get
            {
                return $"{GradleProjectPath}/{AndroidProjectGradle.LibraryName}";
            }
        }
        NPath LibraryLibs
        {
            get
            {
                return $"{GradleProjectPath}/{AndroidProjectGradle.LibraryLibs}";
            }
        }
        NPath LibrarySrcMain
        {
            get
            {
                return $"{GradleProjectPath}/{AndroidProjectGradle.LibrarySrcMain}";
            }
        }
        NPath LibrarySrcMainAssets
        {
            get
            {
                return $"{LibrarySrcMain}/assets";
            }
        }
        NPath LibrarySrcMainJava
        {
            get
            {
                return $"{GradleProjectPath}/{AndroidProjectGradle.LibrarySrcMainJava}";
            }
        }
        NPath LibrarySrcMainJniLibs
        {
            get
            {
                return $"{GradleProjectPath}/{AndroidProjectGradle.LibrarySrcMainJniLibs}";
            }
        }
        NPath LibrarySrcMainJniStaticLibs
        {
            get
            {
                return $"{GradleProjectPath}/{AndroidProjectGradle.LibrarySrcMainJniStaticLibs}";
            }
        }
        NPath Launcher
        {
            get
            {
                return $"{GradleProjectPath}/{AndroidProjectGradle.LauncherName}";
            }
        }
        NPath LauncherSrcMain
        {
            get
            {
                return $"{GradleProjectPath}/{AndroidProjectGradle.LauncherSrcMain}";
            }
        }
        NPath LibrarySymbols
        {
            get
            {
                return $"{GradleProjectPath}/{AndroidProjectGradle.LibrarySymbols}";
            }
        }
        NPath PlayerStreamingAssetsDir
        {
            get
            {
                return $"{GradleProjectPath}/{AndroidProjectGradle.LibrarySrcMainAssets}";
            }
        }
        List<AndroidTargetDeviceType> DeviceTypes { get; }
        NPath VariationDirectory { get; }
        /// <summary>
        /// Prebuilt shared libraries per ABI, read by SetupCopyPlayerFiles and by the $(UNITY_LIBS)
        /// template placeholder.
        /// </summary>
        NPath VariationLibsDirectory { get => $"{VariationDirectory}/Libs"; }
        NPath VariationStaticLibsDirectory { get => $"{VariationDirectory}/StaticLibs"; }
        /// <summary>
        /// Goes up one level from the variation folder, e.g. "Variations/il2cpp/Common/StaticLibs"
        /// for an IL2CPP variation, so it is shared by every build type of the same backend.
        /// </summary>
        NPath VariationCommonStaticLibsDirectory { get => $"{VariationDirectory}/../Common/StaticLibs"; }
        /// <summary>
        /// Project files listed in the pram-shadow-files declaration. Filled by streaming-asset
        /// copies, Burst plugins, engine native libraries and the IL2CPP game assembly, all of
        /// which must run before SetupPramShadowFilesDeclarationFile is enumerated.
        /// </summary>
        List<NPath> ShadowFiles { get; } = new List<NPath>();
        /// <summary>
        /// Every file that feeds the unity_app_guid generator; it can only grow until SetupAppGuid
        /// sets m_AppGuidSetupComplete.
        /// </summary>
        readonly List<NPath> m_AppGuidInputFiles = new List<NPath>();
        bool m_AppGuidSetupComplete = false;
        /// <summary>
        /// True only for IL2CPP builds whose linker config asks for engine stripping. In that case
        /// the prebuilt libunity.so is not copied, and a stripped libunity is compiled, linked and
        /// stripped from static libraries instead.
        /// </summary>
        bool StripEngineCode => AndroidConfig.ScriptingImplementation == AndroidScriptingImplementation.IL2CPP && m_Context.InputData.Get<LinkerConfig>().PerformEngineStripping;

        protected override string Il2CppPlatformName { get; } = "Android";
        protected override string ArtifactsSubFolderName => "Android";

        protected override NPath PlayerDataDir => $"{LibrarySrcMainAssets}/bin/Data";
        protected override NPath PlayerPluginsDir => GradleProjectPath;

        protected override FeatureChecks FeatureChecks => new Data.AndroidFeatureChecks();

        /// <summary>
        /// These argument prefixes are matched with StartsWith in AdjustCommandLineForGradle to
        /// find the arguments that need rewriting into Gradle expressions.
        /// </summary>
        readonly string IL2CppCmdArgArchitecture = "--architecture=";
        readonly string IL2CppCmdArgAdditionalLibraries = "--additional-libraries=";
        readonly string IL2CppCmdArgOutputPath = "--outputpath=";
        readonly string IL2CppCmdArgCacheDirectory = "--cachedirectory=";
        readonly string IL2CppCmdArgBaseLibDirectory = "--baselib-directory=";
        readonly string IL2CppCmdArgGeneratedCppDir = "--generatedcppdir=";
        readonly string IL2CppCmdArgConfiguration = "--configuration=";
        readonly string IL2CppCmdArgProfilerOutputFile = "--profiler-output-file=";
        /// <summary>
        /// Symbol and support files per architecture, filled while IL2CPP programs are deployed and
        /// later read by CollectSymbols; it stays empty when no IL2CPP programs are built.
        /// </summary>
        readonly Dictionary<AndroidArchitecture, NPath[]> m_Il2CppSymbols = new Dictionary<AndroidArchitecture, NPath[]>();
        /// <summary>
        /// The three no-compress lists are built lazily on first access by their matching
        /// properties.
        /// </summary>
        List<string> m_BuiltinNoCompressExtensions = null;
        List<string> m_NoCompressFileExtensions = null;
        List<string> m_NoCompressRelativeFilePaths = null;
        /// <summary>
        /// OBB entries added by AddFileToObbArchive. SetupObbFile turns them into archive inputs,
        /// so every data file must be routed before that step runs.
        /// </summary>
        readonly List<ObbArchiveFile> m_ObbFiles = new List<ObbArchiveFile>();
        /// <summary>
        /// An empty or null name gives null, which never matches a real architecture in
        /// CanLinkPlugin. Parsing ignores case, so "arm64" or "ARM64" both map to
        /// Architecture.Arm64.
        /// </summary>
        protected override Architecture ParseArchitecture(string architectureName)
        {
            if (String.IsNullOrEmpty(architectureName))
                return null;

            AndroidArchitecture resultArchitecture;
            // A name that is not an AndroidArchitecture member stops the build with
            // NotImplementedException, not with a null result.
            if (!Enum.TryParse(architectureName, true, out resultArchitecture))
                throw new NotImplementedException("Unsupported android architecture '" + architectureName + "'");

            switch (resultArchitecture)
            {
                case AndroidArchitecture.ARMv7:
                    return Architecture.Armv7;
                case AndroidArchitecture.ARM64:
                    return Architecture.Arm64;
                case AndroidArchitecture.X86:
                    return Architecture.x86;
                case AndroidArchitecture.X86_64:
                    return Architecture.x64;
            }
            // Reached only for enum values that parse but have no mapping above.
            throw new NotImplementedException($"Conversion to Bee architecture not implemented for AndroidArchitecture.'{resultArchitecture}");
        }

        /// <summary>
        /// Each step is turned into a list by AddRange, so its actions and side effects take effect
        /// in this order. Steps that read shared state (manifests, shadow-file declaration, app
        /// GUID) come after the steps that fill it.
        /// </summary>
        public override IEnumerable<NPath> SetupPlayerBuild()
        {
            // The base steps are materialized first so their data-file and plugin hooks have run
            // before the Android-specific steps below.
            var nodes = base.SetupPlayerBuild().ToList();
            if (AndroidConfig.ScriptingImplementation == AndroidScriptingImplementation.IL2CPP && PlayerBuildConfig.GenerateIdeProject)
            {
                // Must run before SetupGradleProject, because it stores the IL2CPP configuration
                // in GradleProjectCreateInfo, which the project-file generation then reads, and it
                // also adds the managed files as app-GUID inputs.
                nodes.AddRange(SetupIL2CPPForExportProject());
            }
            nodes.AddRange(SetupCopyDefaultResources());
            // The default resources added just above are routed into the asset-pack list, so the
            // pack copy step has to follow them.
            if (AndroidConfig.ApplicationSplitMode == AndroidApplicationSplitMode.AssetPacks)
                nodes.AddRange(SetupCopyAssetPackFiles());
            nodes.AddRange(SetupGradleProject());
            nodes.AddRange(SetupGradleResources());
            nodes.AddRange(SetupCopyEngineNativeLibraryFilesAndRegisterShadowFiles());
            // Runs after the data files have been routed, since it archives whatever m_ObbFiles
            // holds at this point.
            nodes.AddRange(SetupObbFile());
            nodes.AddRange(GenerateManifests.Setup(m_Artifacts.Combine("Manifest"), ProjectPath, PlayerBuildConfig, AndroidConfig, AndroidManifestConfig, m_FeaturesCheckedList));
            if (StripEngineCode)
                nodes.AddRange(SetupLibUnityLibrary());
            nodes.AddRange(SetupCopyCustomAssetPacks());
            nodes.AddRange(SetupSymbols());
            // Placed after every step that adds to ShadowFiles, because the declaration file is
            // written from the list as it stands when enumerated.
            nodes.AddRange(SetupPramShadowFilesDeclarationFile());
            // Last, because it locks the app-GUID input list; any later AddAppGuidInputFile call
            // would throw.
            nodes.AddRange(SetupAppGuid());
            return nodes;
        }
        /// <summary>
        /// Obb is set only in OBB split mode and SymbolsPackage only when a symbols zip is
        /// produced; otherwise both stay null.
        /// </summary>
        public override void CreateOutputData()
        {
            base.CreateOutputData();
            m_Context.OutputData.Add(new Data.AndroidPlayerBuildProgramOutput
            {
                GradleProjectDir = ProjectPath.ToString(),
                PlayerManagedAssembliesDir = LinkerOutput.ToString(),
                Obb = AndroidConfig.ApplicationSplitMode == AndroidApplicationSplitMode.OBB ? ObbPath.ToString() : null,
                SymbolsPackage = IfCreateSymbolsZip() ? SymbolsPath.ToString() : null,
                Il2CppBackupFolder = PlayerBackupDir.ToString()
            });
        }

        private IEnumerable<NPath> SetupCopyDefaultResources()
        {
            return SetupPlayerDataFile("unity default resources", $"{PlayerBuildConfig.PlayerPackage}/Data/unity default resources");
        }

        /// <summary>
        /// Does nothing unless PatchPackage is set. The file holds one path per line, relative to
        /// the Gradle project: first the player data folder, then every explicit shadow file in the
        /// order it was added.
        /// </summary>
        private IEnumerable<NPath> SetupPramShadowFilesDeclarationFile()
        {
            if (!AndroidConfig.PatchPackage)
                yield break;
            StringBuilder shadowFilesDeclaration = new StringBuilder();

            // The PlayerDataDir path is a special path that is not 
            // included in the list of explicit shadow file paths, but 
            // still needs to be treated as a shadow file path.
            shadowFilesDeclaration.AppendLine($"{PlayerDataDir.RelativeTo(GradleProjectPath)}");
            foreach (var explicitShadowFile in ShadowFiles)
            {
                shadowFilesDeclaration.AppendLine($"{explicitShadowFile.RelativeTo(GradleProjectPath)}");
            }

            // Written at the Gradle project root as "pram-shadow-files".
            NPath pramShadowFilesDeclarationFile = GradleProjectPath.Combine("pram-shadow-files");
            yield return TextFile.Setup(pramShadowFilesDeclarationFile, shadowFilesDeclaration.ToString());
        }

        /// <summary>
        /// Each file is recorded as an app-GUID input first, whatever its destination. In OBB mode
        /// files that belong in the OBB produce no copy node; in asset-pack mode every file goes to
        /// the pack list and produces none; otherwise streaming assets are copied directly and
        /// everything else goes to the base data-folder copy.
        /// </summary>
        IEnumerable<NPath> SetupNonSplittableDataFile(NPath dataRelativePath, NPath srcFile)
        {
            AddAppGuidInputFile(srcFile);

            // OBB archives don't map nicely into native assets, those we keep as regular files
            switch (AndroidConfig.ApplicationSplitMode)
            {
                // A file that FileBelongsInObb rejects, such as a first-scene resource, falls
                // through and is copied like a normal build file.
                case AndroidApplicationSplitMode.OBB:
                    if (AddFileToObbArchive(dataRelativePath, srcFile))
                        return Array.Empty<NPath>();
                    break;

                // No copy node is returned here; SetupCopyAssetPackFiles creates the copies later
                // from m_AssetPackAssets.
                case AndroidApplicationSplitMode.AssetPacks:
                    AddFileToCoreAssetPack(dataRelativePath, srcFile);
                    return Array.Empty<NPath>();
            }

            if (dataRelativePath.IsChildOf(AndroidProjectGradle.StreamingAssets))
            {
                // Only the part of the path below the streaming-assets prefix is kept, placed
                // under PlayerStreamingAssetsDir; the copy is also registered as a shadow file.
                var dest = FilesHelper.SetupCopyFile($"{PlayerStreamingAssetsDir}/{dataRelativePath.RelativeTo(AndroidProjectGradle.StreamingAssets)}", srcFile);
                ShadowFiles.Add(dest);
                return new[] { dest };
            }

            return base.SetupPlayerDataFile(dataRelativePath, srcFile);
        }

        protected override IEnumerable<NPath> SetupPlayerDataFile(NPath dataRelativePath, NPath srcFile)
        {
            // Split pieces keep the original parent folder but take each piece's own file name.
            // SelectMany is lazy, so the OBB and asset-pack registration of the pieces happens
            // only when the caller enumerates the result.
            if (NeedsSplitting(dataRelativePath))
                return SplitFile.Setup($"{m_Artifacts}/Split/{dataRelativePath}", srcFile).SelectMany((file) => SetupNonSplittableDataFile($"{dataRelativePath.Parent}/{file.FileName}", file));
            else
                return SetupNonSplittableDataFile(dataRelativePath, srcFile);
        }

        protected override IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest)
        {
            var nodes = base.SetupCopyPlugin(pluginPath, pluginDest).ToArray();
            // Copy outputs whose file names start with "lib_burst" are recorded as shadow files
            // for the pram declaration.
            ShadowFiles.AddRange(nodes.Where(p => p.FileName.StartsWith("lib_burst")));
            return base.SetupCopyPlugin(pluginPath, pluginDest);
        }

        /// <summary>
        /// Adds the player package's AndroidNativeLink.xml to the linker inputs alongside the ones
        /// from the base class.
        /// </summary>
        protected override string[] GetPlatformLinkXmls()
        {
            return new string[]
            {
                PlayerBuildConfig.PlayerPackage.ToNPath().Combine("Tools", "AndroidNativeLink.xml").ToString()
            };
        }

        /// <summary>
        /// Copies or generates launcher and library resources from the player package's Apk folder:
        /// ids, styles, the app name string, and icons.
        /// </summary>
        IEnumerable<NPath> SetupGradleResources()
        {
            NPath srcAPKResources = new NPath(PlayerBuildConfig.PlayerPackage).Combine("Apk");
            foreach (var file in CopyIdsXML(srcAPKResources))
                yield return file;
            foreach (var file in CopyStylesXML(srcAPKResources))
                yield return file;
            foreach (var file in CopyStringsXML(srcAPKResources))
                yield return file;
            foreach (var file in CopyIcons(srcAPKResources))
                yield return file;
        }

        /// <summary>
        /// Reads the API level from the parent folder name after the first "-v". For example,
        /// "values-v30/styles.xml" gives 30 and "values/styles.xml" gives 0. A suffix that is not a
        /// number throws.
        /// </summary>
        private int GetPathTargetAPI(NPath path)
        {
            int versionStart = path.Parent.FileName.IndexOf("-v");
            if (versionStart == -1)
                return 0;

            string version = path.Parent.FileName.Substring(versionStart + 2);
            if (Int32.TryParse(version, out int v))
                return v;

            throw new Exception("Failed to resolve target API for " + path.Parent.FileName);
        }

        IEnumerable<NPath> CopyIdsXML(NPath srcAPKResources)
        {
            // Search is recursive, so every qualified values folder containing ids.xml is copied.
            foreach (var file in srcAPKResources.Files("ids.xml", true))
            {
                // APKResources/Res/values/ids.xml => Library/src/main/res/values/ids.xml
                //                                    ^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^
                // APKResources/Res/values-v30/ids.xml => Library/src/main/res/values-v30/ids.xml
                //                                        ^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^
                int endIndex = srcAPKResources.ToString().Length;
                // Removes the source root and the separator after it, leaving a path such as
                // "res/values-v30/ids.xml".
                var endPart = file.ToString().Substring(endIndex + 1);
                NPath target = LibrarySrcMain.Combine(endPart);
                yield return FilesHelper.SetupCopyFile(target, file);
            }
        }

        /// <summary>
        /// Each styles.xml is written to both the launcher and the library module. A file whose
        /// folder API level is above the target SDK is skipped; for example, with target SDK 30,
        /// "values-v31" is left out and "values-v28" is kept.
        /// </summary>
        IEnumerable<NPath> CopyStylesXML(NPath srcAPKResources)
        {
            var destinations = new NPath[] { LauncherSrcMain, LibrarySrcMain };
            foreach (var dstAPKResources in destinations)
            {
                // Length of the source root, used to cut each found path down to its part relative
                // to the Apk folder.
                int endIndex = srcAPKResources.ToString().Length;
                foreach (var file in srcAPKResources.Files("styles.xml", true))
                {
                    var pathTargetAPI = GetPathTargetAPI(file);
                    if (pathTargetAPI > AndroidConfig.GradleResourcesInformation.TargetSDKVersion)
                    {
                        continue;
                    }

                    var endPart = file.ToString().Substring(endIndex + 1);
                    NPath target = dstAPKResources.Combine(endPart);
                    // Styles from a "-v28" folder are patched when RenderOutsideSafeArea is off:
                    // the windowLayoutInDisplayCutoutMode item is set to "default" and the file is
                    // written as generated text instead of copied. All other styles are copied
                    // unchanged.
                    if (pathTargetAPI == 28 && !AndroidManifestConfig.RenderOutsideSafeArea)
                    {
                        var stylesXml = new AndroidXmlDocument(file.ReadAllText());
                        stylesXml.PatchStringRes("item", "android:windowLayoutInDisplayCutoutMode", "default");

                        yield return TextFile.Setup(target, stylesXml.GetContents());
                    }
                    else
                    {
                        yield return FilesHelper.SetupCopyFile(target, file);
                    }
                }
            }
        }

        IEnumerable<NPath> CopyStringsXML(NPath srcAPKResources)
        {
            // The template is read while the graph is set up, not when the action runs, so a
            // missing strings.xml fails setup.
            var xmlDocument = new AndroidXmlDocument(srcAPKResources.Combine("res", "values", "strings.xml").ReadAllText());

            // Replaces the app_name string value with the product name; the result is written only
            // into the launcher module.
            xmlDocument.PatchStringRes("string", "app_name", PlayerBuildConfig.ProductName);

            var target = LauncherSrcMain.Combine("res", "values", "strings.xml");
            yield return TextFile.Setup(target, xmlDocument.GetContents());
        }

        /// <summary>
        /// Collects the default icon files that ship with the player, keyed by destination in the
        /// launcher module. CopyIcons later overwrites entries that share a destination key with
        /// staged replacements.
        /// </summary>
        private Dictionary<NPath, IconInfo> CollectBaseResources(NPath apkResources)
        {
            var resources = new Dictionary<NPath, IconInfo>();

            // The banner folder is added only when both TV compatibility and the banner are
            // enabled.
            var folders = new List<string>() { "mipmap-anydpi-v26", "mipmap-mdpi" };

            if (AndroidManifestConfig.TVCompatibility && AndroidManifestConfig.BannerEnabled)
                folders.Add("drawable-xhdpi");

            foreach (var folder in folders)
            {
                // Non-recursive listing, so only files directly inside each folder are taken.
                foreach (var file in apkResources.Combine("res", folder).Files(false))
                {
                    var target = LauncherSrcMain.Combine("res", folder, file.FileName);
                    resources[target] = new IconInfo { Path = file, IsBaseResource = true };
                }
            }
            return resources;
        }

        /// <summary>
        /// If a user app_icon replaced a default one but no adaptive-icon layer was staged, every
        /// entry whose source is an XML file or whose name contains "ic_launcher_" is removed. For
        /// example, staging only res.mdpi.app_icon.png drops the default adaptive XML and
        /// ic_launcher layers.
        /// </summary>
        private void RemoveDefaultAdaptiveIconsIfNeeded(ref Dictionary<NPath, IconInfo> resources)
        {
            var hasNonDefaultAppIcon = resources.Values.Where(resource => !resource.IsBaseResource && resource.Path.FileName.Contains("app_icon")).Count() > 0;
            // The adaptive layers are recognized by their staged source names, such as
            // "res.mdpi.adaptive_icon-0.png", not by their destination names.
            var hasCustomAdaptiveIcon = resources.Values.Where(resource => resource.Path.FileName.Contains("adaptive_icon-")).Count() > 0;

            if (hasNonDefaultAppIcon && !hasCustomAdaptiveIcon)
            {
                // The list is copied with ToList first, because entries are removed from the
                // dictionary while looping.
                foreach (var resource in resources.Where(resource => resource.Value.Path.Extension.Equals("xml") || resource.Value.Path.FileName.Contains("ic_launcher_")).ToList())
                    resources.Remove(resource.Key);
            }
        }

        /// <summary>
        /// replaceResource is a flat list of pairs: a staged file name in StagingArea, then its
        /// destination under the launcher's src/main. The optional groups are added only when round
        /// or adaptive icons are supported.
        /// </summary>
        IEnumerable<NPath> CopyIcons(NPath srcAPKResources)
        {
            var info = AndroidConfig.GradleResourcesInformation;
            var configData = m_Context.InputData.Get<BeeBuildProgramCommon.Data.ConfigurationData>();
            var replaceResource = new List<string>
            {
                "res.ldpi.app_icon.png", "res/mipmap-ldpi/app_icon.png",
                "res.mdpi.app_icon.png", "res/mipmap-mdpi/app_icon.png",
                "res.hdpi.app_icon.png", "res/mipmap-hdpi/app_icon.png",
                "res.xhdpi.app_icon.png", "res/mipmap-xhdpi/app_icon.png",
                "res.xxhdpi.app_icon.png", "res/mipmap-xxhdpi/app_icon.png",
                "res.xxxhdpi.app_icon.png", "res/mipmap-xxxhdpi/app_icon.png",

                // For launcher background evaluated as drawable but allowing old Launchers to overwrite
                "res.drawable-xhdpi.app_banner.png", "res/drawable-xhdpi/app_banner.png",

                // For splash screen
                "app_splash.png", "res/drawable/unity_static_splash.png"
            };

            if (info.RoundIconsSupported)
            {
                replaceResource.AddRange(new string[]
                {
                    "res.ldpi.app_icon_round.png", "res/mipmap-ldpi/app_icon_round.png",
                    "res.mdpi.app_icon_round.png", "res/mipmap-mdpi/app_icon_round.png",
                    "res.hdpi.app_icon_round.png", "res/mipmap-hdpi/app_icon_round.png",
                    "res.xhdpi.app_icon_round.png", "res/mipmap-xhdpi/app_icon_round.png",
                    "res.xxhdpi.app_icon_round.png", "res/mipmap-xxhdpi/app_icon_round.png",
                    "res.xxxhdpi.app_icon_round.png", "res/mipmap-xxxhdpi/app_icon_round.png"
                });
            }

            if (info.AdaptiveIconsSupported)
            {
                replaceResource.AddRange(new string[]
                {
                    "res.ldpi.adaptive_icon-0.png", "res/mipmap-ldpi/ic_launcher_background.png",
                    "res.mdpi.adaptive_icon-0.png", "res/mipmap-mdpi/ic_launcher_background.png",
                    "res.hdpi.adaptive_icon-0.png", "res/mipmap-hdpi/ic_launcher_background.png",
                    "res.xhdpi.adaptive_icon-0.png", "res/mipmap-xhdpi/ic_launcher_background.png",
                    "res.xxhdpi.adaptive_icon-0.png", "res/mipmap-xxhdpi/ic_launcher_background.png",
                    "res.xxxhdpi.adaptive_icon-0.png",  "res/mipmap-xxxhdpi/ic_launcher_background.png",

                    "res.ldpi.adaptive_icon-1.png", "res/mipmap-ldpi/ic_launcher_foreground.png",
                    "res.mdpi.adaptive_icon-1.png", "res/mipmap-mdpi/ic_launcher_foreground.png",
                    "res.hdpi.adaptive_icon-1.png", "res/mipmap-hdpi/ic_launcher_foreground.png",
                    "res.xhdpi.adaptive_icon-1.png", "res/mipmap-xhdpi/ic_launcher_foreground.png",
                    "res.xxhdpi.adaptive_icon-1.png", "res/mipmap-xxhdpi/ic_launcher_foreground.png",
                    "res.xxxhdpi.adaptive_icon-1.png", "res/mipmap-xxxhdpi/ic_launcher_foreground.png"
                });
            }

            if (configData.AdvancedLicense)
            {
                replaceResource.AddRange(new string[]
                   {
                        "res.drawable-xhdpi.app_banner.png", "res/drawable-xhdpi/app_banner.png",

                        // For splash screen
                        "app_splash.png", "res/drawable/unity_static_splash.png"
                   }
                );
            }
            Dictionary<NPath, IconInfo> resources = CollectBaseResources(srcAPKResources);

            // Steps by two so i is always a source name and i + 1 its destination. Only staged
            // files that exist at setup time replace the defaults; for example, an existing
            // "res.hdpi.app_icon.png" becomes "res/mipmap-hdpi/app_icon.png" in the launcher.
            for (int i = 0; i < replaceResource.Count; i += 2)
            {
                var src = new NPath(PlayerBuildConfig.StagingArea).Combine(replaceResource[i]);
                if (src.Exists())
                {
                    var dst = LauncherSrcMain.Combine(replaceResource[i + 1]);
                    resources[dst] = new IconInfo { Path = src, IsBaseResource = false};
                }
            }
            // Runs after the replacements, since the decision depends on which user icons were
            // staged.
            RemoveDefaultAdaptiveIconsIfNeeded(ref resources);
            foreach (var resource in resources)
            {
                yield return FilesHelper.SetupCopyFile(resource.Key, resource.Value.Path);
            }
        }

        /// <summary>
        /// Materialized once so the same array is both registered as shadow files and returned,
        /// without enumerating the iterator a second time and registering the copy actions twice.
        /// </summary>
        public IEnumerable<NPath> SetupCopyEngineNativeLibraryFilesAndRegisterShadowFiles()
        {
            var res = SetupCopyPlayerFiles().ToArray();
            ShadowFiles.AddRange(res);
            return res;
        }

        /// <summary>
        /// For each ABI, every prebuilt .so from the variation's Libs/&lt;abi&gt; folder goes into
        /// jniLibs/&lt;abi&gt;. When engine code is stripped, libunity.so is skipped because
        /// SetupLibUnityLibrary builds its own. With Mono, the three Mono runtime libraries are
        /// copied from MonoLibs/&lt;abi&gt;.
        /// </summary>
        public IEnumerable<NPath> SetupCopyPlayerFiles()
        {
            bool stripEngineCode = StripEngineCode;
            foreach (var deviceType in DeviceTypes)
            {
                string abi = deviceType.ABI;
                var dst = LibrarySrcMain.Combine("jniLibs", abi);

                // installIntoBuildsFolder rely on external tooling to do all the post-processing
                // (like batch mode execution of the player build program to create Obb etc.)
                if (!PlayerBuildConfig.InstallIntoBuildsFolder)
                {
                    // Example source: "<VariationDirectory>/Libs/<abi>", listing only files with
                    // the "so" extension.
                    NPath srcLibsDirectory = VariationLibsDirectory.Combine(abi);

                    foreach (var file in srcLibsDirectory.Files(new[] { "so" }))
                    {
                        // The name comparison ignores case, so a file named "LIBUNITY.SO" is
                        // skipped as well.
                        if (AndroidConfig.ScriptingImplementation == AndroidScriptingImplementation.IL2CPP && stripEngineCode && file.FileName.Equals("libunity.so", StringComparison.InvariantCultureIgnoreCase))
                        {
                            continue;
                        }
                        yield return FilesHelper.SetupCopyFile(dst.Combine(file.FileName), file);
                    }
                }

                // The Mono libraries are copied even when InstallIntoBuildsFolder is set, unlike
                // the prebuilt engine libraries above.
                if (AndroidConfig.ScriptingImplementation == AndroidScriptingImplementation.Mono2x)
                {
                    var src = VariationDirectory.Combine("MonoLibs", abi);

                    yield return FilesHelper.SetupCopyFile(dst.Combine(MonoLibName), src.Combine(MonoLibName));
                    yield return FilesHelper.SetupCopyFile(dst.Combine(MonoPosixHelperName), src.Combine(MonoPosixHelperName));
                    yield return FilesHelper.SetupCopyFile(dst.Combine(MonoNativeName), src.Combine(MonoNativeName));
                }
            }
        }

        /// <summary>
        /// Throws once SetupAppGuid has run, because the GUID generator has already been given its
        /// input list and a later file would not be part of it.
        /// </summary>
        private void AddAppGuidInputFile(NPath file)
        {
            if (m_AppGuidSetupComplete)
                throw new Exception("App Guid setup was complete, cannot add additional input files");
            this.m_AppGuidInputFiles.Add(file);
        }

        private void AddAppGuidInputFiles(IEnumerable<NPath> files)
        {
            foreach (var file in files)
            {
                AddAppGuidInputFile(file);
            }
        }

        /// <summary>
        /// The flag is set only when this iterator is enumerated; the GUID file is written to
        /// "&lt;PlayerDataDir&gt;/unity_app_guid" from all inputs collected before that point.
        /// </summary>
        IEnumerable<NPath> SetupAppGuid()
        {
            m_AppGuidSetupComplete = true;
            var name = "unity_app_guid";
            yield return GuidGenerator.Setup($"{PlayerDataDir}/{name}", m_AppGuidInputFiles);
        }

        /// <summary>
        /// Output path of the asset-pack distribution step; SetupGradleProjectFiles also lists it
        /// as an input.
        /// </summary>
        NPath AssetPackInformation => m_Artifacts.Combine("AssetPacks/assets_info.json");

        /// <summary>
        /// Reads the distribution JSON only if the file already exists when the property is used. A
        /// missing file gives null and is checked again on the next access, while a successful read
        /// is cached in m_AssetPackDistribution.
        /// </summary>
        AssetPacksOutputInformation AssetPackDistribution
        {
            get
            {
                if (m_AssetPackDistribution != null)
                    return m_AssetPackDistribution;

                if (!AssetPackInformation.Exists())
                    return null;

                var data = new Bee.Serialization.ObjectsFromDisk(AssetPackInformation.ToString());
                m_AssetPackDistribution = data.Get<AssetPacksOutputInformation>();
                return m_AssetPackDistribution;
            }
        }

        /// <summary>
        /// One OBB entry: the file to archive, its path inside the archive, and whether it is
        /// stored without compression.
        /// </summary>
        class ObbArchiveFile
        {
            public NPath SourcePath;
            public NPath DestinationRelativePath;
            public ZipArchiveContents.Compression Compression;
        }

        static NPath SrcMainAssets => "src/main/assets";
        static NPath BinData => "bin/Data";
        /// <summary>
        /// Asset folders of the core and streaming asset packs, e.g.
        /// "&lt;GradleProjectPath&gt;/&lt;core pack name&gt;/src/main/assets".
        /// </summary>
        NPath CorePackSrcMainAssets => GradleProjectPath.Combine(AndroidProjectConstants.kUnityAssetPackCore, SrcMainAssets);
        NPath StreamingPackSrcMainAssets => GradleProjectPath.Combine(AndroidProjectConstants.kUnityAssetPackStreamingAssets, SrcMainAssets);

        /// <summary>
        /// Pack assets collected from data files; frozen by m_FinishedSettingUpAssetPacks once
        /// SetupCopyAssetPackFiles starts.
        /// </summary>
        readonly List<ActionAssetPackDistribution.AssetInputInformation> m_AssetPackAssets = new List<ActionAssetPackDistribution.AssetInputInformation>();
        bool m_FinishedSettingUpAssetPacks = false;

        /// <summary>
        /// Throws after asset-pack setup has started. Files carrying the UnityExp extension lose
        /// it, and a resulting "data.unity3d" is renamed "datapack.unity3d" in the same folder;
        /// other files keep their relative path.
        /// </summary>
        void AddFileToCoreAssetPack(NPath dataRelativePath, NPath srcFile)
        {
            if (m_FinishedSettingUpAssetPacks)
                throw new Exception($"Cannot add new file ('{srcFile}') to core asset packs, since we already set them up");

            if (dataRelativePath.Extension == UnityExpExtension)
            {
                dataRelativePath = dataRelativePath.ChangeExtension("");
                if (dataRelativePath.FileName == "data.unity3d")
                {
                    dataRelativePath = dataRelativePath.Parent.Combine("datapack.unity3d");
                }
            }

            m_AssetPackAssets.Add(new ActionAssetPackDistribution.AssetInputInformation()
            {
                SourceFile = srcFile.ToString(),
                DestinationFile = dataRelativePath.ToString()
            });
        }

        /// <summary>
        /// True for ".assets" files and any name starting with "level", such as "level0" or
        /// "level12", unless they are under the streaming-assets prefix; e.g.
        /// "sharedassets0.assets" is split but a streaming-assets ".assets" file is not.
        /// </summary>
        internal static bool NeedsSplitting(NPath file)
        {
            return (file.HasExtension("assets") || file.FileName.StartsWith("level")) && !file.IsChildOf(AndroidProjectGradle.StreamingAssets);
        }

        /// <summary>
        /// Streaming-asset paths lose the streaming-assets prefix; any other path goes under
        /// "bin/Data", e.g. "sharedassets0.assets" becomes "bin/Data/sharedassets0.assets".
        /// </summary>
        NPath AdjustDestinationFilePath(NPath path)
        {
            if (path.IsChildOf(AndroidProjectGradle.StreamingAssets))
                return $"{path.RelativeTo(AndroidProjectGradle.StreamingAssets)}";
            else
                return BinData.Combine(path);
        }

        /// <summary>
        /// Locks the pack list, registers the distribution action on all collected sources, then
        /// copies each asset into the main library assets, the core pack or the streaming pack by
        /// the type found in the JSON. Because the JSON is read during setup, a missing or
        /// incomplete file puts the affected assets in the main library assets.
        /// </summary>
        IEnumerable<NPath> SetupCopyAssetPackFiles()
        {
            m_FinishedSettingUpAssetPacks = true;

            ActionAssetPackDistribution.Setup(AssetPackInformation, m_AssetPackAssets.Select(a => a.SourceFile.ToNPath()).ToArray(), new ActionAssetPackDistribution.Arguments()
            {
                Assets = m_AssetPackAssets.ToArray()
            });

            // Null when the JSON has not been read yet; a source without an entry also falls back
            // to AssetType.Default below.
            var assetMap = AssetPackDistribution?.Assets.ToDictionary(a => a.SourceFile, a => a.AssetType);
            foreach (var asset in m_AssetPackAssets)
            {
                if ((assetMap == null) || !assetMap.TryGetValue(asset.SourceFile, out var assetType))
                {
                    assetType = AssetType.Default;
                }

                // Destinations are made relative to the chosen module's assets folder, e.g.
                // "bin/Data/level0" under the core pack for a fast-follow asset.
                var destination = AdjustDestinationFilePath(asset.DestinationFile);
                switch (assetType)
                {
                    case AssetType.Default:
                        destination = LibrarySrcMainAssets.Combine(destination);
                        break;

                    case AssetType.FastFollow:
                        destination = CorePackSrcMainAssets.Combine(destination);
                        break;

                    case AssetType.OnDemand:
                        destination = StreamingPackSrcMainAssets.Combine(destination);
                        break;
                }

                // The copy action's returned path is not used; the computed destination is yielded
                // instead after the dependency below is added.
                FilesHelper.SetupCopyFile(destination, asset.SourceFile);
                // Makes each copy depend on the distribution JSON, so the copies are ordered after
                // the action that writes it.
                Backend.Current.AddDependency(destination, AssetPackInformation, DependencyKind.UseResultDataOfProducerDirectly);
                yield return destination;
            }
        }

        /// <summary>
        /// Despite its name, the predicate returns true for files to keep: .meta files, .gradle
        /// files and .DS_Store are left out of custom pack copies.
        /// </summary>
        static bool SkipMetaAndGradleFiles(NPath path) => path.Extension != "meta" && path.Extension != "gradle" && path.FileName != ".DS_Store";

        /// <summary>
        /// Returns nothing when no custom packs are configured. Each pack folder is copied into a
        /// module named after the folder without its extension, e.g. "Packs/Sounds.androidpack"
        /// becomes "&lt;GradleProjectPath&gt;/Sounds/src/main/assets".
        /// </summary>
        IEnumerable<NPath> SetupCopyCustomAssetPacks()
        {
            if (AndroidConfig.CustomAssetPacks == null)
                yield break;

            foreach (var pack in AndroidConfig.CustomAssetPacks)
            {
                var destination = GradleProjectPath.Combine(pack.ToNPath().FileNameWithoutExtension);

                // Pack paths go through package resolution, so package-relative folders work;
                // filtered files are skipped by SkipMetaAndGradleFiles.
                var files = FilesHelper.SetupCopyOfExistingFilesInDirectory(destination.Combine(SrcMainAssets), BeeBuildProgramCommon.Packages.Resolve(pack), SkipMetaAndGradleFiles).ToArray();
                foreach (var file in files)
                {
                    yield return file;
                }

                // Copy build.gradle files for asset pack if they exist
                foreach (var gradleFileName in AndroidProjectGradle.AssetPackValidGradleFiles)
                {
                    // Gradle files are checked one name at a time and copied next to the module's
                    // src folder only when present in the pack.
                    var gradleFilePath = pack.ToNPath().Combine(gradleFileName);
                    if (gradleFilePath.Exists())
                        yield return FilesHelper.SetupCopyFile(destination.Combine(gradleFileName), BeeBuildProgramCommon.Packages.Resolve(gradleFilePath.ToString()));
                }
            }
        }

        protected override NPath GeneratedCodeLibraryExtension => ".so";
        /// <summary>
        /// Evaluates to "libil2cpp.so"; used for both the deployed and the jniLibs copies.
        /// </summary>
        protected override string GameAssemblyName => $"libil2cpp{GeneratedCodeLibraryExtension}";
        // Not suported on android, since we don't know ABI, so we don't know which directory to check when copying plugins etc.
        protected override NPath PlayerLibDir => throw new NotImplementedException("PlayerLibDir shouldn't be used on Android, since it doesn't allow you to specify ABI");
        protected override NPath PlayerIl2CppDataDir => "Managed";

        protected override PlatformBuildLogic MakePlatformBuildLogic(Unity.IL2CPP.Api.EnvironmentData data)
        {
            return new CustomAndroidBuildLogic(data);
        }
        /// <summary>
        /// Placed next to the destination, outside the Gradle project, e.g. "out/Il2CppBackup" for
        /// destination "out/game".
        /// </summary>
        protected override NPath PlayerBackupDir => $"{DestinationPath.Parent}/Il2CppBackup";

        /// <summary>
        /// Engine stripping and static library plugins both require IL2CPP; with Mono both are off.
        /// </summary>
        protected override bool SupportsEngineStripping => AndroidConfig.ScriptingImplementation == AndroidScriptingImplementation.IL2CPP;
        protected override bool AddEngineStrippingSourcesToIl2CppOutput => false;
        protected override bool SupportsStaticLibraryPlugins => AndroidConfig.ScriptingImplementation == AndroidScriptingImplementation.IL2CPP;
        protected override bool Il2CppLibrariesAllowed => true;
        /// <summary>
        /// The IL2CPP baselib folder is the variation's StaticLibs folder, the same place
        /// SetupBuiltinStaticLibs copies baselib.a from.
        /// </summary>
        protected override NPath BaseLibDir => VariationStaticLibsDirectory;
        /// <summary>
        /// Maps each target device type to a Bee architecture in DeviceTypes order; an unmapped
        /// architecture throws instead of being skipped.
        /// </summary>
        protected override Architecture[] Architectures
        {
            get
            {
                var result = new List<Architecture>();
                foreach (var device in DeviceTypes)
                {
                    switch (device.TargetArchitecture)
                    {
                        case AndroidArchitecture.ARM64:
                            result.Add(Architecture.Arm64);
                            break;
                        case AndroidArchitecture.ARMv7:
                            result.Add(Architecture.Armv7);
                            break;
                        case AndroidArchitecture.X86:
                            result.Add(Architecture.x86);
                            break;
                        case AndroidArchitecture.X86_64:
                            result.Add(Architecture.x64);
                            break;
                        default:
                            throw new NotImplementedException(device.TargetArchitecture.ToString());
                    }
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// Picks the NDK locator for the architecture and pins it to the NDK path from the Gradle
        /// create info; the toolChainPath and sysrootPath parameters are not used.
        /// </summary>
        protected override Bee.NativeProgramSupport.ToolChain GetIl2CppToolChain(PlatformBuildLogic platform, Architecture architecture, NPath toolChainPath, NPath sysrootPath)
        {
            string ndkPath = AndroidConfig.GradleProjectCreateInfo.AndroidNDKPath;
            if (architecture is ARMv7Architecture)
                return new AndroidNdkToolchain(AndroidNdk.LocatorArmv7.UseSpecific(ndkPath));
            if (architecture is Arm64Architecture)
                return new AndroidNdkToolchain(AndroidNdk.LocatorArm64.UseSpecific(ndkPath));
            if (architecture is x86Architecture)
                return new AndroidNdkToolchain(AndroidNdk.Locatorx86.UseSpecific(ndkPath));
            if (architecture is x64Architecture)
                return new AndroidNdkToolchain(AndroidNdk.Locatorx64.UseSpecific(ndkPath));
            throw new Exception("Unknown Android Il2Cpp architecture " + architecture.DisplayName);
        }

        protected override IEnumerable<NPath> SetupPostProcessingAndDeploymentOfIl2CppPrograms(IReadOnlyDictionary<Bee.NativeProgramSupport.ToolChain, Bee.NativeProgramSupport.BuiltNativeProgram> builtNativePrograms, NPath deployDirectory)
        {
            foreach (var program in builtNativePrograms)
            {
                Bee.NativeProgramSupport.ToolChain toolchain = program.Key;
                Bee.NativeProgramSupport.BuiltNativeProgram builtNativeProgram = program.Value;
                // The toolchain key identifies the device type, which gives both the ABI folder
                // name and the architecture key for symbols.
                AndroidTargetDeviceType deviceType = AndroidUtils.GetAndroidTargetDeviceType(toolchain);
                // Symbol and support files are kept together per architecture; CollectSymbols
                // later picks the .sym.so or .dbg.so ones from this list.
                m_Il2CppSymbols[deviceType.TargetArchitecture] = builtNativeProgram.Symbols.Files.Concat(builtNativeProgram.SupportFiles.Files).ToArray();
                // Deploys into "<deployDirectory>/<abi>" and then copies the deployed binary to
                // libil2cpp.so in that same folder, so each ABI ends up with a library of that
                // fixed name.
                NPath source = builtNativeProgram.DeployTo(deployDirectory.Combine(deviceType.ABI)).Path;
                string destination = $"{deployDirectory}/{deviceType.ABI}/{GameAssemblyName}";
                yield return Bee.Core.CopyTool.Instance().Setup(destination, source);
            }
        }

        /// <summary>
        /// Copies "&lt;il2CppOutputPath&gt;/&lt;abi&gt;/libil2cpp.so" into the library's
        /// jniLibs/&lt;abi&gt; for each device type and registers each copy as a shadow file.
        /// </summary>
        protected override IEnumerable<NPath> SetupCopyIl2CppLibraries(NPath il2CppOutputPath)
        {
            foreach (var deviceType in DeviceTypes)
            {
                var il2CppGameAssembly = Backend.Current.SetupCopyFile($"{LibrarySrcMainJniLibs}/{deviceType.ABI}/{GameAssemblyName}", $"{il2CppOutputPath}/{deviceType.ABI}/{GameAssemblyName}");
                ShadowFiles.Add(il2CppGameAssembly);
                yield return il2CppGameAssembly;
            }
        }

        /// <summary>
        /// A plugin can be linked only if it is a static library and its declared architecture
        /// parses to the given one. An empty architecture parses to null and never matches; an
        /// unknown name throws from ParseArchitecture.
        /// </summary>
        private bool CanLinkPlugin(Plugin plugin, Architecture architecture)
        {
            if (!plugin.AssetPath.ToNPath().HasExtension(AndroidProjectExtensions.StaticLibrary))
                return false;
            return this.ParseArchitecture(plugin.Architecture) == architecture;
        }

        /// <summary>
        /// Runs one IL2CPP setup and builds a command line per architecture from it. The same
        /// CompilationRequest object is changed on every iteration before its line is produced. The
        /// generated source list is taken once, on the first architecture; with no architectures
        /// the result is null.
        /// </summary>
        protected IEnumerable<NPath> SetupIl2CppIdeCommandLine(Architecture[] architectures, out Dictionary<Architecture, List<String>> arguments, out BuildConfiguration configuration)
        {
            arguments = new Dictionary<Architecture, List<string>>();

            var il2cppSetup = SetupIl2Cpp(GameAssemblyName);
            List<NPath> convSourceFiles = null;

            var plugins = m_Context.InputData.Get<PluginsData>().Plugins;

            // The build configuration comes from the shared setup, so every architecture uses the
            // same one.
            configuration = il2cppSetup.Il2CppData.CompilationRequest.Settings.Configuration;
            foreach (var architecture in architectures)
            {
                var request = il2cppSetup.Il2CppData.CompilationRequest;
                // This writes into the shared request object, so it overwrites the previous
                // architecture's values rather than creating a copy.
                request.Architecture = architecture.DisplayName;
                // Only static library plugins built for this architecture are passed as additional
                // libraries.
                request.AdditionalLibraries = plugins.Where((plugin) => CanLinkPlugin(plugin, architecture)).Select(p => p.DestinationPath).ToArray();

                List<String> commandLine = il2cppSetup.BuildLogic.IL2CPPCompileCppCommandLineFor(request, il2cppSetup.Il2CppData.SettingsForConversionAndCompilation).ToList();

                // Adds a quoted, project-relative generated-source folder;
                // AdjustCommandLineForGradle later rewrites this argument relative to the Gradle
                // working directory.
                commandLine.Add(IL2CppCmdArgGeneratedCppDir + "\"Il2CppOutputProject/Source/il2cppOutput\"");

                arguments[architecture] = commandLine;

                if (convSourceFiles == null)
                    convSourceFiles = il2cppSetup.ConversionResult.GeneratedCode.Sources.ValuesWithoutCondition.ToList();
            }
            return convSourceFiles;
        }

        /// <summary>
        /// Strips surrounding quotes, then takes the file name, e.g. "\"/plugins/arm64/libfoo.a\""
        /// gives "libfoo.a".
        /// </summary>
        private string ExtractFileName(string commandLineArgument)
        {
            commandLineArgument = commandLineArgument.Trim(new char[] { '"' });
            return commandLineArgument.ToNPath().FileName;
        }

        /// <summary>
        /// Merges the per-architecture argument lists into a single list of Gradle script string
        /// expressions that use workingDir, abi, architecture and configuration. Static library
        /// arguments are moved out into per-architecture file-name lists. Every remaining argument
        /// must come out the same for all architectures, or the method throws.
        /// </summary>
        private string[] AdjustCommandLineForGradle(Dictionary<Architecture, List<string>> arguments, string[] acceptableIl2CppTargets, out Dictionary<Architecture, List<string>> staticLibraryFileNames)
        {
            var result = new Dictionary<string, int>();
            staticLibraryFileNames = new Dictionary<Architecture, List<string>>();
            // Length of the library module name plus one separator, used to turn module-prefixed
            // constants into paths relative to the module, e.g. "<LibraryName>/src/main" becomes
            // "src/main".
            var prefixLength = AndroidProjectGradle.LibraryName.Length + 1;
            var projectPath = AndroidProjectGradle.LibrarySrcMain.Substring(prefixLength)
                .ForwardSlashes();
            var libsDir = AndroidProjectGradle.LibrarySrcMainJniLibs.Substring(prefixLength).ForwardSlashes();
            var staticLibsDir = AndroidProjectGradle.LibrarySrcMainJniStaticLibs.Substring(prefixLength).ForwardSlashes();
            // A script expression, not a path: it evaluates in Gradle to
            // "<workingDir>/build/il2cpp_<abi>_<configuration>".
            var unityprojectBuildPath = $"workingDir + \"/build/il2cpp_\"+ abi + \"_\" + configuration";

            foreach (var keyValue in arguments)
            {
                var arch = keyValue.Key;
                staticLibraryFileNames[arch] = new List<string>();
                foreach (var argument in keyValue.Value)
                {
                    string adjustedArgument = argument;
                    if (argument.StartsWith(IL2CppCmdArgArchitecture))
                    {
                        string il2cppArch = argument.Substring(IL2CppCmdArgArchitecture.Length);
                        // The architecture must be one of the accepted targets; it is then
                        // replaced by the script's architecture variable, so all architectures
                        // produce the same expression.
                        if (!acceptableIl2CppTargets.Contains(il2cppArch))
                            throw new Exception($"Unrecognized il2cpp target '{il2cppArch}', acceptable values are '{String.Join(", ", acceptableIl2CppTargets)}'");
                        adjustedArgument = "\"" + IL2CppCmdArgArchitecture + "\" + architecture";
                    }
                    else if (argument.StartsWith(IL2CppCmdArgAdditionalLibraries))
                    {
                        // Additional libraries are per architecture, so they are taken out of the
                        // shared list and stored by file name only.
                        staticLibraryFileNames[arch].Add(ExtractFileName(argument.Substring(IL2CppCmdArgAdditionalLibraries.Length)));
                        continue;
                    }
                    else if (argument.StartsWith(IL2CppCmdArgOutputPath))
                    {
                        adjustedArgument = "\"" + IL2CppCmdArgOutputPath + "\" + workingDir + \"/" + libsDir + "/\" + abi + \"/" + GameAssemblyName + "\"";
                    }
                    else if (argument.StartsWith(IL2CppCmdArgBaseLibDirectory))
                    {
                        adjustedArgument = "\"" + IL2CppCmdArgBaseLibDirectory + "\" + workingDir + \"/" + staticLibsDir + "/\" + abi";
                    }
                    else if (argument.StartsWith(IL2CppCmdArgGeneratedCppDir))
                    {
                        // The quoted folder added by SetupIl2CppIdeCommandLine is unquoted and
                        // placed under the module's src/main relative to workingDir.
                        string subDir = argument.Substring(IL2CppCmdArgGeneratedCppDir.Length).Trim(new char[] { '"' });
                        adjustedArgument = "\"" + IL2CppCmdArgGeneratedCppDir + "\" + workingDir + \"/" + projectPath + "/" + subDir + "\"";
                    }
                    else if (argument.StartsWith(IL2CppCmdArgConfiguration))
                    {
                        adjustedArgument = "\"" + IL2CppCmdArgConfiguration + "\" + configuration";
                    }
                    else if (argument.StartsWith(IL2CppCmdArgProfilerOutputFile))
                    {
                        adjustedArgument = "\"" + IL2CppCmdArgProfilerOutputFile + "\" + " + unityprojectBuildPath + " + \"/il2cpp_conv.traceevents\"";
                    }
                    else
                    {
                        // Any other argument is kept word for word as a quoted string literal.
                        adjustedArgument = "\"" + adjustedArgument + "\"";
                    }

                    // Counts how many times each adjusted argument appears across all
                    // architectures.
                    if (!result.ContainsKey(adjustedArgument))
                        result[adjustedArgument] = 1;
                    else
                        result[adjustedArgument]++;
                }
            }
            // Each distinct argument must appear exactly once per architecture. For example, with
            // two architectures an argument counted twice passes, while one produced only for one
            // architecture, or twice for the same one, throws.
            var archCount = arguments.Keys.Count;
            foreach (var kvp in result)
            {
                if (kvp.Value != archCount)
                    throw new Exception("IL2CPP Command Line argument " + kvp.Key + " was not used for all architectures,");
            }

            // The cache folder and the NDK tool-chain path are added after the check, each with a
            // count of archCount, since the Gradle script supplies their values.
            var cacheDirectory = "\"" + IL2CppCmdArgCacheDirectory + "\" + " + unityprojectBuildPath + " + \"/il2cpp_cache\"";
            result[cacheDirectory] = archCount;

            var ndkDirectory = "\"--tool-chain-path=\" + android.ndkDirectory";
            result[ndkDirectory] = archCount;

            // The dictionary keys, in their enumeration order, become the command line passed on
            // to the Gradle configuration.
            return result.Keys.ToArray();
        }

        /// <summary>
        /// Copies baselib.a from the variation's StaticLibs/&lt;abi&gt; into the library's
        /// static-libs folder for each device type.
        /// </summary>
        private IEnumerable<NPath> SetupBuiltinStaticLibs()
        {
            string baseLib = "baselib.a";
            foreach (var deviceType in DeviceTypes)
            {
                string abi = deviceType.ABI;
                yield return Bee.Core.CopyTool.Instance().Setup(LibrarySrcMainJniStaticLibs.Combine(abi, baseLib), VariationStaticLibsDirectory.Combine(abi, baseLib));
            }
        }

        /// <summary>
        /// Prepares an IL2CPP IDE export: copies baselib, the generated C++ sources, the IL2CPP
        /// runtime folders and the converted managed data into the library module, then stores an
        /// IL2CPP configuration with the Gradle-ready command line in GradleProjectCreateInfo.
        /// </summary>
        private IEnumerable<NPath> SetupIL2CPPForExportProject()
        {
            var result = new List<NPath>();
            result.AddRange(SetupBuiltinStaticLibs());

            // Accepted targets are each device type's IL2CPP architecture name plus "arm32".
            string[] acceptableIl2CppTargets = DeviceTypes.Select(a => a.Il2CppArchitecture).Concat(new[] { "arm32" }).ToArray();
            var convSourceFiles = SetupIl2CppIdeCommandLine(this.Architectures, out var args, out var configuration).ToArray();
            var commandLine = AdjustCommandLineForGradle(args, acceptableIl2CppTargets, out var perArchitectureDependentLibraries);

            // Maps a generated file below "<Il2CppOutput>/cpp" into the exported project, e.g.
            // "<Il2CppOutput>/cpp/Foo.cpp" becomes
            // "Il2CppOutputProject/Source/il2cppOutput/Foo.cpp".
            Func<NPath, NPath> mapPathToProject = p => ($"Il2CppOutputProject/Source/il2cppOutput/{p.RelativeTo(Il2CppOutput + "/cpp")}").ToNPath();
            foreach (var file in convSourceFiles)
            {
                result.Add(Bee.Core.CopyTool.Instance().Setup($"{LibrarySrcMain}/{mapPathToProject(file)}", file));
            }

            string il2CppProjectDir = LibrarySrcMain + "/Il2CppOutputProject";
            // The build, external and libil2cpp folders of the IL2CPP install are copied under
            // "Il2CppOutputProject/IL2CPP".
            foreach (var dir in new[] { "build", "external", "libil2cpp" })
            {
                result.AddRange(FilesHelper.SetupCopyOfExistingFilesInDirectory($"{il2CppProjectDir}/IL2CPP/{dir}", $"{EditorConfig.Il2CppDir}/{dir}"));
            }
            var il2CppRootDir = ($"{il2CppProjectDir}/IL2CPP/il2cpp_root").ToNPath();
            // The il2cpp_root file is copied by the same name next to those folders.
            result.Add(Bee.Core.CopyTool.Instance().Setup(il2CppRootDir, $"{EditorConfig.Il2CppDir}/{il2CppRootDir.FileName}"));

            // Converted managed data goes into the player data's Managed folder and, being part of
            // the player data, into the app-GUID inputs.
            var managedFiles = FilesHelper.SetupCopyOfGeneratedFilesInDirectory($"{PlayerDataDir}/{PlayerIl2CppDataDir}", $"{Il2CppOutput}/data").ToArray();
            AddAppGuidInputFiles(managedFiles);
            result.AddRange(managedFiles);

            // Static libraries are recorded per architecture from the names collected while
            // rewriting the command line.
            var il2cpp = new AndroidIL2CppConfiguration
            {
                Name = configuration.ToString(),
                IL2CppBinaryPathWithoutExtension = $"\"/src/main/Il2CppOutputProject/IL2CPP/build/deploy/il2cpp\"",
                IL2CppCommandLineArguments = commandLine,
                ABI = perArchitectureDependentLibraries.Select(p => new AndroidIL2CppConfigurationABI
                {
                    Architecture = AndroidUtils.GetAndroidArchitecture(p.Key),
                    StaticLibraries = p.Value.ToArray()
                }).ToArray()
            };
            // This changes the shared create info that SetupGradleProjectFiles passes to project
            // generation, so it has to happen before that step runs.
            this.AndroidConfig.GradleProjectCreateInfo.IL2CppConfiguration = il2cpp;
            return result;
        }

        /// <summary>
        /// Working folder for compiling, linking and stripping the rebuilt libunity, one subfolder
        /// per ABI.
        /// </summary>
        NPath SharedLibraryArtifacts => m_Artifacts.Combine("libunity");

        /// <summary>
        /// Expands the placeholders in the response-file templates. For example,
        /// "$(UNITY_LIBS)/x.a" for an ABI becomes
        /// "&lt;VariationDirectory&gt;/Libs/&lt;abi&gt;/x.a", and {HOST_EXE} becomes ".exe" only on
        /// a Windows64 host.
        /// </summary>
        string PathTemplateContents(string template, string abi)
        {
            template = template.Replace("$(UNITY_LIBS)", VariationLibsDirectory.Combine(abi).ToString());
            template = template.Replace("$(UNITY_COMMONSTATICLIBS)", VariationCommonStaticLibsDirectory.Combine(abi).ToString());
            template = template.Replace("{HOST_EXE}", AndroidConfig.GradleProjectCreateInfo.HostPlatform == AndroidHostPlatform.Windows64 ? ".exe" : string.Empty);

            return template;
        }

        /// <summary>
        /// Compiles one source into "&lt;SharedLibraryArtifacts&gt;/&lt;abi&gt;/&lt;name&gt;.o"
        /// with clang. The arguments are "-o" and "-c" lines followed by the ABI's compile.rsp,
        /// expanded by PathTemplateContents; each non-empty line becomes one argument. A null or
        /// empty source path throws.
        /// </summary>
        NPath SetupCompile(AndroidSharedLibraryConfiguration config, string name, AndroidTargetDeviceType deviceType, NPath sourceFilePath)
        {
            var abi = deviceType.ABI;
            var artifactsABI = SharedLibraryArtifacts.Combine(abi);

            NPath objectFile = artifactsABI.Combine($"{name}.o");

            if (sourceFilePath == null || String.IsNullOrEmpty(sourceFilePath.ToString()))
            {
                throw new Exception($"Failed to generate response file '{objectFile}', because the source file path was empty");
            }

            string compilerFlags = $"-o \"{objectFile}\"\n-c \"{sourceFilePath}\"\n";

            // The response file is read while the graph is set up and is also listed as an action
            // input, so editing it reruns the compile.
            NPath responseFile = VariationStaticLibsDirectory.Combine(abi, "compile.rsp");
            compilerFlags += responseFile.ReadAllText();
            compilerFlags = PathTemplateContents(compilerFlags, abi);
            var args = compilerFlags.Split(new string[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            Backend.Current.AddAction($"Compile {objectFile.FileNameWithoutExtension}", new[] { objectFile }, new[] { responseFile, sourceFilePath, config.ClangPath.ToNPath() },
                Bee.Tools.EnumerableExtensions.InQuotes(config.ClangPath), args, true
            );
            return objectFile;
        }
        /// <summary>
        /// Links the inputs into "&lt;abi&gt;/unstripped/&lt;name&gt;.so". The arguments are the
        /// output line, one quoted line per input, then the expanded link.rsp, split into one
        /// argument per non-empty line.
        /// </summary>
        NPath SetupLink(AndroidSharedLibraryConfiguration config, string name, AndroidTargetDeviceType deviceType, IReadOnlyList<NPath> inputFiles)
        {
            var abi = deviceType.ABI;
            var artifactsABI = SharedLibraryArtifacts.Combine(abi);
            NPath libraryFile = artifactsABI.Combine("unstripped", $"{name}.so");
            var linkFlags = new StringBuilder();

            linkFlags.AppendLine($"--output \"{libraryFile}\"");
            foreach (NPath inputFile in inputFiles)
                linkFlags.AppendLine(inputFile.InQuotes());

            NPath responseFile = VariationStaticLibsDirectory.Combine(abi, "link.rsp");
            linkFlags.AppendLine(PathTemplateContents(responseFile.ReadAllText(), abi));
            var args = linkFlags.ToString().Split(new string[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            Backend.Current.AddAction($"Link {libraryFile.FileNameWithoutExtension}", new[] { libraryFile },
                inputFiles.Concat(new[] { responseFile, config.ClangPath.ToNPath() }).ToArray(),
                Bee.Tools.EnumerableExtensions.InQuotes(config.ClangPath),
                args, true
            );
            return libraryFile;
        }

        /// <summary>
        /// Turns the unstripped library into the shipped one in four chained actions: keep only
        /// debug info (.dbg.so), remove debug sections from that to make .sym.so, strip the library
        /// into "stripped/", then add the note section and a debug link to .sym.so while writing
        /// the final file into jniLibs/&lt;abi&gt;.
        /// </summary>
        IEnumerable<NPath> SetupStrip(AndroidSharedLibraryConfiguration config, string name, AndroidTargetDeviceType deviceType, NPath unstrippedSharedLibraryPath)
        {
            var abi = deviceType.ABI;
            NPath artifactsABI = SharedLibraryArtifacts.Combine(abi);

            var dbgFilePath = artifactsABI.Combine($"{name}.dbg.so");
            var symFilePath = artifactsABI.Combine($"{name}.sym.so");
            var outputFilePath = LibrarySrcMainJniLibs.Combine(abi, $"{name}.so");
            var strippedFilePath = artifactsABI.Combine("stripped", $"{name}.so");
            // The note file is shared by all ABIs and comes from the common static-libs folder.
            var noteFilePath = VariationCommonStaticLibsDirectory.Combine("note_unity");

            // Development builds pass --strip-debug to strip; other builds pass an empty argument
            // and rely on the tool's default stripping.
            string stripFlags = PlayerBuildConfig.Development ? "--strip-debug" : string.Empty;

            ABITools abiTools = config.GetABITools(deviceType);

            Backend.Current.AddAction($"Generate {dbgFilePath} from {unstrippedSharedLibraryPath}", new[] { dbgFilePath },
                new[] { unstrippedSharedLibraryPath, abiTools.ObjCopyPath.ToNPath() },
                Bee.Tools.EnumerableExtensions.InQuotes(abiTools.ObjCopyPath),
                new[] { "--only-keep-debug", unstrippedSharedLibraryPath.InQuotes(), dbgFilePath.InQuotes() }, false
            );
            Backend.Current.AddAction($"Generate {symFilePath} from {dbgFilePath}", new[] { symFilePath },
                new[] { dbgFilePath, abiTools.ObjCopyPath.ToNPath() },
                Bee.Tools.EnumerableExtensions.InQuotes(abiTools.ObjCopyPath),
                new[] { "--strip-debug", dbgFilePath.InQuotes(), symFilePath.InQuotes() }, false
            );
            Backend.Current.AddAction($"Stripping {unstrippedSharedLibraryPath} -> {strippedFilePath}",
                new[] { strippedFilePath },
                new[] { unstrippedSharedLibraryPath, abiTools.StripPath.ToNPath() },
                Bee.Tools.EnumerableExtensions.InQuotes(abiTools.StripPath),
                new[] { stripFlags, $"-o {strippedFilePath.InQuotes()}", unstrippedSharedLibraryPath.InQuotes() }, false
            );
            // The final output lists the .sym.so among its inputs, so the debug link always refers
            // to a file already built in the same run.
            Backend.Current.AddAction($"Adding note {strippedFilePath} -> {outputFilePath}",
                new[] { outputFilePath },
                new[] { strippedFilePath, noteFilePath, symFilePath, abiTools.ObjCopyPath.ToNPath() },
                Bee.Tools.EnumerableExtensions.InQuotes(abiTools.ObjCopyPath),
                new[] { strippedFilePath.InQuotes(), outputFilePath.InQuotes(),
                        $"--add-section .note.unity={noteFilePath.InQuotes()}",
                        $"--add-gnu-debuglink={symFilePath.InQuotes()}" }, false
            );
            yield return outputFilePath;
        }

        /// <summary>
        /// For each device type, compiles the code-stripping registration sources, links them with
        /// libunityruntime.a and libunityexternal.a, and strips the result into jniLibs. Only the
        /// final stripped library path is returned.
        /// </summary>
        IEnumerable<NPath> SetupLibUnityLibrary()
        {
            var config = m_Context.InputData.Get<AndroidSharedLibraryConfiguration>();
            var libunity = "libunity";
            foreach (var device in DeviceTypes)
            {
                var linkInputFiles = new List<NPath>();
                // Object files are named after each registration source without its extension,
                // under the ABI's artifacts folder.
                foreach (var file in SetupRegistrationFilesForCodeStripping())
                    linkInputFiles.Add(SetupCompile(config, file.FileNameWithoutExtension, device, file));

                linkInputFiles.Add(VariationStaticLibsDirectory.Combine(device.ABI, "libunityruntime.a"));
                linkInputFiles.Add(VariationCommonStaticLibsDirectory.Combine(device.ABI, "libunityexternal.a"));

                NPath unstripped = SetupLink(config, libunity, device, linkInputFiles);

                foreach (var finalFile in SetupStrip(config, libunity, device, unstripped))
                    yield return finalFile;
            }
        }

        NPath ObbIntermediatePath => m_Artifacts.Combine("Obb");
        /// <summary>
        /// The built-in no-compress entries are stored without their first character, e.g. ".ogg"
        /// becomes "ogg", so they can be passed to HasExtension.
        /// </summary>
        IReadOnlyList<string> BuiltinNoCompressExtensions
        {
            get
            {
                if (m_BuiltinNoCompressExtensions == null)
                {
                    m_BuiltinNoCompressExtensions = AndroidProjectGradle.BuiltinNoCompress.Select(p => p.Substring(1)).ToList();
                }
                return m_BuiltinNoCompressExtensions;
            }
        }
        IReadOnlyList<string> NoCompressFileExtensions
        {
            get
            {
                if (m_NoCompressFileExtensions == null)
                {
                    m_NoCompressFileExtensions = AndroidConfig.GradleProjectCreateInfo.NoCompressOptions.FileExtensions.ToList();
                }
                return m_NoCompressFileExtensions;
            }
        }
        IReadOnlyList<string> NoCompressRelativeFilePaths
        {
            get
            {
                if (m_NoCompressRelativeFilePaths == null)
                {
                    // Configured relative paths are prefixed with the assets folder name and a
                    // slash, so they can be compared with OBB archive paths.
                    m_NoCompressRelativeFilePaths = AndroidConfig.GradleProjectCreateInfo.NoCompressOptions.RelativeFilePaths.Select(p => AndroidProjectGradle.Assets + "/" + p).ToList();
                }
                return m_NoCompressRelativeFilePaths;
            }
        }

        /// <summary>
        /// With an IDE project the OBB goes into the library module; with per-CPU APKs it goes
        /// inside the destination folder; otherwise it sits next to the destination, e.g.
        /// "out/game.apk" gives "out/game.main.obb".
        /// </summary>
        NPath ObbPath
        {
            get
            {
                if (PlayerBuildConfig.GenerateIdeProject)
                    return $"{Library}/{PlayerBuildConfig.ProductName}.main.obb";
                else if (AndroidConfig.GradleProjectCreateInfo.BuildApkPerCpuArchitecture)
                    return $"{DestinationPath}/{PlayerBuildConfig.ProductName}.main.obb";
                else
                    return $"{DestinationPath.Parent}/{DestinationPath.FileNameWithoutExtension}.main.obb";
            }
        }
        /// <summary>
        /// Builds a batch script that pushes the OBB with adb to three device locations in order
        /// and stops at the first push that returns error level 0. If all three fail, it prints
        /// FAILURE and exits with -1.
        /// </summary>
        string GenerateWindowsPushObbBatch()
        {
            string[] devicePaths = new[] {
                "/mnt/shell/emulated",
                "/mnt/shell/emulated/0/Android",
                "/sdcard/Android" };
            var projectCreateInfo = AndroidConfig.GradleProjectCreateInfo;
            // The on-device name follows "main.<versionCode>.<packageName>.obb", e.g.
            // "main.3.com.example.game.obb".
            var fileName = $"main.{projectCreateInfo.VersionCode}.{projectCreateInfo.PackageName}.obb";

            StringBuilder pushCommand = new StringBuilder();
            var adb = Path.Combine(AndroidConfig.GradleProjectCreateInfo.AndroidSDKPath, @"platform-tools/adb.exe").BackwardsSlashes();
            // Only the file name is used, so the script works when run from the OBB's folder,
            // where SetupObbFile writes it.
            var localFile = ObbPath.FileName;

            pushCommand.AppendLine("echo off");
            foreach (var devicePath in devicePaths)
            {
                var deviceFile = Path.Combine(devicePath, "obb", projectCreateInfo.PackageName, fileName).ForwardSlashes();

                // Attempt to push Obb to device in priority of emulated device
                pushCommand.AppendLine($"echo Attempting to push to {devicePath}");
                pushCommand.AppendLine($"{adb} push {localFile} {deviceFile}");
                pushCommand.AppendLine("if \"%ERRORLEVEL%\"==\"0\" GOTO Success");
                pushCommand.AppendLine("echo ---------------------------------------------");
            }
            pushCommand.AppendLine(":Failure");
            pushCommand.AppendLine("echo FAILURE");
            pushCommand.AppendLine("pause");
            pushCommand.AppendLine("exit -1");
            pushCommand.AppendLine(":Success");
            pushCommand.AppendLine("echo SUCCESS");
            pushCommand.AppendLine("pause");
            return pushCommand.ToString();
        }

        /// <summary>
        /// Only in OBB split mode. Adds a GUID file made from the OBB entries collected so far as
        /// an extra uncompressed entry, copies every entry into an intermediate folder, writes two
        /// list files, and runs two 7-Zip commands that add the uncompressed and compressed entries
        /// to one zip.
        /// </summary>
        IEnumerable<NPath> SetupObbFile()
        {
            if (AndroidConfig.ApplicationSplitMode != AndroidApplicationSplitMode.OBB)
            {
                yield break;
            }

            // The push script is produced only for IDE projects on a Windows64 host.
            if (AndroidConfig.GradleProjectCreateInfo.HostPlatform == AndroidHostPlatform.Windows64 && PlayerBuildConfig.GenerateIdeProject)
                yield return TextFile.Setup(ObbPath.Parent.Combine("PushObb.cmd"), GenerateWindowsPushObbBatch());

            var name = "unity_obb_guid";
            // The GUID file goes into the library assets and is generated only from the entries
            // already collected, not from itself.
            NPath obbGuidFile = GuidGenerator.Setup($"{LibrarySrcMainAssets}/{name}", m_ObbFiles.Select(o => o.SourcePath));
            m_ObbFiles.Add(new ObbArchiveFile()
            {
                SourcePath = obbGuidFile,
                DestinationRelativePath = name,
                Compression = ZipArchiveContents.Compression.Uncompressed
            });

            var inputFiles = new List<NPath>();
            var compressedFiles = new StringBuilder();
            var uncompressedFiles = new StringBuilder();
            foreach (var file in m_ObbFiles)
            {
                // Iterative (incremental) build might be invalid in this particular spot,
                // Since we might be asked to store the same file in OBB in one case and outside OBB in another, to keep things simple we only store it in obb
                var destination = ObbIntermediatePath.Combine(file.DestinationRelativePath);
                // Each entry is copied to its archive-relative path in the intermediate folder,
                // because 7-Zip is run from there with relative list entries.
                inputFiles.Add(Bee.Core.CopyTool.Instance().Setup(destination, file.SourcePath));
                var relativePath = file.DestinationRelativePath.ToString();
                if (file.Compression == ZipArchiveContents.Compression.Uncompressed)
                    uncompressedFiles.AppendLine(relativePath);
                else
                    compressedFiles.AppendLine(relativePath);
            }

            NPath compressedList = m_Artifacts.Combine("obb-compressed.txt").MakeAbsolute();
            NPath uncompressedList = m_Artifacts.Combine("obb-uncompressed.txt").MakeAbsolute();
            // The list files are absolute paths but are passed to 7-Zip relative to the
            // intermediate folder.
            TextFile.Setup(compressedList, compressedFiles.ToString());
            TextFile.Setup(uncompressedList, uncompressedFiles.ToString());
            inputFiles.Add(compressedList);
            inputFiles.Add(uncompressedList);

            NPath absoluteObbPath = ObbPath.MakeAbsolute();
            // The first command uses -mx0 to store files without compression; the second uses the
            // default level for the rest. Both add to the same archive.
            AndroidUtils.Setup7zInvocations(AndroidConfig.SevenZipPath.ToNPath(), ObbIntermediatePath,
                new[] {
                    $"a -tzip -mx0 {absoluteObbPath.InQuotes()} @{uncompressedList.RelativeTo(ObbIntermediatePath).InQuotes()}",
                    $"a -tzip {absoluteObbPath.InQuotes()} @{compressedList.RelativeTo(ObbIntermediatePath).InQuotes()}"
                }, new[] { ObbPath }, inputFiles.ToArray()
            );
            yield return ObbPath;
        }

        /// <summary>
        /// Outside OBB mode, nothing goes to the OBB. In OBB mode, files carrying the UnityExp
        /// extension always do, and other files do unless they are first-scene resources.
        /// </summary>
        bool FileBelongsInObb(NPath dataRelativePath)
        {
            if (AndroidConfig.ApplicationSplitMode != AndroidApplicationSplitMode.OBB)
                return false;

            if (dataRelativePath.Extension == UnityExpExtension)
                return true;

            return !AndroidProjectGradle.IsFirstSceneResource(dataRelativePath.ToString());
        }

        bool ShouldNotBeCompressed(NPath path)
        {
            // A path is stored uncompressed if its extension is built in or configured as
            // no-compress, or if its full archive path is in the configured list, e.g.
            // "<Assets>/video.bin".
            return BuiltinNoCompressExtensions.Any(path.HasExtension) || NoCompressFileExtensions.Any(path.HasExtension) || NoCompressRelativeFilePaths.Contains(path.ToString());
        }

        /// <summary>
        /// The extension is kept without its first character so it can be passed to HasExtension
        /// and compared with NPath.Extension.
        /// </summary>
        readonly string UnityExpExtension = AndroidProjectExtensions.UnityExp.Substring(1);

        /// <summary>
        /// Returns false without recording anything when the file does not belong in the OBB.
        /// Streaming assets map to "&lt;Assets&gt;/&lt;path below the prefix&gt;"; other files map
        /// to "&lt;AssetsBinData&gt;/&lt;path&gt;" with the UnityExp extension removed.
        /// </summary>
        bool AddFileToObbArchive(NPath dataRelativePath, NPath srcFile)
        {
            if (!FileBelongsInObb(dataRelativePath))
                return false;

            NPath archivePath;
            if (dataRelativePath.IsChildOf(AndroidProjectGradle.StreamingAssets))
                archivePath = $"{AndroidProjectGradle.Assets}/{dataRelativePath.RelativeTo(AndroidProjectGradle.StreamingAssets)}";
            else
            {
                archivePath = $"{AndroidProjectGradle.AssetsBinData}/{dataRelativePath}";
                if (archivePath.HasExtension(UnityExpExtension))
                    archivePath = archivePath.ChangeExtension("");
            }
            // The decision uses the archive path, so relative-path no-compress rules match the
            // assets-prefixed form.
            var compression = ShouldNotBeCompressed(archivePath)
                ? ZipArchiveContents.Compression.Uncompressed
                : ZipArchiveContents.Compression.Compressed;

            m_ObbFiles.Add(new ObbArchiveFile()
            {
                SourcePath = srcFile,
                DestinationRelativePath = archivePath,
                Compression = compression
            });
            return true;
        }
        /// <summary>
        /// Runs the project generation first, then adds proguard files, built-in Java sources, the
        /// generated preloader, the classes jar and, for Visual Studio, the wrapper files.
        /// </summary>
        private IEnumerable<NPath> SetupGradleProject()
        {
            foreach (var file in SetupGradleProjectFiles()) yield return file;
            foreach (var file in SetupProguardFiles()) yield return file;
            foreach (var file in SetupBuiltinJavaFiles()) yield return file;
            foreach (var file in SetupJavaPreloadCode()) yield return file;
            foreach (var file in SetupJarFiles()) yield return file;
            foreach (var file in SetupGradleWrapperFiles()) yield return file;
        }

        private IEnumerable<NPath> SetupGradleProjectFiles()
        {
            // GradleProjectCreateInfo is passed by reference, so the asset-pack list assigned
            // below changes the shared config object.
            var arguments = new ActionGenerateProjectFiles.Arguments
            {
                ProjectPath = ProjectPath.ToString(),
                Architectures = AndroidConfig.Architectures,
                BuildSystem = AndroidConfig.BuildSystem,
                GradleProjectCreateInfo = AndroidConfig.GradleProjectCreateInfo,
                VisualStudioCreateInfo = AndroidConfig.VisualStudioCreateInfo
            };

            var createInfo = AndroidConfig.GradleProjectCreateInfo;
            // Template paths that are unset are filtered out before the action is registered.
            var inputFiles = new List<NPath>
            {
                createInfo.UnityLibraryTemplatePath,
                createInfo.LauncherTemplatePath,
                createInfo.BaseProjectTemplatePath,
                createInfo.GradlePropertiesTemplatePath,
                createInfo.GradleLibraryTemplatePath,
                createInfo.ProguardUserPath,
                createInfo.SettingsTemplatePath,
            };
            // AssetPacks must arrive unset, since this method fills it. Running this step a second
            // time would therefore throw.
            if (arguments.GradleProjectCreateInfo.AssetPacks != null)
                throw new Exception("Asset Packs should be set only form build program, since we don't know core asset packs in advance");
            var assetPacks = new List<AndroidAssetPack>();
            // Custom packs are always on-demand; a Gradle file is generated only when the pack
            // folder has no build.gradle of its own.
            if (AndroidConfig.CustomAssetPacks != null)
            {
                foreach (var pack in AndroidConfig.CustomAssetPacks.Select(p => p.ToNPath()))
                {
                    assetPacks.Add(new AndroidAssetPack()
                    {
                        Name = pack.FileNameWithoutExtension,
                        CreateGradleFile = !pack.Exists("build.gradle"),
                        DeliveryType = AndroidAssetPackDeliveryType.OnDemand
                    });
                    inputFiles.Add(pack.Combine("build.gradle"));
                }
            }

            // The JSON is listed as an input, but the core and streaming packs are declared only
            // if it can already be read and reports them available.
            if (AndroidConfig.ApplicationSplitMode == AndroidApplicationSplitMode.AssetPacks)
            {
                inputFiles.Add(AssetPackInformation);
                if (AssetPackDistribution != null)
                {
                    if (AssetPackDistribution.IsCoreAssetPackAvailable())
                    {
                        assetPacks.Add(new AndroidAssetPack()
                        {
                            Name = AndroidProjectConstants.kUnityAssetPackCore,
                            CreateGradleFile = true,
                            DeliveryType = AssetPackDistribution.CoreAssetDeliveryType
                        });
                    }
                    if (AssetPackDistribution.IsStreamingAssetPackAvailable())
                    {
                        assetPacks.Add(new AndroidAssetPack()
                        {
                            Name = AndroidProjectConstants.kUnityAssetPackStreamingAssets,
                            CreateGradleFile = true,
                            DeliveryType = AssetPackDistribution.StreamingAssetDeliveryType
                        });
                    }
                }
            }

            // An empty list is stored as null, not as an empty array.
            arguments.GradleProjectCreateInfo.AssetPacks = assetPacks.Count > 0 ? assetPacks.ToArray() : null;

            // Drops null inputs and inputs that are the current directory before registering the
            // generation action.
            var files = ActionGenerateProjectFiles.Setup(arguments, inputFiles.Where(f => f != null && !f.IsCurrentDir));
            foreach (var file in files)
            {
                yield return file;
            }
        }

        private IEnumerable<NPath> SetupProguardFiles()
        {
            // The built-in ProGuard template is always copied; the user file, when set, is copied
            // into the library module under its own file name.
            yield return FilesHelper.SetupCopyFile(Library.Combine("proguard-unity.txt"), PlatformBuildTargetDir.Combine("Tools", "UnityProGuardTemplate.txt"));
            string userProguard = AndroidConfig.GradleProjectCreateInfo.ProguardUserPath;
            if (!String.IsNullOrEmpty(userProguard))
                yield return FilesHelper.SetupCopyFile(Library.Combine(userProguard.ToNPath().FileName), userProguard.ToNPath());
        }

        private IEnumerable<NPath> SetupBuiltinJavaFiles()
        {
            foreach (var path in AndroidConfig.GradleProjectCreateInfo.BuiltinJavaSourcePaths)
            {
                yield return FilesHelper.SetupCopyFile(LibrarySrcMainJava.Combine(path), new NPath(PlayerBuildConfig.PlayerPackage).Combine("Source", path));
            }
        }

        /// <summary>
        /// Generates JavaPluginPreloader.java whose static initializer loads each listed class.
        /// Each entry is inserted as a class literal, e.g. "com.foo.Bar" becomes
        /// "loadJavaClass(com.foo.Bar.class.getName());". Load errors are logged, not thrown. An
        /// empty list writes no file.
        /// </summary>
        private IEnumerable<NPath> SetupJavaPreloadCode()
        {
            string[] preloadedJavaClasses = AndroidConfig.PreloadedJavaClasses;
            if (preloadedJavaClasses.Length == 0)
                yield break;

            StringBuilder sb = new StringBuilder();
            sb.Append("package com.unity3d;\npublic class JavaPluginPreloader {\n    static {\n");
            foreach (string preload in preloadedJavaClasses)
                sb.AppendLine("        loadJavaClass(" + preload + ".class.getName());");
            // Double braces in the interpolated verbatim string produce single braces in the Java
            // source.
            sb.Append(
                $@"
    }}
    private static void loadJavaClass(String name) {{
        try {{
            Class.forName(name);
        }}
        catch (ClassNotFoundException ex) {{
            android.util.Log.e(""Unity"", ""Failed to load class"", ex);
        }}
        catch (LinkageError err) {{
            android.util.Log.e(""Unity"", ""Failed to load class"", err);
        }}
    }}
}}
");
            var destFile = LibrarySrcMainJava.Combine("com/unity3d/JavaPluginPreloader.java");
            yield return TextFile.Setup(destFile, sb.ToString());
        }

        private IEnumerable<NPath> SetupJarFiles()
        {
            // installIntoBuildsFolder rely on external tooling to do all the post-processing
            // (like batch mode execution of the player build program to create Obb etc.)
            if (PlayerBuildConfig.InstallIntoBuildsFolder)
                yield break;
            // The classes jar from the variation's Classes folder is copied into the library's
            // libs folder as unity-classes.jar.
            yield return FilesHelper.SetupCopyFile(LibraryLibs.Combine("unity-classes.jar"), VariationDirectory.Combine("Classes", "classes.jar"));
        }

        IEnumerable<NPath> SetupGradleWrapperFiles()
        {
            // Wrapper files are copied only for the Visual Studio build system; the properties
            // file keeps its template name.
            if (AndroidConfig.BuildSystem != AndroidBuildSystem.VisualStudio)
                yield break;

            string templatesDir = AndroidConfig.VisualStudioCreateInfo.GradleTemplates;
            yield return FilesHelper.SetupCopyFile(GradleProjectPath.Combine("gradlew.bat"), Path.Combine(templatesDir, "gradlew.bat"));
            yield return FilesHelper.SetupCopyFile(GradleProjectPath.Combine("gradle", "wrapper", "gradle-wrapper.jar"), Path.Combine(templatesDir, "gradle-wrapper.jar"));
            yield return FilesHelper.SetupCopyFile(GradleProjectPath.Combine("gradle", "wrapper", "gradle-wrapper.properties.template"), Path.Combine(templatesDir, "gradle-wrapper.properties.template"));
        }

        NPath VariationSymbolsDirectory => VariationDirectory.Combine("Symbols");
        /// <summary>
        /// Builds other than IDE exports add the version name and code to the zip name, for example
        /// "game-1.0-v3.symbols.zip".
        /// </summary>
        NPath SymbolsPath
        {
            get
            {
                var info = AndroidConfig.GradleProjectCreateInfo;
                var baseName = DestinationPath.FileNameWithoutExtension;
                // IDE exports use a plain "symbols.zip" next to the destination.
                if (!PlayerBuildConfig.GenerateIdeProject)
                    return DestinationPath.Parent.Combine($"{baseName}-{info.VersionName}-v{info.VersionCode}.symbols.zip");
                return DestinationPath.Parent.Combine($"symbols.zip");
            }
        }

        readonly string kSoExt = ".so";
        readonly string kSymSoExt = ".sym.so";
        readonly string kDbgSoExt = ".dbg.so";

        /// <summary>
        /// The longer suffixes are tested before ".so", since both symbol suffixes also end in
        /// ".so". For example, "libmain.sym.so" and "libmain.so" both give "libmain", while
        /// "libmain.a" throws.
        /// </summary>
        string StripSymbolFileExtension(string file)
        {
            if (file.EndsWith(kSymSoExt))
                return file.Substring(0, file.Length - kSymSoExt.Length);
            else if (file.EndsWith(kDbgSoExt))
                return file.Substring(0, file.Length - kDbgSoExt.Length);
            else if (file.EndsWith(kSoExt))
                return file.Substring(0, file.Length - kSoExt.Length);
            throw new Exception("Unexpected symbol file extension: " + file);
        }

        /// <summary>
        /// Tries the extensions in order and returns the first file that exists. For DebugSymbolSo,
        /// "libmain" tries ".dbg.so", then ".sym.so", then ".so". When none exists, it logs a
        /// warning and returns null so the caller can skip the file.
        /// </summary>
        NPath ResolveSymbol(AndroidCreateSymbols createSymbols, NPath filePathWithoutExtension)
        {
            string[] ordering;
            switch (createSymbols)
            {
                case AndroidCreateSymbols.SymbolSo:
                    ordering = new[] { kSymSoExt, kSoExt };
                    break;
                case AndroidCreateSymbols.DebugSymbolSo:
                    ordering = new[] { kDbgSoExt, kSymSoExt, kSoExt };
                    break;
                default:
                    ordering = new[] { kSymSoExt, kSoExt };
                    break;
            }

            NPath result = null;
            foreach (var ext in ordering)
            {
                var candidate = (filePathWithoutExtension + ext).ToNPath();
                if (candidate.Exists())
                {
                    result = candidate;
                    break;
                }
            }

            if (result == null)
            {
                PlayerBuildProgramBase.EmitWarning($"Failed to locate '{filePathWithoutExtension.FileName}.{{{string.Join(",", ordering)}}}' symbol in {filePathWithoutExtension.Parent}");
            }

            return result;
        }

        /// <summary>
        /// Destination is "&lt;abi&gt;/&lt;name&gt;.so" whatever the source suffix, e.g.
        /// "libunity.dbg.so" becomes "&lt;abi&gt;/libunity.so".
        /// </summary>
        NPath ResolveSymbolDestinationPath(AndroidTargetDeviceType deviceType, NPath sourceFilePath)
        {
            string sourceFileNameNoExt = StripSymbolFileExtension(sourceFilePath.FileName);
            return deviceType.ABI.ToNPath().Combine(sourceFileNameNoExt + ".so");
        }

        IEnumerable<KeyValuePair<NPath, NPath>> CollectSymbols(AndroidCreateSymbols createSymbols)
        {
            // 'libmain' is always instrumented, so symbols are always created
            // However 'libunity' gets instrumentation only if crash reporting is enabled. This spot only collects symbols for archiving. to avoid considering and unused 'libunity' artefacts.
            var builtinSymbols = new List<string>();
            builtinSymbols.Add("libmain");
            if (AndroidConfig.ScriptingImplementation == AndroidScriptingImplementation.Mono2x)
                builtinSymbols.Add("libmonobdwgc-2.0");
            // When engine code is stripped, the prebuilt libunity symbols don't match the rebuilt
            // library, so they are taken from SharedLibraryArtifacts further down instead.
            if (!StripEngineCode)
                builtinSymbols.Add("libunity");

            foreach (var deviceType in DeviceTypes)
            {
                foreach (var symbolFileName in builtinSymbols)
                {
                    // Looked up under the variation's Symbols/<abi> folder; a missing file is
                    // skipped after ResolveSymbol's warning.
                    var srcFilePath = ResolveSymbol(createSymbols, VariationSymbolsDirectory.Combine(deviceType.ABI, symbolFileName));

                    if (srcFilePath == null)
                    {
                        continue;
                    }

                    yield return new KeyValuePair<NPath, NPath>(srcFilePath, ResolveSymbolDestinationPath(deviceType, srcFilePath));
                }

                // il2cpp libs symbols are treated differently than builtin ones due to the fact that we might want to create symbol
                // for symbols in debug mode
                if (AndroidConfig.ScriptingImplementation == AndroidScriptingImplementation.IL2CPP && m_Il2CppSymbols.TryGetValue(deviceType.TargetArchitecture, out var il2CppSymbols))
                {
                    NPath[] filteredIl2CppSymbols;
                    // DebugSymbolSo keeps only ".dbg.so" IL2CPP files and every other mode keeps
                    // only ".sym.so"; IL2CPP has no plain-.so fallback here.
                    switch(createSymbols)
                    {
                        case AndroidCreateSymbols.DebugSymbolSo:
                            filteredIl2CppSymbols = il2CppSymbols.Where(s => s.ToString().EndsWith(kDbgSoExt)).ToArray();
                            break;
                        default:
                            filteredIl2CppSymbols = il2CppSymbols.Where(s => s.ToString().EndsWith(kSymSoExt)).ToArray();
                            break;
                    }

                    foreach (var il2CppSymbol in filteredIl2CppSymbols)
                    {
                        yield return new KeyValuePair<NPath, NPath>(il2CppSymbol, ResolveSymbolDestinationPath(deviceType, il2CppSymbol));
                    }
                }

                // The rebuilt libunity symbol is added without an existence check, because
                // SetupStrip's actions produce it in this build.
                if (StripEngineCode)
                {
                    string symbolExt = (createSymbols == AndroidCreateSymbols.DebugSymbolSo) ? kDbgSoExt : kSymSoExt;
                    var srcFilePath = SharedLibraryArtifacts.Combine(deviceType.ABI, "libunity" + symbolExt);
                    yield return new KeyValuePair<NPath, NPath>(srcFilePath, ResolveSymbolDestinationPath(deviceType, srcFilePath));
                }
            }
        }

        /// <summary>
        /// Symbols go into the project unless installing into the builds folder; crash reporting
        /// forces them on even when symbol creation is disabled.
        /// </summary>
        private bool IfCreateSymbols()
        {
            if (PlayerBuildConfig.InstallIntoBuildsFolder)
                return false;

            if (PlayerBuildConfig.Services.EnableCrashReporting)
                return true;

            if (AndroidConfig.CreateSymbols == AndroidCreateSymbols.Disabled)
                return false;

            return true;
        }

        /// <summary>
        /// A zip is made only when symbols are enabled, not installing into the builds folder and
        /// not exporting an IDE project; crash reporting alone does not trigger it.
        /// </summary>
        private bool IfCreateSymbolsZip()
        {
            if (PlayerBuildConfig.InstallIntoBuildsFolder)
                return false;

            if (AndroidConfig.CreateSymbols == AndroidCreateSymbols.Disabled)
                return false;

            // Do not create symbols archive when building IDE project, as user will create the archive himself
            if (PlayerBuildConfig.GenerateIdeProject)
                return false;

            return true;
        }

        /// <summary>
        /// Copy actions into LibrarySymbols are registered for every collected symbol either way.
        /// The copies are returned as outputs only when IfCreateSymbols holds, and the zip archives
        /// the whole LibrarySymbols folder with those copies as its inputs.
        /// </summary>
        private IEnumerable<NPath> SetupSymbols()
        {
            var inputFiles = new List<NPath>();
            var collectedSymbols = CollectSymbols(AndroidConfig.CreateSymbols).ToArray();
            foreach (var builtinSymbol in collectedSymbols)
                inputFiles.Add(Bee.Core.CopyTool.Instance().Setup(LibrarySymbols.Combine(builtinSymbol.Value), builtinSymbol.Key));

            if (IfCreateSymbols())
            {
                foreach (var symbol in inputFiles)
                    yield return symbol;
            }

            if (IfCreateSymbolsZip())
            {
                // Made absolute because 7-Zip runs with LibrarySymbols as its working folder.
                NPath absolutePath = SymbolsPath.MakeAbsolute();
                AndroidUtils.Setup7zInvocations(AndroidConfig.SevenZipPath.ToNPath(), LibrarySymbols,
                    new[] { $"a -tzip {absolutePath.InQuotes()} ./" },
                    new[] { absolutePath },
                    inputFiles.ToArray()
                );
                yield return absolutePath;
            }
        }
    }
}
