/*
 * Builds sample projects with chosen manifest settings, parses the generated manifests and checks
 * the attributes, permissions, features and meta-data the build wrote. The static Manifest helpers
 * do the reading. Each walks a fixed element path and reads attributes in the Android resource
 * namespace, giving null where the attribute is absent. Every test sets up a SampleProject through
 * a lambda, requires the build to succeed through Succeeded, and then queries the parsed XML.
 */
using System.Linq;
using System.Xml.Linq;
using Unity.Android.Types;
using Xunit;
using static Tests.SampleBuild;

namespace Tests
{
    static class Manifest
    {
        /// <summary>
        /// Attributes such as name, required or value live in this namespace, so an unqualified
        /// XName would find nothing; each helper appends its local name to it.
        /// </summary>
        static readonly XNamespace Android = "http://schemas.android.com/apk/res/android";

        /// <summary>
        /// Reads an attribute of the first activity under application; the string cast turns a
        /// missing attribute into null, which tests assert for attributes the build must not write,
        /// while a missing application or activity element throws instead.
        /// </summary>
        public static string ActivityAttribute(XElement manifest, string name) =>
            (string)manifest.Element("application").Element("activity").Attribute(Android + name);
        /// <summary>
        /// Collects the name of each uses-permission element in document order; duplicates are kept
        /// and an element without a name gives a null entry.
        /// </summary>
        public static string[] Permissions(XElement manifest) =>
            manifest.Elements("uses-permission").Select(p => (string)p.Attribute(Android + "name")).ToArray();
        /// <summary>
        /// The feature's "required" value, or null where the feature is not declared.
        /// </summary>
        public static string Feature(XElement manifest, string name) =>
            manifest.Elements("uses-feature").Where(f => (string)f.Attribute(Android + "name") == name).Select(f => (string)f.Attribute(Android + "required")).FirstOrDefault();
        /// <summary>
        /// Single throws unless exactly one uses-feature carries glEsVersion, so a manifest
        /// declaring the version twice or not at all fails here rather than at the comparison.
        /// </summary>
        public static string GlesVersion(XElement manifest) =>
            manifest.Elements("uses-feature").Select(f => (string)f.Attribute(Android + "glEsVersion")).Single(v => v != null);
        /// <summary>
        /// Value of the first meta-data under application whose name matches, or null when none
        /// matches.
        /// </summary>
        public static string MetaData(XElement manifest, string name) =>
            manifest.Element("application").Elements("meta-data").Where(m => (string)m.Attribute(Android + "name") == name).Select(m => (string)m.Attribute(Android + "value")).FirstOrDefault();
    }

    /// <summary>
    /// The rules by which the library manifest follows the manifest settings.
    /// </summary>
    public class ManifestRuleTests
    {
        /// <summary>
        /// Runs the build with the given configuration, throws with the exit code and output if it
        /// failed, and parses the library manifest.
        /// </summary>
        static XElement LibraryManifestFor(System.Action<Editor.SampleProject> configure) =>
            SampleBuild.Run(configure).Succeeded().Xml(LibraryManifest);

        /// <summary>
        /// Each row pairs an orientation and an autorotation flag with the expected
        /// screenOrientation: a fixed Portrait ignores the flag, while AutoRotation gives
        /// fullSensor when the flag is true and unspecified when it is false.
        /// </summary>
        [Theory]
        [InlineData(AndroidOrientation.Portrait, true, "portrait")]
        [InlineData(AndroidOrientation.AutoRotation, true, "fullSensor")]
        [InlineData(AndroidOrientation.AutoRotation, false, "unspecified")]
        public void Orientation_FixedValueWinsOverAutorotation(AndroidOrientation orientation, bool autorotate, string expected)
        {
            var manifest = LibraryManifestFor(sample =>
            {
                var config = sample.ManifestConfig;
                config.DefaultInterfaceOrientation = orientation;
                // The chained assignment gives portrait and both landscape directions the same
                // value, so the rows never test a mix of allowed directions.
                config.AllowedAutorotateToPortrait = config.AllowedAutorotateToLandscapeLeft = config.AllowedAutorotateToLandscapeRight = autorotate;
            });
            Assert.Equal(expected, Manifest.ActivityAttribute(manifest, "screenOrientation"));
        }

        /// <summary>
        /// With target SDK 25 and full wide screen, the ratio appears only as the
        /// android.max_aspect meta-data value 2.1; the activity has neither maxAspectRatio nor
        /// exported.
        /// </summary>
        [Fact]
        public void AspectRatio_BelowSdk26OnlyTheMetaDataCarriesIt()
        {
            var manifest = LibraryManifestFor(sample =>
            {
                sample.ManifestConfig.TargetSDKVersion = 25;
                sample.ManifestConfig.SupportedAspectRatioMode = SupportedAspectRatioMode.FullWideScreen;
            });
            Assert.Equal("2.1", Manifest.MetaData(manifest, "android.max_aspect"));
            Assert.Null(Manifest.ActivityAttribute(manifest, "maxAspectRatio"));
            Assert.Null(Manifest.ActivityAttribute(manifest, "exported"));
        }

