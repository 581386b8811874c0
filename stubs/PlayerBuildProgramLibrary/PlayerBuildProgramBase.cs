// Stand-in for the shared player build library's base class (PlayerBuildProgramLibrary): the part of a player build that every platform shares.
using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Serialization;
using NiceIO;
using PlayerBuildProgramLibrary.Data;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;

namespace PlayerBuildProgramLibrary
{
    public class PlayerBuildProgramContext
    {
        public object Backend;
        public ObjectsFromDisk InputData;
        public ObjectsToDisk OutputData;
    }

    public abstract class PlayerBuildProgramBase
    {
        protected readonly PlayerBuildProgramContext m_Context;
        protected readonly NPath m_Artifacts;
        protected readonly List<NPath> m_FeaturesCheckedList = new List<NPath>();
        readonly string m_OutputDataPath;

        /// <summary>
        /// args[0] is the input data file, args[1] the output data file.
        /// </summary>
        protected PlayerBuildProgramBase(string[] args)
        {
            Backend.Current = new Backend();
            m_Context = new PlayerBuildProgramContext
            {
                Backend = Backend.Current,
                InputData = new ObjectsFromDisk(args[0]),
                OutputData = new ObjectsToDisk()
            };
            m_OutputDataPath = args[1];
            PlayerBuildConfig = m_Context.InputData.Get<PlayerBuildConfig>();
            EditorConfig = m_Context.InputData.Get<EditorConfig>();
            m_Artifacts = new NPath("Library/Bee/artifacts").Combine(ArtifactsSubFolderName);
        }

        protected PlayerBuildConfig PlayerBuildConfig { get; }
        protected EditorConfig EditorConfig { get; }
        protected NPath DestinationPath => PlayerBuildConfig.DestinationPath;
        protected NPath StagingArea => PlayerBuildConfig.StagingArea;
        protected NPath PlatformBuildTargetDir => PlayerBuildConfig.PlayerPackage;
        protected NPath LinkerOutput => m_Artifacts.Combine("ManagedStripped");
        protected NPath Il2CppOutput => m_Artifacts.Combine("il2cppOutput");

        protected abstract string Il2CppPlatformName { get; }
        protected abstract string ArtifactsSubFolderName { get; }
        protected abstract NPath PlayerDataDir { get; }
        protected abstract NPath PlayerPluginsDir { get; }
        protected abstract NPath PlayerLibDir { get; }
        protected abstract NPath PlayerIl2CppDataDir { get; }
        protected abstract NPath PlayerBackupDir { get; }
        protected abstract NPath BurstPluginSourcePath { get; }
        protected abstract NPath BurstPluginDestinationPath { get; }
        protected abstract FeatureChecks FeatureChecks { get; }
        protected abstract NPath GeneratedCodeLibraryExtension { get; }
        protected abstract string GameAssemblyName { get; }
        protected abstract bool SupportsEngineStripping { get; }
        protected abstract bool AddEngineStrippingSourcesToIl2CppOutput { get; }
        protected abstract bool SupportsStaticLibraryPlugins { get; }
        protected abstract bool Il2CppLibrariesAllowed { get; }
        protected abstract NPath BaseLibDir { get; }
        protected abstract Architecture[] Architectures { get; }
        protected abstract Architecture ParseArchitecture(string architectureName);
        protected abstract string[] GetPlatformLinkXmls();
        protected abstract PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data);
        protected abstract ToolChain GetIl2CppToolChain(PlatformBuildLogic platform, Architecture architecture, NPath toolChainPath, NPath sysrootPath);
        protected abstract IEnumerable<NPath> SetupPostProcessingAndDeploymentOfIl2CppPrograms(IReadOnlyDictionary<ToolChain, BuiltNativeProgram> builtNativePrograms, NPath deployDirectory);
        protected abstract IEnumerable<NPath> SetupCopyIl2CppLibraries(NPath il2CppOutputPath);

        public static void EmitWarning(string message)
        {
            Console.Error.WriteLine("warning: " + message);
        }

