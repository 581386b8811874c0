// Stand-in for the shared player build library's data (PlayerBuildProgramLibrary.Data): the settings the editor passes to every platform.
namespace PlayerBuildProgramLibrary.Data
{
    public enum ScriptingBackend
    {
        Mono,
        IL2CPP
    }

    public class PlayerBuildConfig
    {
        public string DestinationPath;
        public string StagingArea;
        public string PlayerPackage;
        public string ProductName;
        public ScriptingBackend ScriptingBackend;
        public bool GenerateIdeProject;
        public bool InstallIntoBuildsFolder;
        public bool Development;
        public Services Services;
    }

    public class Services
    {
        public bool EnableAnalytics;
        public bool EnablePerformanceReporting;
        public bool EnableCrashReporting;
    }

    public class LinkerConfig
    {
        public bool PerformEngineStripping;
    }

    public class PluginsData
    {
        public Plugin[] Plugins;
    }

    public class Plugin
    {
        public string AssetPath;
        public string DestinationPath;
        public string Architecture;
    }

    public class EditorConfig
    {
        public string Il2CppDir;
    }
}
