// Stand-in for the IL-to-C++ converter's build logic: its settings, its command line and the platform's base libraries.
using System.Collections.Generic;
using System.Linq;
using Bee.NativeProgramSupport;
using NiceIO;
using Unity.IL2CPP.Api;

namespace Unity.IL2CPP.Api
{
    public enum BuildConfiguration
    {
        Debug,
        Release
    }

    /// <summary>
    /// The converter's environment; the stand-in's build logic reads nothing of it.
    /// </summary>
    public class EnvironmentData
    {
    }
}

namespace Unity.IL2CPP.Bee.BuildLogic
{
    public class CompilationSettings
    {
        public BuildConfiguration Configuration;
    }

    public class CompilationRequest
    {
        public CompilationSettings Settings = new CompilationSettings();
        public string Architecture;
        public string[] AdditionalLibraries = new string[0];
    }

    public class ConversionAndCompilationSettings
    {
        public string Platform;
        public NPath BaseLibDir;
        public NPath OutputDirectory;
    }

    public class Il2CppData
    {
        public CompilationRequest CompilationRequest;
        public ConversionAndCompilationSettings SettingsForConversionAndCompilation;
    }

    public class SourceFiles
    {
        public IEnumerable<NPath> ValuesWithoutCondition;
    }

    public class GeneratedCode
    {
        public SourceFiles Sources;
    }

    public class ConversionResult
    {
        public GeneratedCode GeneratedCode;
    }

    public class Il2CppSetup
    {
        public Il2CppData Il2CppData;
        public PlatformBuildLogic BuildLogic;
        public ConversionResult ConversionResult;
    }

    public class PlatformBuildLogic
    {
        public PlatformBuildLogic(EnvironmentData data)
        {
        }

        /// <summary>
        /// The converter's command line that compiles the generated code for one architecture.
        /// </summary>
        public IEnumerable<string> IL2CPPCompileCppCommandLineFor(CompilationRequest request, ConversionAndCompilationSettings settings)
        {
            yield return "--compile-cpp";
            yield return $"--platform={settings.Platform}";
            yield return $"--architecture={request.Architecture}";
            yield return $"--configuration={request.Settings.Configuration}";
            yield return $"--outputpath={settings.OutputDirectory.InQuotes()}";
            yield return $"--baselib-directory={settings.BaseLibDir.InQuotes()}";
            yield return $"--profiler-output-file={settings.OutputDirectory.Combine("il2cpp_conv.traceevents").InQuotes()}";
            foreach (var library in request.AdditionalLibraries)
                yield return $"--additional-libraries={library.ToNPath().InQuotes()}";
        }

        public PrecompiledLibrary[] BaseLibLibrariesFor(NPath baseLibDir, NativeProgramConfiguration configuration) => GetBaseLibLibrariesForBaselibDirPath(baseLibDir, configuration);

        protected virtual PrecompiledLibrary[] GetBaseLibLibrariesForBaselibDirPath(NPath baseLibDir, NativeProgramConfiguration configuration)
        {
            return baseLibDir.Files("*.a").Select(f => new PrecompiledLibrary(f)).ToArray();
        }
    }
}

namespace Unity.IL2CPP.Bee.BuildLogic.Android
{
    public class AndroidBuildLogic : PlatformBuildLogic
    {
        public AndroidBuildLogic(EnvironmentData data) : base(data)
        {
        }
    }
}
