// Stand-in for the editor's shared build program library (BeeBuildProgramCommon): package paths and the editor's configuration data.
using NiceIO;

namespace BeeBuildProgramCommon
{
    public static class Packages
    {
        /// <summary>
        /// A path under "Packages/&lt;name&gt;" that is not in the project's own Packages folder is
        /// looked up in the package cache, where a package's folder is "&lt;name&gt;@&lt;version&gt;".
        /// </summary>
        public static NPath Resolve(string path)
        {
            NPath result = path;
            if (result.Exists() || !result.IsChildOf("Packages"))
                return result;
            var parts = result.ToString().Split('/', 3);
            foreach (var cached in new NPath("Library/PackageCache").Exists() ? System.IO.Directory.GetDirectories("Library/PackageCache", parts[1] + "@*") : new string[0])
                return parts.Length > 2 ? cached.ToNPath().Combine(parts[2]) : cached.ToNPath();
            return result;
        }
    }
}

namespace BeeBuildProgramCommon.Data
{
    public class ConfigurationData
    {
        public bool AdvancedLicense;
    }
}
