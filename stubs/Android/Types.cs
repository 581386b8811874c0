// Stand-in for the engine's Android types library: the enums and data that the editor passes to the build program.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Unity.Android.Types
{
    [Flags]
    public enum AndroidArchitecture
    {
        None = 0,
        ARMv7 = 1,
        ARM64 = 2,
        X86 = 4,
        X86_64 = 8
    }

    public enum AndroidBuildSystem { Gradle, VisualStudio }
    public enum AndroidBuildType { Release }
    public enum AndroidApplicationSplitMode { None, OBB, AssetPacks }
    public enum AndroidScriptingImplementation { Mono2x, IL2CPP }
    public enum AndroidHostPlatform { Linux64, Windows64 }
    public enum AndroidCreateSymbols { Disabled, SymbolSo, DebugSymbolSo }
    public enum AndroidAssetPackDeliveryType { InstallTime, FastFollow, OnDemand }
    public enum AndroidTextureSupport { Generic, ETC, DXT, PVRTC, ASTC, Disabled }
    public enum AndroidGamepadSupportLevel { SupportsDPad, SupportsAll, RequiresAtLeastOne }
    public enum AndroidTargetDevices { PhonesTabletsAndTVDevicesOnly, AndroidTV, ChromeOS }
    public enum AndroidGraphicsDeviceType { OpenGLES2, OpenGLES3, Vulkan }
    public enum AndroidPreferredInstallLocation { Automatic, PreferExternal, ForceInternal }
    public enum SupportedAspectRatioMode { LegacyWideScreen, FullWideScreen, Specified, LongAndNarrowAspectRatios }
    public enum AndroidOrientation { Portrait, ReversePortrait, Landscape, ReverseLandscape, AutoRotation }
    public enum FullScreenMode { FullScreenWindow, Windowed }
    public enum AndroidSplashScreenScale { Center }

    public class AndroidTargetDeviceType
    {
        public AndroidArchitecture TargetArchitecture { get; }
        public string ABI { get; }
        public string Il2CppArchitecture { get; }

        AndroidTargetDeviceType(AndroidArchitecture architecture, string abi, string il2CppArchitecture)
        {
            TargetArchitecture = architecture;
            ABI = abi;
            Il2CppArchitecture = il2CppArchitecture;
        }

        public static IEnumerable<AndroidTargetDeviceType> All { get; } = new[]
        {
            new AndroidTargetDeviceType(AndroidArchitecture.ARMv7, "armeabi-v7a", "armv7"),
            new AndroidTargetDeviceType(AndroidArchitecture.ARM64, "arm64-v8a", "arm64"),
            new AndroidTargetDeviceType(AndroidArchitecture.X86, "x86", "x86"),
            new AndroidTargetDeviceType(AndroidArchitecture.X86_64, "x86_64", "x64")
        };

        public static List<AndroidTargetDeviceType> GetTargetDeviceTypes(AndroidArchitecture architectures)
        {
            return All.Where(d => architectures.HasFlag(d.TargetArchitecture)).ToList();
        }
    }

    public class AndroidNoCompressOptions
    {
        public string[] FileExtensions = new string[0];
        public string[] RelativeFilePaths = new string[0];
    }

    public class AndroidGradleProjectCreateInfo
    {
        public string PackageName;
        public int VersionCode;
        public string VersionName;
        public string AndroidSDKPath;
        public string AndroidNDKPath;
        public AndroidHostPlatform HostPlatform;
        public bool BuildApkPerCpuArchitecture;
        public AndroidNoCompressOptions NoCompressOptions = new AndroidNoCompressOptions();
        public string BaseProjectTemplatePath;
        public string SettingsTemplatePath;
        public string GradlePropertiesTemplatePath;
        public string LauncherTemplatePath;
        public string UnityLibraryTemplatePath;
        public string GradleLibraryTemplatePath;
        public string ProguardUserPath;
        public string[] BuiltinJavaSourcePaths = new string[0];
        public AndroidAssetPack[] AssetPacks;
        public AndroidIL2CppConfiguration IL2CppConfiguration;
    }

    public class AndroidVisualStudioProjectCreateInfo
    {
        public string GradleProjectRelativePath;
        public string GradleTemplates;
    }

    public class AndroidGradleResourcesInformation
    {
        public int TargetSDKVersion;
        public bool RoundIconsAvailable;
        public bool RoundIconsSupported;
        public bool AdaptiveIconsSupported;
    }

    public class AndroidIL2CppConfiguration
    {
        public string Name;
        public string IL2CppBinaryPathWithoutExtension;
        public string[] IL2CppCommandLineArguments;
        public AndroidIL2CppConfigurationABI[] ABI;
    }

    public class AndroidIL2CppConfigurationABI
    {
        public AndroidArchitecture Architecture;
        public string[] StaticLibraries;
    }

    public class AndroidAssetPack
    {
        public string Name;
        public bool CreateGradleFile;
        public AndroidAssetPackDeliveryType DeliveryType;
    }
}
