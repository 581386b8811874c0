// Stand-in for the backend's Android NDK support (Bee.Toolchain.Android): the NDK's clang, objcopy and strip, one architecture each.
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using Bee.NativeProgramSupport;
using NiceIO;

namespace Bee.Toolchain.Android
{
    public class AndroidNdk
    {
        public class Locator
        {
            readonly Architecture m_Architecture;

            public Locator(Architecture architecture)
            {
                m_Architecture = architecture;
            }

            public AndroidNdk UseSpecific(string ndkPath) => new AndroidNdk(ndkPath, m_Architecture);
        }

        public static Locator LocatorArmv7 { get; } = new Locator(Architecture.Armv7);
        public static Locator LocatorArm64 { get; } = new Locator(Architecture.Arm64);
        public static Locator Locatorx86 { get; } = new Locator(Architecture.x86);
        public static Locator Locatorx64 { get; } = new Locator(Architecture.x64);

        public NPath Path { get; }
        public Architecture Architecture { get; }

        AndroidNdk(NPath path, Architecture architecture)
        {
            Path = path;
            Architecture = architecture;
        }

        public NPath Clang => Path.Combine("bin/clang++");
        public NPath ObjCopy => Path.Combine("bin/llvm-objcopy");
    }

    public class AndroidNdkToolchain : ToolChain
    {
        readonly AndroidNdk m_Ndk;

        public AndroidNdkToolchain(AndroidNdk ndk)
        {
            m_Ndk = ndk;
        }

        public override Architecture Architecture => m_Ndk.Architecture;

        /// <summary>
        /// Compiles and links with the NDK's clang; its symbols are the debug file
        /// (".dbg.so") and the symbol file (".sym.so") that objcopy makes of it.
        /// </summary>
        public override BuiltNativeProgram SetupSharedLibrary(NPath output, IEnumerable<NPath> sources, IEnumerable<NPath> libraries)
        {
            // The static libraries are linked whole, so that each shows in the library's symbols.
            var inputs = sources.Concat(libraries).ToArray();
            Backend.Current.AddAction($"Link {output}", new[] { output }, inputs.Concat(new[] { m_Ndk.Clang }).ToArray(), m_Ndk.Clang.InQuotes(),
                new[] { "-shared", "-fPIC", "-g", "-o", output.InQuotes() }.Concat(sources.Select(i => i.InQuotes()))
                    .Append("-Wl,--whole-archive").Concat(libraries.Select(i => i.InQuotes())).Append("-Wl,--no-whole-archive").ToArray());
            var debugFile = output.ChangeExtension("dbg.so");
            var symbolFile = output.ChangeExtension("sym.so");
            Backend.Current.AddAction($"Generate {debugFile}", new[] { debugFile }, new[] { output }, m_Ndk.ObjCopy.InQuotes(),
                new[] { "--only-keep-debug", output.InQuotes(), debugFile.InQuotes() });
            Backend.Current.AddAction($"Generate {symbolFile}", new[] { symbolFile }, new[] { debugFile }, m_Ndk.ObjCopy.InQuotes(),
                new[] { "--strip-debug", debugFile.InQuotes(), symbolFile.InQuotes() });
            return new BuiltNativeProgram(output, new[] { debugFile, symbolFile });
        }
    }
}