        public virtual IEnumerable<NPath> SetupPlayerBuild()
        {
            var nodes = new List<NPath>();
            nodes.AddRange(SetupLinker());
            SetupFeatureChecks();

            if (PlayerBuildConfig.ScriptingBackend == ScriptingBackend.IL2CPP)
                nodes.AddRange(SetupIl2CppBuild());
            else
            {
                foreach (var assembly in LinkerOutput.Files("*.dll"))
                    nodes.AddRange(SetupPlayerDataFile($"Managed/{assembly.FileName}", assembly));
            }

            var dataDir = StagingArea.Combine("Data");
            foreach (var file in dataDir.Files(true).Where(f => !f.IsChildOf(dataDir.Combine("Managed"))))
                nodes.AddRange(SetupPlayerDataFile(file.RelativeTo(dataDir), file));

            foreach (var plugin in m_Context.InputData.Get<PluginsData>().Plugins)
                nodes.AddRange(SetupCopyPlugin(plugin.AssetPath, PlayerPluginsDir.Combine(plugin.DestinationPath)));
            foreach (var file in BurstPluginSourcePath.Files(true))
                nodes.AddRange(SetupCopyPlugin(file, BurstPluginDestinationPath.Combine(file.RelativeTo(BurstPluginSourcePath))));
            return nodes;
        }

        /// <summary>
        /// The linker's stand-in: the staged managed assemblies are copied unchanged.
        /// </summary>
        IEnumerable<NPath> SetupLinker()
        {
            var assemblies = StagingArea.Combine("Data/Managed").Files("*.dll");
            var targets = assemblies.Select(a => LinkerOutput.Combine(a.FileName)).ToArray();
            Backend.Current.AddCSharpAction("Linker", targets, assemblies.Concat(GetPlatformLinkXmls().Select(x => new NPath(x))).ToArray(),
                context => { for (int i = 0; i < assemblies.Length; i++) assemblies[i].Copy(targets[i]); });
            return targets;
        }

        void SetupFeatureChecks()
        {
            var checks = FeatureChecks;
            if (checks == null)
                return;
            foreach (var assembly in LinkerOutput.Files("*.dll").Where(a => !checks.IgnoreSystemAssemblies || !FeatureChecks.IsSystemAssembly(a)))
            {
                var checklist = m_Artifacts.Combine("FeatureCheck", assembly.FileName + ".txt");
                Backend.Current.AddCSharpAction($"FeatureCheck {assembly.FileName}", new[] { checklist }, new[] { assembly },
                    context => checklist.WriteAllText(string.Join("\n", FeatureChecks.UsedFeatures(assembly, checks.Features))));
                m_FeaturesCheckedList.Add(checklist);
            }
        }

        public virtual void CreateOutputData()
        {
        }

        public void WriteOutputData()
        {
            m_Context.OutputData.Write(m_OutputDataPath);
        }

        protected virtual IEnumerable<NPath> SetupPlayerDataFile(NPath dataRelativePath, NPath srcFile)
        {
            return new[] { FilesHelper.SetupCopyFile(PlayerDataDir.Combine(dataRelativePath), srcFile) };
        }

