// Stand-in for the engine's Android XML editing: resource files and manifests edited with System.Xml.Linq.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Unity.Android.Gradle
{
    public class AndroidXmlDocument
    {
        protected static readonly XNamespace AndroidNamespace = "http://schemas.android.com/apk/res/android";
        protected readonly XDocument m_Document;

        public AndroidXmlDocument(string contents)
        {
            m_Document = XDocument.Parse(contents);
        }

        /// <summary>
        /// Sets the value of each &lt;tag name="name"&gt; element.
        /// </summary>
        public void PatchStringRes(string tag, string name, string value)
        {
            foreach (var element in m_Document.Root.Descendants(tag).Where(e => (string)e.Attribute("name") == name))
                element.Value = value;
        }

        public string GetContents() => (m_Document.Declaration != null ? m_Document.Declaration + "\n" : "") + m_Document.ToString() + "\n";
    }

    public class AndroidManifest : AndroidXmlDocument
    {
        public const string AndroidConfigChanges = "mcc|mnc|locale|touchscreen|keyboard|keyboardHidden|navigation|orientation|screenLayout|uiMode|screenSize|smallestScreenSize|fontScale|layoutDirection";

        public AndroidManifest(string contents) : base(contents)
        {
        }

        XElement Application => m_Document.Root.Element("application");

        static string Bool(bool value) => value ? "true" : "false";

        public string PackageName
        {
            get => (string)m_Document.Root.Attribute("package");
            set => m_Document.Root.SetAttributeValue("package", value);
        }

        IEnumerable<XElement> Activities => Application.Elements("activity");
        XElement Activity(string name) => Activities.FirstOrDefault(a => (string)a.Attribute(AndroidNamespace + "name") == name);

        bool SetActivityAttribute(string activity, string attribute, string value)
        {
            var element = Activity(activity);
            element?.SetAttributeValue(AndroidNamespace + attribute, value);
            return element != null;
        }

        public void SetInstallLocation(string location) => m_Document.Root.SetAttributeValue(AndroidNamespace + "installLocation", location);
        public void SetApplicationBanner(string banner) => Application.SetAttributeValue(AndroidNamespace + "banner", banner);
        public void AddRoundIconAttribute(string icon) => Application.SetAttributeValue(AndroidNamespace + "roundIcon", icon);
        public string GetIconAttributeValue() => (string)Application.Attribute(AndroidNamespace + "icon");
        public void AddIconAttribute(string icon) => Application.SetAttributeValue(AndroidNamespace + "icon", icon);
        public void OverrideTheme(string theme) => Application.SetAttributeValue(AndroidNamespace + "theme", theme);
        public void SetApplicationFlag(string name, bool value) => Application.SetAttributeValue(AndroidNamespace + name, Bool(value));

        /// <summary>
        /// The names of the activities that carry the meta-data with that name and value.
        /// </summary>
        public List<string> GetActivitiesByMetadata(string name, string value)
        {
            return Activities.Where(a => a.Elements("meta-data").Any(m => (string)m.Attribute(AndroidNamespace + "name") == name && (string)m.Attribute(AndroidNamespace + "value") == value))
                .Select(a => (string)a.Attribute(AndroidNamespace + "name")).ToList();
        }

        public bool SetOrientation(string activity, string orientation) => SetActivityAttribute(activity, "screenOrientation", orientation);
        public bool SetLaunchMode(string activity, string launchMode) => SetActivityAttribute(activity, "launchMode", launchMode);
        public bool SetMaxAspectRatio(string activity, string ratio) => SetActivityAttribute(activity, "maxAspectRatio", ratio);
        public bool SetConfigChanges(string activity, string configChanges) => SetActivityAttribute(activity, "configChanges", configChanges);
        public bool SetResizableActivity(string activity, bool resizable) => SetActivityAttribute(activity, "resizeableActivity", Bool(resizable));
        public bool SetTheme(string activity, string theme) => SetActivityAttribute(activity, "theme", theme);
        public bool SetAndroidNativeUIHWAcceleration(string activity, bool enabled) => SetActivityAttribute(activity, "hardwareAccelerated", Bool(enabled));
        public bool SetExported(string activity, bool exported) => SetActivityAttribute(activity, "exported", Bool(exported));

        public bool SetFixedWindowSize(string activity, int width, int height, int minimumWidth, int minimumHeight)
        {
            var element = Activity(activity);
            if (element == null)
                return false;
            element.Elements("layout").Remove();
            element.Add(new XElement("layout",
                new XAttribute(AndroidNamespace + "defaultWidth", $"{width}dp"), new XAttribute(AndroidNamespace + "defaultHeight", $"{height}dp"),
                new XAttribute(AndroidNamespace + "minWidth", $"{minimumWidth}dp"), new XAttribute(AndroidNamespace + "minHeight", $"{minimumHeight}dp")));
            return true;
        }

        IEnumerable<XElement> ActivitiesWithCategory(string category) => Activities.Where(a =>
            a.Elements("intent-filter").Elements("category").Any(c => (string)c.Attribute(AndroidNamespace + "name") == category));

        public bool HasLeanbackLauncherActivity() => ActivitiesWithCategory("android.intent.category.LEANBACK_LAUNCHER").Any();

        /// <summary>
        /// Adds the LEANBACK_LAUNCHER category beside the LAUNCHER one; false where no activity has that.
        /// </summary>
        public bool AddLeanbackLauncherActivity()
        {
            var launcher = ActivitiesWithCategory("android.intent.category.LAUNCHER").FirstOrDefault();
            if (launcher == null)
                return false;
            launcher.Element("intent-filter").Add(new XElement("category", new XAttribute(AndroidNamespace + "name", "android.intent.category.LEANBACK_LAUNCHER")));
            return true;
        }

        XElement Named(XElement parent, string tag, string name)
        {
            var element = parent.Elements(tag).FirstOrDefault(e => (string)e.Attribute(AndroidNamespace + "name") == name);
            if (element == null)
                parent.Add(element = new XElement(tag, new XAttribute(AndroidNamespace + "name", name)));
            return element;
        }

        public void AddUsesFeature(string name, bool required) => Named(m_Document.Root, "uses-feature", name).SetAttributeValue(AndroidNamespace + "required", Bool(required));
        public void AddUsesPermission(string name) => Named(m_Document.Root, "uses-permission", name);
        public void AddSupportsGLTexture(string name) => Named(m_Document.Root, "supports-gl-texture", name);
        public void AddApplicationMetaDataAttribute(string name, string value) => Named(Application, "meta-data", name).SetAttributeValue(AndroidNamespace + "value", value);
        public void SetNotchSupport(bool supported) => AddApplicationMetaDataAttribute("notch_support", Bool(supported));

        /// <summary>
        /// Replaces the required OpenGL ES version, where there is one.
        /// </summary>
        public void AddGLESVersion(string version)
        {
            m_Document.Root.Elements("uses-feature").Where(e => e.Attribute(AndroidNamespace + "glEsVersion") != null).Remove();
            m_Document.Root.Add(new XElement("uses-feature", new XAttribute(AndroidNamespace + "glEsVersion", version)));
        }
    }
}
