/*
 * Paths the build reports back: Gradle project, managed assemblies, OBB, symbols package and
 * IL2CPP backup.
 */
namespace AndroidPlayerBuildProgram.Data
{
    public class AndroidPlayerBuildProgramOutput
    {
        public string GradleProjectDir;
        public string PlayerManagedAssembliesDir;
        public string Obb;
        public string SymbolsPackage;
        public string Il2CppBackupFolder;
    }
}