        protected virtual IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest)
        {
            return new[] { FilesHelper.SetupCopyFile(pluginDest, pluginPath) };
        }

        /// <summary>
        /// Converts the linker output and builds it for each architecture, unless an IDE project is
        /// generated: then the platform runs the converter from its own project.
        /// </summary>
        IEnumerable<NPath> SetupIl2CppBuild()
        {
            if (PlayerBuildConfig.GenerateIdeProject)
                return new NPath[0];

            var setup = SetupIl2Cpp(GameAssemblyName);
            var plugins = m_Context.InputData.Get<PluginsData>().Plugins;
            var programs = new Dictionary<ToolChain, BuiltNativeProgram>();
            foreach (var architecture in Architectures)
            {
                var toolChain = GetIl2CppToolChain(setup.BuildLogic, architecture, null, null);
                var libraries = setup.BuildLogic.BaseLibLibrariesFor(BaseLibDir, new NativeProgramConfiguration(toolChain)).Select(l => l.Path).ToList();
                if (SupportsStaticLibraryPlugins)
                    libraries.AddRange(plugins.Where(p => p.AssetPath.ToNPath().HasExtension("a") && ParseArchitecture(p.Architecture) == architecture).Select(p => p.AssetPath.ToNPath()));
                var output = Il2CppOutput.Parent.Combine("il2cppBuild", architecture.DisplayName, "GameAssembly" + GeneratedCodeLibraryExtension);
                programs[toolChain] = toolChain.SetupSharedLibrary(output, setup.ConversionResult.GeneratedCode.Sources.ValuesWithoutCondition, libraries);
            }

            var deployDirectory = Il2CppOutput.Parent.Combine("il2cppDeploy");
            var nodes = SetupPostProcessingAndDeploymentOfIl2CppPrograms(programs, deployDirectory).ToList();
            nodes.AddRange(SetupCopyIl2CppLibraries(deployDirectory));
            nodes.AddRange(FilesHelper.SetupCopyOfGeneratedFilesInDirectory(PlayerDataDir.Combine(PlayerIl2CppDataDir), Il2CppOutput.Combine("data")));
            nodes.AddRange(FilesHelper.SetupCopyOfGeneratedFilesInDirectory(PlayerBackupDir, Il2CppOutput.Combine("cpp")));
            return nodes;
        }

        /// <summary>
        /// The converter's stand-in: one C++ source an assembly of the linker output, each with a
        /// function named after the assembly, and metadata that names the assemblies.
        /// </summary>
        protected Il2CppSetup SetupIl2Cpp(string gameAssemblyName)
        {
            var assemblies = LinkerOutput.Files("*.dll");
            var sources = assemblies.Select(a => Il2CppOutput.Combine("cpp", a.FileNameWithoutExtension + ".cpp")).ToList();
            var metadata = Il2CppOutput.Combine("data/Metadata/global-metadata.dat");
            Backend.Current.AddCSharpAction<object>("Il2Cpp", sources.Append(metadata).ToArray(), assemblies, (context, arguments) =>
            {
                for (int i = 0; i < assemblies.Length; i++)
                    sources[i].WriteAllText($"extern \"C\" int il2cpp_{CIdentifier(assemblies[i].FileNameWithoutExtension)}() {{ return {i}; }}\n");
                metadata.WriteAllText(string.Join("\n", assemblies.Select(a => a.FileName)) + "\n");
            }, null, new[] { Il2CppOutput });

            if (SupportsEngineStripping && m_Context.InputData.Get<LinkerConfig>().PerformEngineStripping && AddEngineStrippingSourcesToIl2CppOutput)
                sources.AddRange(SetupRegistrationFilesForCodeStripping());

            var compilationRequest = new CompilationRequest();
            compilationRequest.Settings.Configuration = PlayerBuildConfig.Development ? BuildConfiguration.Debug : BuildConfiguration.Release;
            return new Il2CppSetup
            {
                Il2CppData = new Il2CppData
                {
                    CompilationRequest = compilationRequest,
                    SettingsForConversionAndCompilation = new ConversionAndCompilationSettings { Platform = Il2CppPlatformName, BaseLibDir = BaseLibDir, OutputDirectory = Il2CppOutput }
                },
                BuildLogic = MakePlatformBuildLogic(new EnvironmentData()),
                ConversionResult = new ConversionResult { GeneratedCode = new GeneratedCode { Sources = new SourceFiles { ValuesWithoutCondition = sources } } }
            };
        }

        /// <summary>
        /// The engine's class registration for the linker output: one function an assembly.
        /// </summary>
        protected IEnumerable<NPath> SetupRegistrationFilesForCodeStripping()
        {
            var assemblies = LinkerOutput.Files("*.dll");
            var registration = m_Artifacts.Combine("EngineStripping/ClassRegistration.cpp");
            Backend.Current.AddCSharpAction("ClassRegistration", new[] { registration }, assemblies, context =>
            {
                var functions = assemblies.Select(a => $"RegisterClasses_{CIdentifier(a.FileNameWithoutExtension)}").ToList();
                registration.WriteAllText(string.Concat(functions.Select(f => $"extern \"C\" void {f}() {{}}\n")) +
                    "extern \"C\" void RegisterAllClasses()\n{\n" + string.Concat(functions.Select(f => $"    {f}();\n")) + "}\n");
            });
            return new[] { registration };
        }

        static string CIdentifier(string name) => new string(name.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
    }
}
