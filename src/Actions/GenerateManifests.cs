/*
 * Builds the launcher and library Android manifests of a Gradle project by reading two template
 * manifests, editing them from the manifest configuration, the build flags, the enabled services,
 * the resource information and the feature checklist, and writing them into the project. Setup
 * runs first. It fills an Arguments object and registers a build action whose outputs are the two
 * manifests and two diagnostics text files, and whose inputs are the checklist files and the
 * templates. When that action executes, Run constructs GenerateManifests, and the constructor does
 * all the work: it patches the launcher manifest, then the library manifest, then writes all four
 * files. Most conditional edits are decided through a ManifestDiagnostics call, which returns
 * whether to apply the edit; its accumulated text becomes the matching diagnostics file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Bee.Core;
using Bee.Tools;
using AndroidPlayerBuildProgram.Data;
using NiceIO;
using PlayerBuildProgramLibrary;
using PlayerBuildProgramLibrary.Data;
using Unity.Android.Gradle;
using Unity.Android.Types;
using Debug = System.Diagnostics.Debug;
using static Bee.Core.Backend;

namespace AndroidPlayerBuildProgram.Actions
{
    /// <summary>
    /// Each instance lives for a single generation pass: the private constructor reads, patches and
    /// writes everything, so nothing needs to be called on the object afterwards.
    /// </summary>
    class GenerateManifests
    {
        /// <summary>
        /// Filled in by Setup and handed to Run by the backend. Paths travel as plain strings and
        /// are turned back into NPath where they are used.
        /// </summary>
        public class Arguments
        {
            public AndroidManifestConfiguration Configuration;
            public Services Services;
            public string ProjectPath;
            /// <summary>
            /// String forms of the checklist paths passed to Setup; FeatureValidator combines them
            /// with UsedFeatures.
            /// </summary>
            public string[] FeatureChecklist;
            public bool Development;
            /// <summary>
            /// True only when the application split mode is OBB; SetPermissionAttributes then adds
            /// READ_EXTERNAL_STORAGE.
            /// </summary>
            public bool UsingObb;
            /// <summary>
            /// Supplies RoundIconsAvailable and RoundIconsSupported, which decide the round icon
            /// attribute and its warning in PatchLauncherManifest.
            /// </summary>
            public AndroidGradleResourcesInformation GradleResourcesInformation;
            public string LauncherManifestDiagnosticsPath;
            public string LibraryManifestDiagnosticsPath;
        }
        /// <summary>
        /// Every feature name queried in SetPermissionAttributes and GetNetworkSettings appears in
        /// this set, which is handed to FeatureValidator together with the checklist. Entries are
        /// either a namespace or type name, or "Type::member" for a single method or property
        /// accessor.
        /// </summary>
        internal static HashSet<string> UsedFeatures = new HashSet<string>()
            {
                "UnityEngine.Networking.NetworkDiscovery",
                "UnityEngine.WebCamTexture",
                "UnityEngine.Microphone",
                "UnityEngine.Networking",
                "System.Net.Sockets",
                "UnityEngine.Network",
                "UnityEngine.RPC",
                "UnityEngine.WWW",
                "UnityEngine.Ping",
                "UnityEngine.Networking.UnityWebRequest",
                "UnityEngine.Input::set_multiTouchEnabled",
                "UnityEngine.Handheld::Vibrate",
                "UnityEngine.Application::get_internetReachability",
                "UnityEngine.Input::get_location",
                "UnityEngine.Input::get_acceleration",
                "UnityEngine.Input::GetAccelerationEvent",
                "UnityEngine.Input::get_accelerationEvents",
                "UnityEngine.Input::get_accelerationEventCount",
                "UnityEngine.Input::get_touches",
                "UnityEngine.Input::GetTouch",
                "UnityEngine.Input::get_touchCount",
                "UnityEngine.Input::get_multiTouchEnabled",
                "UnityEngine.Networking.NetworkTransport::SetMulticastLock",
            };
        /// <summary>
        /// Kept for the fields that are not copied into their own properties: Development, UsingObb
        /// and GradleResourcesInformation.
        /// </summary>
        private Arguments RawArguments { get; }

        /// <summary>
        /// Assigned from a string, so the Gradle project root comes from Arguments.ProjectPath; the
        /// output manifest paths are combined onto it.
        /// </summary>
        private NPath GradleProjectPath { get;  }
        private AndroidManifestConfiguration AndroidManifestConfig { get; }
        private Services Services { get; }
        private FeatureValidator Features { get; }
        /// <summary>
        /// Used twice when PreserveFramebufferAlpha is on: on each Unity activity through SetTheme,
        /// and application-wide through OverrideTheme.
        /// </summary>
        private const string kTranslucentTheme = "@style/UnityThemeSelector.Translucent";

        /// <summary>
        /// Entry point called by the build backend with the arguments registered in Setup. The
        /// context is not used, and constructing the object performs the whole generation.
        /// </summary>
        public static void Run(CSharpActionContext context, Arguments arguments)
        {
            new GenerateManifests(arguments);
        }
        private GenerateManifests(Arguments arguments)
        {
            RawArguments = arguments;
            GradleProjectPath = arguments.ProjectPath;
            Features = new FeatureValidator(UsedFeatures, arguments.FeatureChecklist);
            AndroidManifestConfig = arguments.Configuration;
            Services = arguments.Services;


            // Both templates are read in full before any patching, so a missing template path
            // fails here, before any output is written.
            var androidLauncher = new AndroidManifest(new NPath(AndroidManifestConfig.LauncherManifestTemplatePath).ReadAllText());
            var androidLibrary  = new AndroidManifest(new NPath(AndroidManifestConfig.LibraryManifestTemplatePath).ReadAllText());
            var launcherDiag = new ManifestDiagnostics(Features);
            // Each manifest gets its own diagnostics object, and its first entry names the
            // template it was built from.
            launcherDiag.AddCustomEntry($"Using template '{AndroidManifestConfig.LauncherManifestTemplatePath}'\n");
            var libraryDiag = new ManifestDiagnostics(Features);
            libraryDiag.AddCustomEntry($"Using template '{AndroidManifestConfig.LibraryManifestTemplatePath}'\n");

            // Patching must finish before GetContents is called below, because the written files
            // are taken from the edited in-memory manifests.
            PatchLauncherManifest(androidLauncher, launcherDiag);
            PatchLibraryManifest(androidLibrary, libraryDiag);
            
            // Built with the same Combine calls that Setup uses to declare the action outputs, so
            // the files written here match what the backend expects.
            NPath launcherManifestPath = GradleProjectPath.Combine(AndroidManifestConfig.LauncherManifestPath);
            NPath libraryManifestPath = GradleProjectPath.Combine(AndroidManifestConfig.LibraryManifestPath);
            
            launcherManifestPath.WriteAllText(androidLauncher.GetContents());
            libraryManifestPath.WriteAllText(androidLibrary.GetContents());
            // Diagnostics are written only after both manifests, so they contain every decision
            // taken during both patch passes.
            new NPath(arguments.LauncherManifestDiagnosticsPath).WriteAllText(launcherDiag.ToString());
            new NPath(arguments.LibraryManifestDiagnosticsPath).WriteAllText(libraryDiag.ToString());
        }

        private void InjectPackageName(AndroidManifest manifest, string packageName)
        {
            manifest.PackageName = packageName;
        }

        /// <summary>
        /// The launcher manifest gets the configured package name and install location. The banner
        /// is set only when TV compatibility and the banner are both enabled, and the round icon
        /// only when round icons are both available and supported.
        /// </summary>
        private void PatchLauncherManifest(AndroidManifest manifest, ManifestDiagnostics diagnostics)
        {
            InjectPackageName(manifest, AndroidManifestConfig.PackageName);

            string installLocation = PreferredInstallLocationAsString();
            manifest.SetInstallLocation(installLocation);

            // Operator.And means every listed setting must be true. For example, with TV
            // compatibility on but no banner enabled, no banner attribute is added.
            if (diagnostics.Eval(new ManifestDiagnostics.Settings
            {
                { AndroidManifestConfig.TVCompatibility, kMessageTVCompatability },
                { AndroidManifestConfig.BannerEnabled, "Android Banner was enabled" }
            }, kResourceAppBanner + " resource was set", ManifestDiagnostics.Operator.And))
            {
                manifest.SetApplicationBanner(kResourceAppBanner);
            }

            var resourceInfo = RawArguments.GradleResourcesInformation;
            
            if (diagnostics.Eval(new ManifestDiagnostics.Settings
            {
                { resourceInfo.RoundIconsAvailable, "Round Icons were set" },
                { resourceInfo.RoundIconsSupported, "Round Icons are supported" }
            }, kResourceAppIconRound + " resource was set", ManifestDiagnostics.Operator.And))
            {
                manifest.AddRoundIconAttribute(kResourceAppIconRound);
            }

            // This covers the case the round icon Eval rejects because of API support alone: the
            // icons exist, so the user is warned that they are dropped rather than having them
            // silently ignored.
            if (resourceInfo.RoundIconsAvailable && !resourceInfo.RoundIconsSupported)
                PlayerBuildProgramBase.EmitWarning("Round icons are set but will not be included in the APK because they are not supported by the currently set Target API Level.\n" +
                    " Round icons require API Level 25.");
        }

        /// <summary>
        /// The library manifest always uses the fixed package name "com.unity3d.player". Its Unity
        /// activities get orientation, launch mode, config changes and window settings, and the
        /// application gets flags, uses-feature entries, meta-data, theme and permissions according
        /// to the configuration and the feature usage.
        /// </summary>
        private void PatchLibraryManifest(AndroidManifest manifest, ManifestDiagnostics diagnostics)
        {
            InjectPackageName(manifest, "com.unity3d.player");
            UpdateGraphicsAPIEntries(manifest, diagnostics);

            // Activities marked with unityplayer.UnityActivity = "true" meta-data are collected,
            // and the default activity name is always appended, so the loop below visits at least
            // one name.
            var unityActivityNames = manifest.GetActivitiesByMetadata("unityplayer.UnityActivity", "true");
            unityActivityNames.Add("com.unity3d.player.UnityPlayerActivity");

            // An empty string means no max aspect ratio; it gates both the activity attribute and
            // the android.max_aspect meta-data.
            var maxAspectRatio = GetMaxAspectRatio(AndroidManifestConfig.TargetSDKVersion);
            bool aspectRatioWasSpecified = (!string.IsNullOrEmpty(maxAspectRatio));

            // For target SDK 24 and above, "|density" is appended to the base list; at 23 or below
            // the base list is used unchanged.
            string configChanges = AndroidManifestConfig.TargetSDKVersion > 23 ? AndroidManifest.AndroidConfigChanges + "|density" : AndroidManifest.AndroidConfigChanges;

            var orientationAttrValue = GetOrientationAttr();
            // Each setter's result is OR-ed in with |=, which still evaluates every call. One
            // activity accepting any attribute is enough to avoid the warning below.
            bool activityFound = false;
            foreach (var activityName in unityActivityNames)
            {
                activityFound |= manifest.SetOrientation(activityName, orientationAttrValue);
                activityFound |= manifest.SetLaunchMode(activityName, "singleTask");
                // The activity-level attribute is set only from target SDK 26; the meta-data added
                // further down does not depend on the SDK level.
                if (aspectRatioWasSpecified && AndroidManifestConfig.TargetSDKVersion >= 26)
                    activityFound |= manifest.SetMaxAspectRatio(activityName, maxAspectRatio);
                activityFound |= manifest.SetConfigChanges(activityName, configChanges);
                // A fixed window size is written only for windowed full-screen mode at target SDK
                // 24 or above, using the default and minimum width and height from the
                // configuration.
                if (AndroidManifestConfig.TargetSDKVersion >= 24 && AndroidManifestConfig.FullScreenMode == FullScreenMode.Windowed)
                    activityFound |= manifest.SetFixedWindowSize(activityName, AndroidManifestConfig.DefaultWindowWidth, AndroidManifestConfig.DefaultWindowHeight, AndroidManifestConfig.MinimumWindowWidth, AndroidManifestConfig.MinimumWindowHeight);
                if (AndroidManifestConfig.TargetSDKVersion >= 24)
                    activityFound |= manifest.SetResizableActivity(activityName, AndroidManifestConfig.ResizableWindow);
                if (AndroidManifestConfig.PreserveFramebufferAlpha)
                    activityFound |= manifest.SetTheme(activityName, kTranslucentTheme);

                // Every Unity activity gets this attribute set to false, whatever the
                // configuration.
                activityFound |= manifest.SetAndroidNativeUIHWAcceleration(activityName, false);
                // Exported is set to true only when the target SDK is 31 or higher.
                if(AndroidManifestConfig.TargetSDKVersion >= 31)
                    activityFound |= manifest.SetExported(activityName, true);
            }

            // Reached only when no setter succeeded for any collected name. The message names the
            // orientation value so it can be set by hand.
            if (!activityFound)
                PlayerBuildProgramBase.EmitWarning("Unable to find unity activity in manifest. You need to make sure orientation attribute is set to " + orientationAttrValue + " manually.");

            // The extractNativeLibs flag is set to true for target SDK 23 and above and left
            // untouched below that.
            if (AndroidManifestConfig.TargetSDKVersion >= 23)
                manifest.SetApplicationFlag("extractNativeLibs", true);

            // TVCompatibility must be checked BEFORE AddLeanbackLauncherActivity is called
            if (diagnostics.EvalSettingsValue(AndroidManifestConfig.TVCompatibility, kMessageTVCompatability, "isGame application flag was added"))
            {
                manifest.SetApplicationFlag("isGame", AndroidManifestConfig.IsGame);
            }
            
            // Short-circuit order matters: a leanback activity is added only when TV compatibility
            // is on and none exists, and the warning fires only when that addition fails.
            if (AndroidManifestConfig.TVCompatibility && !manifest.HasLeanbackLauncherActivity() && !manifest.AddLeanbackLauncherActivity())
            {
                PlayerBuildProgramBase.EmitWarning("No activity with LEANBACK_LAUNCHER or LAUNCHER categories found.\n" +
                    "The build may not be compatible with Android TV. Specify an activity with LEANBACK_LAUNCHER or LAUNCHER category in the manifest, or disable Android TV compatibility in Player Settings.");
            }
            
            // Generic texture support adds no elements, so CreateSupportsTextureElem is reached
            // only for the other values.
            if (diagnostics.EvalSettingsValue(AndroidManifestConfig.TextureSupport != AndroidTextureSupport.Generic, "TextureSupport was not set to generic", "supports-gl-texture elements added"))
                CreateSupportsTextureElem(manifest, AndroidManifestConfig.TextureSupport);
            
            // The two gamepad checks are exclusive: SupportsAll adds the feature as not required,
            // RequiresAtLeastOne adds it as required, and any other level adds nothing. Both
            // checks still run so that each outcome reaches the diagnostics.
            if (diagnostics.EvalSettingsValue(AndroidManifestConfig.GamepadSupportLevel == AndroidGamepadSupportLevel.SupportsAll, $@"GamepadSupportLevel was set to {AndroidManifestConfig.GamepadSupportLevel}", $@"{kHardwareGamepad} was added"))
                manifest.AddUsesFeature(kHardwareGamepad, false);
            if (diagnostics.EvalSettingsValue(AndroidManifestConfig.GamepadSupportLevel == AndroidGamepadSupportLevel.RequiresAtLeastOne, $@"GamepadSupportLevel was set to {AndroidManifestConfig.GamepadSupportLevel}", $@"{kHardwareGamepad} was added"))
                manifest.AddUsesFeature(kHardwareGamepad, true);
            
            // ChromeOS
            if (diagnostics.EvalSettingsValue(!AndroidManifestConfig.ChromeOSInputEmulation, "Chrome OS Input Emulation was enabled", $@"Setting ${kHardwareTypePC} to false"))
            {
                // The PC hardware type is declared as not required only when Chrome OS input
                // emulation is off.
                manifest.AddUsesFeature(kHardwareTypePC, false);
            }

            // Android TV
            if (diagnostics.EvalSettingsValue(AndroidManifestConfig.TargetDevices == AndroidTargetDevices.AndroidTV, $@"Target Devices was set to {AndroidManifestConfig.TargetDevices}", $@"{kSoftwareHomeScreen} was added"))
            {
                // Added as required only when Android TV is the target device type.
                manifest.AddUsesFeature(kSoftwareHomeScreen, true);
            }
            
            // Chrome OS
            if (diagnostics.EvalSettingsValue(AndroidManifestConfig.TargetDevices == AndroidTargetDevices.ChromeOS, $@"Target Devices was set to {AndroidManifestConfig.TargetDevices}", $@"{kOrgChromiumArc} was added"))
            {
                // Added as required only when Chrome OS is the target device type.
                manifest.AddUsesFeature(kOrgChromiumArc, true);
            }
            
            // Alpha framebuffer capture
            if (diagnostics.EvalSettingsValue(AndroidManifestConfig.PreserveFramebufferAlpha, "PreserveFramebufferAlpha was enabled", $@"Setting theme to $@style/UnityThemeSelector.Translucent"))
            {
                // This applies the theme at application level, in addition to the per-activity
                // SetTheme done in the loop above.
                manifest.OverrideTheme(kTranslucentTheme);
            }
            
            // ARCore
            {
                // With ARCore on, the camera permission is added. true.ToString() yields "True",
                // while the skip-dialog meta-data gets the literal "true".
                if (diagnostics.EvalSettingsValue(AndroidManifestConfig.ARCoreEnabled, $@"AR Core was enabled", $@"{kPermissionCamera}, {kARCoreEnable} = true, {kSkipPermissionsDialog} = true were set"))
                {
                    manifest.AddUsesPermission(kPermissionCamera);
                    manifest.AddApplicationMetaDataAttribute(kARCoreEnable, true.ToString());
                    manifest.AddApplicationMetaDataAttribute(kSkipPermissionsDialog, "true");
                }
            }

            // splash-mode stores the numeric value of the scale enum. splash-enable is "False"
            // whenever VR is enabled, since bool.ToString gives "True" or "False".
            manifest.AddApplicationMetaDataAttribute("unity.splash-mode",          ((int) AndroidManifestConfig.SplashScreenScale).ToString());
            manifest.AddApplicationMetaDataAttribute("unity.splash-enable",        (!AndroidManifestConfig.VREnabled).ToString());
            
            // These literals match the capitalisation bool.ToString produces for the splash flags
            // above.
            manifest.AddApplicationMetaDataAttribute("unity.launch-fullscreen",    AndroidManifestConfig.StartInFullscreen ? "True" : "False");
            manifest.AddApplicationMetaDataAttribute("unity.allow-resizable-window", AndroidManifestConfig.ResizableWindow ? "True" : "False");


            // Written whenever GetMaxAspectRatio returned a value, at any target SDK.
            if (diagnostics.EvalSettingsValue(aspectRatioWasSpecified, $@"Max Aspect Ratio was set", $@"{kMaxAspect} was added"))
                manifest.AddApplicationMetaDataAttribute(kMaxAspect, maxAspectRatio);
            string iconName = manifest.GetIconAttributeValue();
            // Only the exact "@drawable/app_icon" value is redirected to the mipmap resource; any
            // other icon is left as the template has it.
            if (iconName == "@drawable/app_icon")
            {
                manifest.AddIconAttribute("@mipmap/app_icon");
            }

            // add notchSupport attribute to manifest
            manifest.SetNotchSupport(AndroidManifestConfig.RenderOutsideSafeArea);
            
            // Runs last, so permission and feature entries are added after all activity and
            // application edits.
            SetPermissionAttributes(manifest, diagnostics);
        }
        
        /// <summary>
        /// Writes the GLES version requirement, adds the AEP feature as required only when the
        /// version is exactly 3.1 and AEP is requested, and adds the Vulkan feature. For example,
        /// [Vulkan] marks Vulkan as required, while [Vulkan, OpenGLES3] leaves it optional.
        /// </summary>
        private void UpdateGraphicsAPIEntries(AndroidManifest manifest, ManifestDiagnostics diagnostics)
        {
            var graphicsApis = AndroidManifestConfig.GraphicsDevices;
            var requiredGLESVersion = GetRequiredGLESVersion(graphicsApis);
            
            // Append new OpenGL requirement (Will override previous values if exists)
            manifest.AddGLESVersion(requiredGLESVersion);

            // Vulkan and OpenGL ES 3.1+
            // AEP Extension pack is listed if OpenGL device is listed in additionally using ES 3.1 version
            if (diagnostics.EvalSettingsValue(requiredGLESVersion == "0x00030001" && AndroidManifestConfig.OpenGLRequireES31AEP, $@"GLES version is set to {requiredGLESVersion} and PlayerSettings.openGLRequireES31AEP was true",
                $@"{kHardwareOpenGLESAep} was added"))
                manifest.AddUsesFeature(kHardwareOpenGLESAep, true);
            
            // Vulkan
            // Emit "Required" feature on Vulkan is the only listed graphics API
            if (diagnostics.EvalSettingsValue(graphicsApis.Contains(AndroidGraphicsDeviceType.Vulkan), "One of the graphics devices was Vulkan",
                $@"{kHardwareVulkanVersion} was added"))
            {
                // Required only when Vulkan is the sole graphics API; with any other API listed
                // alongside it, the feature is optional.
                manifest.AddUsesFeature(kHardwareVulkanVersion, graphicsApis.Length == 1);
            }
        }

        /// <summary>
        /// Values use the manifest's glEsVersion encoding, with the major version in the upper 16
        /// bits and the minor in the lower. OpenGLES2 is checked after OpenGLES3 and wins. For
        /// example, [OpenGLES3, OpenGLES2] gives 0x00020000 and ignores the ES 3.1 and 3.2 flags,
        /// [OpenGLES3] with OpenGLRequireES32 gives 0x00030002, and [Vulkan] alone stays at
        /// 0x00020000.
        /// </summary>
        private string GetRequiredGLESVersion(AndroidGraphicsDeviceType[] devices)
        {
            // It always makes sense to specify GLES 2.0 requirement as the higher OpenGL ES is mostly backwards compatible
            // Also adding support for GLES 2.0 allows the application to be listed in more devices
            string result = "0x00020000";
            
            // OpenGL ES 3.0 (Default)
            if (devices.Contains(AndroidGraphicsDeviceType.OpenGLES3))
                result = "0x00030000";
            
            // OpenGL ES 2.0 (Legacy)
            if (devices.Contains(AndroidGraphicsDeviceType.OpenGLES2))
                result = "0x00020000";
            
            // If requested OpenGL 3.0, Check if ES 3.2 or ES 3.1 is also requested for higher
            // These special requirements only make sense when we are in fact listing OpenGL API
            if (result == "0x00030000")
            {
                // OpenGL ES 3.2 (Default <=> ES3.1 + AEP Extension pack)
                if (AndroidManifestConfig.OpenGLRequireES32)
                    result = "0x00030002";
                // OpenGL ES 3.1
                else if(AndroidManifestConfig.OpenGLRequireES31 || AndroidManifestConfig.OpenGLRequireES31AEP)
                    result = "0x00030001";
            }

            // Only four results are possible: 2.0, 3.0, 3.1 or 3.2.
            return result;
        }

        /// <summary>
        /// Adds one supports-gl-texture element per compression extension of the chosen format; ETC
        /// and Generic share the single ETC1 element.
        /// </summary>
        private void CreateSupportsTextureElem(AndroidManifest manifest, AndroidTextureSupport textureSupport)
        {
            // Add texture compression formats we support individually
            switch (textureSupport)
            {
                case AndroidTextureSupport.ETC: // Same behaviour as AndroidTextureSupport.Generic
                case AndroidTextureSupport.Generic: // Create supported texture elements from interface
                    manifest.AddSupportsGLTexture("GL_OES_compressed_ETC1_RGB8_texture");
                    break;
                case AndroidTextureSupport.DXT:
                    manifest.AddSupportsGLTexture("GL_EXT_texture_compression_dxt1");
                    manifest.AddSupportsGLTexture("GL_EXT_texture_compression_dxt5");
                    manifest.AddSupportsGLTexture("GL_EXT_texture_compression_s3tc");
                    break;
                case AndroidTextureSupport.PVRTC:
                    manifest.AddSupportsGLTexture("GL_IMG_texture_compression_pvrtc");
                    break;
                case AndroidTextureSupport.ASTC:
                    manifest.AddSupportsGLTexture("GL_KHR_texture_compression_astc_ldr");
                    break;
                // Disabled adds no elements. An unknown enum value only produces a warning and the
                // manifest is left as it is.
                case AndroidTextureSupport.Disabled:
                    break;
                default:
                    PlayerBuildProgramBase.EmitWarning("SubTarget not recognized : " + textureSupport.ToString());
                    break;
            }
        }

        /// <summary>
        /// Maps the install location setting to the manifest's installLocation string; any
        /// unrecognised value falls back to "preferExternal", the same as PreferExternal.
        /// </summary>
        private string PreferredInstallLocationAsString()
        {
            switch (AndroidManifestConfig.PreferredInstallLocation)
            {
                case AndroidPreferredInstallLocation.Automatic: return "auto";
                case AndroidPreferredInstallLocation.PreferExternal: return "preferExternal";
                case AndroidPreferredInstallLocation.ForceInternal: return "internalOnly";
                default:
                    return "preferExternal";
            }
        }
        
        /// <summary>
        /// Specified mode uses the configured value formatted with the invariant culture, so 2.4
        /// becomes "2.4" rather than "2,4". Below SDK 26 only FullWideScreen yields "2.1"; from SDK
        /// 26 only LongAndNarrowAspectRatios yields "1.86". Anything else returns "", for example
        /// FullWideScreen at SDK 28.
        /// </summary>
        private string GetMaxAspectRatio(int targetSdkVersion)
        {
            if(AndroidManifestConfig.SupportedAspectRatioMode == SupportedAspectRatioMode.Specified)
                return AndroidManifestConfig.MaxAspectRatio.ToString(CultureInfo.InvariantCulture);

            if (targetSdkVersion < 26)
            {
                if (AndroidManifestConfig.SupportedAspectRatioMode == SupportedAspectRatioMode.FullWideScreen)
                    return "2.1";
            }
            else
            {
                if (AndroidManifestConfig.SupportedAspectRatioMode == SupportedAspectRatioMode.LongAndNarrowAspectRatios)
                    return "1.86";
            }

            return "";
        }

        /// <summary>
        /// A fixed default orientation always wins, and the autorotation flags matter only
        /// otherwise. For example, default Portrait with landscape allowed gives "portrait", while
        /// a non-fixed default with PortraitUpsideDown and LandscapeRight allowed gives
        /// "fullSensor". With no rotation allowed the result is "unspecified".
        /// </summary>
        private string GetOrientationAttr()
        {
            var initialOrientation = AndroidManifestConfig.DefaultInterfaceOrientation;
            string orientation = null;
            bool autorotatePortrait = AndroidManifestConfig.AllowedAutorotateToPortrait || AndroidManifestConfig.AllowedAutorotateToPortraitUpsideDown;
            bool autorotateLandscape = AndroidManifestConfig.AllowedAutorotateToLandscapeLeft || AndroidManifestConfig.AllowedAutorotateToLandscapeRight;

            if (initialOrientation == AndroidOrientation.Portrait)
                orientation = "portrait";
            else if (initialOrientation == AndroidOrientation.ReversePortrait)
                orientation = "reversePortrait";
            else if (initialOrientation == AndroidOrientation.ReverseLandscape)
                orientation = "reverseLandscape";
            else if (initialOrientation == AndroidOrientation.Landscape)
                orientation = "landscape";
            else if (autorotatePortrait && autorotateLandscape)
                orientation = "fullSensor";
            else if (autorotatePortrait)
                orientation = "sensorPortrait";
            else if (autorotateLandscape)
                orientation = "sensorLandscape";
            else
                orientation = "unspecified";

            return orientation;
        }

        /// <summary>
        /// Adds permissions and uses-feature entries, mostly when the checklist shows a matching
        /// API in use. All hardware features added here are declared as not required.
        /// </summary>
        private void SetPermissionAttributes(AndroidManifest manifest, ManifestDiagnostics diagnostics)
        {
            var networkFeatures = GetNetworkSettings();
            // Bool and message pairs can be mixed with feature names in one Settings. With
            // Operator.Or, INTERNET is added if any network API is used, the player is a
            // development build, it is forced, or any of the three services is enabled.
            networkFeatures.Add(RawArguments.Development, "Development player");
            networkFeatures.Add(AndroidManifestConfig.ForceInternetPermission, "Force Internet Permission");
            if (diagnostics.Eval(networkFeatures, kPermissionInternet + " was added", ManifestDiagnostics.Operator.Or))
                manifest.AddUsesPermission(kPermissionInternet);
            // Either the multicast lock call or network discovery is enough to add the multicast
            // permission.
            if (diagnostics.Eval(new ManifestDiagnostics.Settings 
                    {"UnityEngine.Networking.NetworkTransport::SetMulticastLock", "UnityEngine.Networking.NetworkDiscovery"}
                , kPermissionChangeWifiMulticastState + " was added", ManifestDiagnostics.Operator.Or))
            {
                manifest.AddUsesPermission(kPermissionChangeWifiMulticastState);
            }
            

            if (diagnostics.EvalFeatureUsage("UnityEngine.Handheld::Vibrate", kPermissionVibrate + " was added"))
                manifest.AddUsesPermission(kPermissionVibrate);
            if (diagnostics.EvalFeatureUsage("UnityEngine.Application::get_internetReachability", kPermissionAccessNetworkState + " was added"))
                manifest.AddUsesPermission(kPermissionAccessNetworkState);
            
            if (diagnostics.EvalFeatureUsage("UnityEngine.Input::get_location", "Location related settings were added"))
            {
                // Low-accuracy location adds only the coarse permission. Otherwise the fine
                // permission is added, plus the coarse one for target SDK 31 and above.
                if (AndroidManifestConfig.UseLowAccuracyLocation)
                {
                    manifest.AddUsesPermission(kPermissionAccessCoarseLocation);
                }
                else
                {
                    manifest.AddUsesPermission(kPermissionAccessFineLocation);
                    if(AndroidManifestConfig.TargetSDKVersion >= 31)
                        manifest.AddUsesPermission(kPermissionAccessCoarseLocation);
                }
                    
                // Both location features are added as not required whichever accuracy was chosen.
                manifest.AddUsesFeature(kHardwareLocationGps, false);
                manifest.AddUsesFeature(kHardwareLocation, false);
            }
            if (diagnostics.EvalFeatureUsage("UnityEngine.WebCamTexture", kPermissionCamera + ", " + kHardwareCamera + " (Auto Focus, Front) were added"))
            {
                manifest.AddUsesPermission(kPermissionCamera);
                manifest.AddUsesFeature(kHardwareCamera, false);
                manifest.AddUsesFeature(kHardwareCameraAutoFocus, false);
                manifest.AddUsesFeature(kHardwareCameraFront, false);
            }
            if (diagnostics.EvalFeatureUsage("UnityEngine.Microphone", kPermissionRecordAudio + ", " + kPermissionModifyAudioSettings + ", " +
                kPermissionBluetooth + ", " + kHardwareMicrophone + " were added"))
            {
                manifest.AddUsesPermission(kPermissionRecordAudio);
                manifest.AddUsesPermission(kPermissionModifyAudioSettings);
                manifest.AddUsesPermission(kPermissionBluetooth);
                manifest.AddUsesFeature(kHardwareMicrophone, false);
            }

            // Tied to Arguments.UsingObb, which Setup derives from the OBB split mode.
            if (diagnostics.EvalSettingsValue(RawArguments.UsingObb, "OBB was enabled", $@"{kPermissionReadExternalStorage} was enabled"))
            {
                manifest.AddUsesPermission(kPermissionReadExternalStorage);
            }

            if (diagnostics.EvalSettingsValue(AndroidManifestConfig.ForceSDCardPermission, "Force SDCard Permission", $@"{kPermissionWriteExternalStorage} was added"))
            {
                manifest.AddUsesPermission(kPermissionWriteExternalStorage);
            }

            // Any one of the four acceleration members adds the accelerometer feature.
            if (diagnostics.Eval(new ManifestDiagnostics.Settings
            {
                "UnityEngine.Input::get_acceleration", "UnityEngine.Input::GetAccelerationEvent", "UnityEngine.Input::get_accelerationEvents", "UnityEngine.Input::get_accelerationEventCount"
            }, kHardwareAccelerometer + " was added", ManifestDiagnostics.Operator.Or))
                manifest.AddUsesFeature(kHardwareAccelerometer, false);

            // Added unconditionally as not required, before the multitouch check and regardless of
            // whether touch APIs are used.
            manifest.AddUsesFeature(kHardwareTouchscreen, false);
            // Any of the five touch members adds both multitouch features, each as not required.
            if (diagnostics.Eval(new ManifestDiagnostics.Settings
            {
                "UnityEngine.Input::get_touches", "UnityEngine.Input::GetTouch", "UnityEngine.Input::get_touchCount", "UnityEngine.Input::get_multiTouchEnabled", "UnityEngine.Input::set_multiTouchEnabled"
            }, kHardwareMultitouch + ", " + kHardwareMultitouchDistinct + " were enabled", ManifestDiagnostics.Operator.Or))
            {
                manifest.AddUsesFeature(kHardwareMultitouch, false);
                manifest.AddUsesFeature(kHardwareMultitouchDistinct, false);
            }
        }
        
        /// <summary>
        /// Returns a new Settings on each call, because SetPermissionAttributes adds its own
        /// entries to it. It mixes network feature names with the three service flags, each
        /// labelled by name.
        /// </summary>
        private ManifestDiagnostics.Settings GetNetworkSettings()
        {
            return new ManifestDiagnostics.Settings
            {
                "UnityEngine.Networking", "System.Net.Sockets", "UnityEngine.Network", "UnityEngine.RPC", "UnityEngine.WWW", "UnityEngine.Ping", "UnityEngine.Networking.UnityWebRequest",
                {Services.EnableAnalytics, "Analytics"},
                {Services.EnablePerformanceReporting, "Performance Reporting"},
                {Services.EnableCrashReporting, "Crash Reporting"},
            };
        }
        /// <summary>
        /// Names of meta-data keys, resources, hardware and software features and permissions used
        /// in the edits above.
        /// </summary>
        private readonly string kMaxAspect = "android.max_aspect";
        private readonly string kARCoreEnable = "unity.arcore-enable";
        private readonly string kSkipPermissionsDialog = "unityplayer.SkipPermissionsDialog";
        private readonly string kResourceAppBanner = "@drawable/app_banner";
        private readonly string kResourceAppIconRound = "@mipmap/app_icon_round";
        private readonly string kHardwareGamepad = "android.hardware.gamepad";
        private readonly string kHardwareCamera = "android.hardware.camera";
        private readonly string kHardwareCameraAutoFocus = "android.hardware.camera.autofocus";
        private readonly string kHardwareCameraFront = "android.hardware.camera.front";
        private readonly string kHardwareLocation = "android.hardware.location";
        private readonly string kHardwareLocationGps = "android.hardware.location.gps";
        private readonly string kHardwareOpenGLESAep = "android.hardware.opengles.aep";
        private readonly string kHardwareVulkanVersion = "android.hardware.vulkan.version";
        private readonly string kHardwareAccelerometer = "android.hardware.sensor.accelerometer";
        private readonly string kHardwareTouchscreen = "android.hardware.touchscreen";
        private readonly string kHardwareMultitouch = "android.hardware.touchscreen.multitouch";
        private readonly string kHardwareMultitouchDistinct = "android.hardware.touchscreen.multitouch.distinct";
        private readonly string kHardwareMicrophone = "android.hardware.microphone";
        private readonly string kHardwareTypePC = "android.hardware.type.pc";
        private readonly string kSoftwareHomeScreen = "android.software.home_screen";
        private readonly string kOrgChromiumArc = "org.chromium.arc";
        private readonly string kPermissionInternet = "android.permission.INTERNET";
        private readonly string kPermissionChangeWifiMulticastState = "android.permission.CHANGE_WIFI_MULTICAST_STATE";
        private readonly string kPermissionVibrate = "android.permission.VIBRATE";
        private readonly string kPermissionAccessNetworkState = "android.permission.ACCESS_NETWORK_STATE";
        private readonly string kPermissionAccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
        private readonly string kPermissionAccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
        private readonly string kPermissionCamera = "android.permission.CAMERA";
        private readonly string kPermissionRecordAudio = "android.permission.RECORD_AUDIO";
        private readonly string kPermissionModifyAudioSettings = "android.permission.MODIFY_AUDIO_SETTINGS";
        private readonly string kPermissionBluetooth = "android.permission.BLUETOOTH";
        private readonly string kPermissionReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
        private readonly string kPermissionWriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        /// <summary>
        /// Reused as the reason text in both TV compatibility checks, so the banner and isGame
        /// diagnostics read the same.
        /// </summary>
        public readonly string kMessageTVCompatability = "Android TV Compatability was enabled";


        /// <summary>
        /// Builds the Arguments from the player, Android and manifest configurations, then
        /// registers a single "Generate Manifests" action. Its outputs are the two diagnostics
        /// files plus the two manifests; its inputs are the checklist files and both templates.
        /// Only the manifest paths are returned.
        /// </summary>
        public static NPath[] Setup(NPath artifactsPath, NPath projectPath, PlayerBuildConfig playerConfiguration, AndroidPlayerBuildConfiguration androidConfiguration, AndroidManifestConfiguration manifestConfiguration, List<NPath> featureCheckList)
        {
            var arguments = new Arguments()
            {
                Configuration = manifestConfiguration,
                Development = playerConfiguration.Development,
                UsingObb = androidConfiguration.ApplicationSplitMode == AndroidApplicationSplitMode.OBB,
                GradleResourcesInformation =  androidConfiguration.GradleResourcesInformation,
                LauncherManifestDiagnosticsPath = artifactsPath.Combine("LauncherManifestDiag.txt").ToString(),
                LibraryManifestDiagnosticsPath = artifactsPath.Combine("LibraryManifestDiag.txt").ToString(),
                ProjectPath = projectPath.ToString(),
                Services = playerConfiguration.Services,
                FeatureChecklist = featureCheckList.Select(f => f.ToString()).ToArray(),
            };

            // Computed with the same Combine calls the constructor uses for writing, so the
            // declared outputs match the files actually produced.
            var result = new[]
            {
                projectPath.Combine(arguments.Configuration.LauncherManifestPath),
                projectPath.Combine(arguments.Configuration.LibraryManifestPath)
            };

            var outputs =
                new List<NPath>
                {
                    new NPath(arguments.LauncherManifestDiagnosticsPath),
                    new NPath(arguments.LibraryManifestDiagnosticsPath),
                }.Concat(result);

            // Only files are listed as inputs: every checklist path plus the two templates read by
            // the constructor.
            var dependencies = new List<NPath>();
            dependencies.AddRange(featureCheckList);
            dependencies.Add(manifestConfiguration.LauncherManifestTemplatePath);
            dependencies.Add(manifestConfiguration.LibraryManifestTemplatePath);


            // The same Arguments instance is passed to Run as its arguments, and the output list
            // is the diagnostics files followed by the manifests.
            Backend.Current.AddCSharpAction("Generate Manifests", outputs.ToArray(), inputs: dependencies.ToArray(), method: Run, arguments: arguments);

            return result;
        }
    }
}
