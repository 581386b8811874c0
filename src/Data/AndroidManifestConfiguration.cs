/*
 * Plain data holder for the settings of the launcher and library Android manifests: a template
 * path and an output path for each, the package name and target SDK level, window and screen
 * options, texture, gamepad, device and graphics requirements, install location, aspect ratio and
 * orientation choices, and permission switches. It has no logic and no defaults of its own, so any
 * field left unset stays null, zero or false.
 */
using Unity.Android.Types;

namespace AndroidPlayerBuildProgram.Data
{
    public class AndroidManifestConfiguration
    {
        public string LauncherManifestTemplatePath;
        public string LibraryManifestTemplatePath;
        public string LauncherManifestPath;
        public string LibraryManifestPath;
        public string PackageName;
        public int TargetSDKVersion;
        public bool TVCompatibility;
        public bool BannerEnabled;
        public bool IsGame;
        /// <summary>
        /// The field shares its type's name, FullScreenMode, whose values here are FullScreenWindow
        /// and Windowed.
        /// </summary>
        public FullScreenMode FullScreenMode;
        public int DefaultWindowWidth;
        public int DefaultWindowHeight;
        public int MinimumWindowWidth;
        public int MinimumWindowHeight;
        public bool ResizableWindow;
        public bool PreserveFramebufferAlpha;
        public bool StartInFullscreen;
        public bool RenderOutsideSafeArea;
        public AndroidTextureSupport TextureSupport;
        public AndroidGamepadSupportLevel GamepadSupportLevel;
        public bool ChromeOSInputEmulation;
        public AndroidTargetDevices TargetDevices;
        public bool ARCoreEnabled;
        public bool VREnabled;
        public AndroidSplashScreenScale SplashScreenScale;
        /// <summary>
        /// An array field, so it can be null or empty, and nothing here stops repeats or fixes an
        /// order.
        /// </summary>
        public AndroidGraphicsDeviceType[] GraphicsDevices;
        public bool OpenGLRequireES31;
        public bool OpenGLRequireES31AEP;
        public bool OpenGLRequireES32;
        public AndroidPreferredInstallLocation PreferredInstallLocation;
        public SupportedAspectRatioMode SupportedAspectRatioMode;
        /// <summary>
        /// A float kept apart from SupportedAspectRatioMode, one of whose values is Specified.
        /// </summary>
        public float MaxAspectRatio;
        public AndroidOrientation DefaultInterfaceOrientation;
        public bool AllowedAutorotateToPortrait;
        public bool AllowedAutorotateToPortraitUpsideDown;
        public bool AllowedAutorotateToLandscapeLeft;
        public bool AllowedAutorotateToLandscapeRight;
        public bool ForceInternetPermission;
        public bool UseLowAccuracyLocation;
        public bool ForceSDCardPermission;
    }
}
