// Stand-in for the backend's native program support (Bee.NativeProgramSupport): tool chains and the native programs they build.
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using NiceIO;

namespace Bee.NativeProgramSupport
{
    public abstract class ToolChain
    {
        public abstract Architecture Architecture { get; }

        /// <summary>
        /// Sets up the build of a shared library from C++ sources and static libraries.
        /// </summary>
        public abstract BuiltNativeProgram SetupSharedLibrary(NPath output, IEnumerable<NPath> sources, IEnumerable<NPath> libraries);
    }

    public class NativeProgramConfiguration
    {
        public ToolChain ToolChain { get; }

        public NativeProgramConfiguration(ToolChain toolChain)
        {
            ToolChain = toolChain;
        }
    }

    public class PrecompiledLibrary
    {
        public NPath Path { get; }

        public PrecompiledLibrary(NPath path)
        {
            Path = path;
        }
    }

    public class FileList
    {
        public IEnumerable<NPath> Files { get; }

        public FileList(IEnumerable<NPath> files)
        {
            Files = files.ToArray();
        }
    }

    public class BuiltNativeProgram
    {
        public NPath Path { get; }
        public FileList Symbols { get; }
        public FileList SupportFiles { get; }

        public BuiltNativeProgram(NPath path, IEnumerable<NPath> symbols)
        {
            Path = path;
            Symbols = new FileList(symbols);
            SupportFiles = new FileList(new NPath[0]);
        }

        /// <summary>
        /// Copies the program into the folder; the copy is the result.
        /// </summary>
        public BuiltNativeProgram DeployTo(NPath directory)
        {
            return new BuiltNativeProgram(Backend.Current.SetupCopyFile(directory.Combine(Path.FileName), Path), Symbols.Files);
        }
    }
}