        /// <summary>
        /// A ratio of 2.4f must come out as the string 2.4 in both the activity attribute and the
        /// meta-data, so a culture that formats with a comma separator would fail this test.
        /// </summary>
        [Fact]
        public void AspectRatio_SpecifiedRatioIsWrittenInvariantly()
        {
            var manifest = LibraryManifestFor(sample =>
            {
                sample.ManifestConfig.SupportedAspectRatioMode = SupportedAspectRatioMode.Specified;
                sample.ManifestConfig.MaxAspectRatio = 2.4f;
            });
            Assert.Equal("2.4", Manifest.ActivityAttribute(manifest, "maxAspectRatio"));
            Assert.Equal("2.4", Manifest.MetaData(manifest, "android.max_aspect"));
        }

        /// <summary>
        /// Rows give the device list, the ES 3.1 AEP and ES 3.2 flags, the expected glEsVersion
        /// string, and the required value of the AEP and Vulkan features, where null means the
        /// feature is absent. For example, OpenGLES3 alone with AEP expects 0x00030001 and a
        /// required AEP feature, and adding ES 3.2 drops that feature. Vulkan alone keeps
        /// 0x00020000 but requires Vulkan. Vulkan followed by OpenGLES3 makes Vulkan optional.
        /// </summary>
        [Theory]
        [InlineData(new[] { AndroidGraphicsDeviceType.OpenGLES3, AndroidGraphicsDeviceType.OpenGLES2 }, true, false, "0x00020000", null, null)]
        [InlineData(new[] { AndroidGraphicsDeviceType.OpenGLES3 }, true, false, "0x00030001", "true", null)]
        [InlineData(new[] { AndroidGraphicsDeviceType.OpenGLES3 }, true, true, "0x00030002", null, null)]
        [InlineData(new[] { AndroidGraphicsDeviceType.Vulkan }, false, false, "0x00020000", null, "true")]
        [InlineData(new[] { AndroidGraphicsDeviceType.Vulkan, AndroidGraphicsDeviceType.OpenGLES3 }, false, false, "0x00030000", null, "false")]
        public void Graphics_GlesVersionAepAndVulkan(AndroidGraphicsDeviceType[] devices, bool es31Aep, bool es32, string gles, string aepRequired, string vulkanRequired)
        {
            var manifest = LibraryManifestFor(sample =>
            {
                sample.ManifestConfig.GraphicsDevices = devices;
                sample.ManifestConfig.OpenGLRequireES31AEP = es31Aep;
                sample.ManifestConfig.OpenGLRequireES32 = es32;
            });
            Assert.Equal(gles, Manifest.GlesVersion(manifest));
            Assert.Equal(aepRequired, Manifest.Feature(manifest, "android.hardware.opengles.aep"));
            Assert.Equal(vulkanRequired, Manifest.Feature(manifest, "android.hardware.vulkan.version"));
        }

        /// <summary>
        /// A development player with a forced SD card permission must get INTERNET and
        /// WRITE_EXTERNAL_STORAGE but not READ_EXTERNAL_STORAGE. The diagnostics file must give the
        /// reason for INTERNET on a tab-indented line.
        /// </summary>
        [Fact]
        public void Permissions_InternetForADevelopmentPlayerAndStorageWhenForced()
        {
            var build = SampleBuild.Run(sample =>
            {
                sample.PlayerBuildConfig.Development = true;
                sample.ManifestConfig.ForceSDCardPermission = true;
            }).Succeeded();
            var permissions = Manifest.Permissions(build.Xml(LibraryManifest));
            Assert.Contains("android.permission.INTERNET", permissions);
            Assert.Contains("android.permission.WRITE_EXTERNAL_STORAGE", permissions);
            Assert.DoesNotContain("android.permission.READ_EXTERNAL_STORAGE", permissions);
            Assert.Contains("android.permission.INTERNET was added because:\n\tDevelopment player", build.Read($"{Artifacts}/Manifest/LibraryManifestDiag.txt"));
        }

        /// <summary>
        /// Checks TV, ChromeOS and texture settings together. A ChromeOS target without input
        /// emulation marks the pc feature not required and the arc feature required. ASTC support
        /// names its GL extension. TV compatibility with a banner sets the launcher's banner
        /// attribute and copies the xhdpi banner image.
        /// </summary>
        [Fact]
        public void Devices_TvChromeOsAndTextures()
        {
            var build = SampleBuild.Run(sample =>
            {
                var config = sample.ManifestConfig;
                config.TVCompatibility = config.BannerEnabled = true;
                config.ChromeOSInputEmulation = false;
                config.TargetDevices = AndroidTargetDevices.ChromeOS;
                config.TextureSupport = AndroidTextureSupport.ASTC;
            }).Succeeded();
            var library = build.Xml(LibraryManifest);
            Assert.Equal("false", Manifest.Feature(library, "android.hardware.type.pc"));
            Assert.Equal("true", Manifest.Feature(library, "org.chromium.arc"));
            Assert.Equal("GL_KHR_texture_compression_astc_ldr", (string)library.Element("supports-gl-texture").Attribute(XName.Get("name", "http://schemas.android.com/apk/res/android")));
            // Splits the manifest text at each isGame=" and takes the four characters after it, so
            // isGame="true" anywhere yields true; the assertion passes if any occurrence reads
            // true.
            Assert.Contains("true", library.ToString().Split("isGame=\"").Skip(1).Select(s => s.Substring(0, 4)));
            Assert.Equal("@drawable/app_banner", (string)build.Xml($"{Project}/launcher/src/main/AndroidManifest.xml").Element("application").Attribute(XName.Get("banner", "http://schemas.android.com/apk/res/android")));
            Assert.True(build.Exists($"{Project}/launcher/src/main/res/drawable-xhdpi/app_banner.png"));
        }
    }
}
