/*
 * Runs sample builds under the IL2CPP, IDE project and engine stripping settings and inspects
 * their output with readelf, plain file reads and 7-Zip listings. Each expected symbol carries a
 * leading space, so it matches a whole name column of readelf output rather than the tail of a
 * longer name. Symbol checks compare artifact bytes with the files copied under the library's
 * symbols folder and with the entries of the symbols zip. One test calls a private method of the
 * build program through reflection to reach failures no sample setting produces.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Bee.Core;
using Unity.Android.Types;
using Xunit;
using static Tests.SampleBuild;

namespace Tests
{
    /// <summary>
    /// Native code: the IL-to-C++ build and IDE project, engine code stripping and their symbols.
    /// </summary>
    public class NativeTests
    {
        /// <summary>
        /// Path relative to the sample folder, where the build copies per-ABI symbol files for the
        /// library.
        /// </summary>
        const string Symbols = Project + "/unityLibrary/symbols";

        [Fact]
        public void Il2Cpp_BuildsTheConvertedCodeForEachAbi()
        {
            var build = SampleBuild.Run("IL2CPP").Succeeded();
            var arm64 = build.Readelf($"{JniLibs}/arm64-v8a/libil2cpp.so");
            var armv7 = build.Readelf($"{JniLibs}/armeabi-v7a/libil2cpp.so");
            Assert.Contains("DYN (Shared object file)", arm64);
            // Every listed symbol must appear in both ABI libraries; the symbol doubles as the
            // assertion message, so a failure names it.
            foreach (var symbol in new[] { " il2cpp_Assembly_CSharp", " il2cpp_EngineApi", " Baselib_Init" })
                Assert.True(arm64.Contains(symbol) && armv7.Contains(symbol), symbol);
            // The static-library plugin is built for ARM64 alone.
            Assert.Contains(" NativePlugin_Add", arm64);
            Assert.DoesNotContain(" NativePlugin_Add", armv7);
            // The sample's metadata file is expected to list the two converted assemblies, one per
            // line.
            Assert.Equal("Assembly-CSharp.dll\nEngineApi.dll\n", build.Read($"{Data}/Managed/Metadata/global-metadata.dat"));
            Assert.Contains("il2cpp_Assembly_CSharp", build.Read("Build/Il2CppBackup/Assembly-CSharp.cpp"));
            // With IL2CPP neither the managed assembly nor the Mono runtime library may be
            // packaged.
            Assert.False(build.Exists($"{Data}/Managed/Assembly-CSharp.dll") || build.Exists($"{JniLibs}/arm64-v8a/libmonobdwgc-2.0.so"));
            // The arm64 .sym.so artifact must be copied byte for byte as GameAssembly.so under the
            // symbols folder.
            Assert.Equal(build.Bytes($"{Artifacts}/il2cppBuild/arm64/GameAssembly.sym.so"), build.Bytes($"{Symbols}/arm64-v8a/GameAssembly.so"));
            Assert.Contains("armeabi-v7a/GameAssembly.so", build.ArchiveEntries(SymbolsZip).Keys);
        }

        [Fact]
        public void Il2Cpp_RefusesAPluginOfAnUnknownArchitecture()
        {
            // Plugin index 1 gets an architecture the build does not know, so Succeeded is not
            // called; the build must exit with code 1 and report the name.
            var build = SampleBuild.Run(sample => sample.PluginsData.Plugins[1].Architecture = "MIPS", null, "IL2CPP");
            Assert.Equal(1, build.ExitCode);
            Assert.Contains("Unsupported android architecture 'MIPS'", build.Errors);
        }

        [Fact]
        public void IdeProject_CarriesTheConverterAndItsCommandLine()
        {
            // For an IDE project, the converter, its generated sources and headers, the per-ABI
            // static libraries and the metadata are exported into the library instead of a built
            // libil2cpp.so. Gradle then calls BuildIl2Cpp once per ABI, and only arm64 receives
            // the native plugin.
            var build = SampleBuild.Run("IL2CPP", "IdeProject").Succeeded();
            var main = $"{Project}/unityLibrary/src/main";
            foreach (var file in new[] { "Il2CppOutputProject/Source/il2cppOutput/Assembly-CSharp.cpp", "Il2CppOutputProject/IL2CPP/build/deploy/il2cpp", "Il2CppOutputProject/IL2CPP/libil2cpp/il2cpp-api.h",
                "Il2CppOutputProject/IL2CPP/external/README.txt", "Il2CppOutputProject/IL2CPP/il2cpp_root", "jniStaticLibs/armeabi-v7a/baselib.a", "jniStaticLibs/arm64-v8a/baselib.a",
                "jniStaticLibs/arm64-v8a/libnativeplugin.a", "assets/bin/Data/Managed/Metadata/global-metadata.dat" })
                Assert.True(build.Exists($"{main}/{file}"), file);
            Assert.False(build.Exists($"{JniLibs}/arm64-v8a/libil2cpp.so"));
            var gradle = build.Read($"{Project}/unityLibrary/build.gradle");
            Assert.Contains("commandLineArgs.add(\"--architecture=\" + architecture)", gradle);
            Assert.Contains("commandLineArgs.add(\"--generatedcppdir=\" + workingDir + \"/src/main/Il2CppOutputProject/Source/il2cppOutput\")", gradle);
            Assert.Contains("BuildIl2Cpp(projectDir.toString(), 'Release', 'armv7', 'armeabi-v7a', [] as String[])", gradle);
            Assert.Contains("BuildIl2Cpp(projectDir.toString(), 'Release', 'arm64', 'arm64-v8a', ['libnativeplugin.a'] as String[])", gradle);
            // No symbols package is made in this mode, so output.json reports it as null.
            Assert.Contains("\"SymbolsPackage\": null", build.Read("output.json"));
        }

        [Fact]
        public void IdeProject_CommandLineRewriteRefusesWhatDiffersBetweenAbis()
        {
            // Constructs the program directly on a written sample so its private
            // AdjustCommandLineForGradle can be invoked through reflection.
            var folder = SampleBuild.NewFolder();
            new Editor.SampleProject().Write(folder.ToString());
            var program = new AndroidPlayerBuildProgram.AndroidPlayerBuildProgram(new[] { $"{folder}/input.json", $"{folder}/output.json" });
            var adjust = program.GetType().GetMethod("AdjustCommandLineForGradle", BindingFlags.NonPublic | BindingFlags.Instance);
            // Passes one argument per architecture for armv7 and arm64, the two target names and
            // null; reflection wraps any exception from the method in TargetInvocationException,
            // which is why the tests read InnerException.
            void Adjust(string armv7, string arm64) => adjust.Invoke(program, new object[] { new Dictionary<Architecture, List<string>> { [Architecture.Armv7] = new List<string> { armv7 }, [Architecture.Arm64] = new List<string> { arm64 } }, new[] { "armv7", "arm64" }, null });

            // An option given with different values per architecture is refused, and so is an
            // architecture argument naming an unknown target.
            Assert.Contains("was not used for all architectures", Assert.Throws<TargetInvocationException>(() => Adjust("--emit-null-checks", "--emit-null-checks=0")).InnerException.Message);
            Assert.Contains("Unrecognized il2cpp target 'mips'", Assert.Throws<TargetInvocationException>(() => Adjust("--architecture=mips", "--architecture=arm64")).InnerException.Message);
        }

        [Fact]
        public void EngineStripping_RelinksLibunityWithTheNoteAndADebugLink()
        {
            // Engine stripping must relink libunity as a shared object that keeps .note.unity and
            // drops .debug_info. A .gnu_debuglink points to libunity.sym.so, which is copied to
            // the symbols folder and zipped.
            var build = SampleBuild.Run("EngineStripping").Succeeded();
            var libunity = build.Readelf($"{JniLibs}/arm64-v8a/libunity.so");
            Assert.Contains("DYN (Shared object file)", libunity);
            Assert.Contains(".note.unity", libunity);
            Assert.Contains(".gnu_debuglink", libunity);
            Assert.DoesNotContain(".debug_info", libunity);
            foreach (var symbol in new[] { " RegisterClasses_Assembly_CSharp", " RegisterAllClasses", " EngineRuntime_Start", " EngineExternal_Init" })
                Assert.Contains(symbol, libunity);
            // readelf -p prints the debug link section as strings, and that text must name the
            // .sym.so file.
            Assert.Contains("libunity.sym.so", Bee.TundraBackend.CommandRunner.Run($"readelf -p .gnu_debuglink \"{build.Path($"{JniLibs}/arm64-v8a/libunity.so")}\"").Output);
            Assert.Equal(build.Bytes($"{Artifacts}/libunity/arm64-v8a/libunity.sym.so"), build.Bytes($"{Symbols}/arm64-v8a/libunity.so"));
            Assert.Contains("arm64-v8a/libunity.so", build.ArchiveEntries(SymbolsZip).Keys);
        }

        [Fact]
        public void Symbols_DebugSymbolsOfTheBuiltLibraries()
        {
            // With DebugSymbolSo the .dbg.so artifacts, which keep .debug_info, are copied in
            // place of the .sym.so ones; armeabi-v7a is checked for both libunity and
            // GameAssembly.
            var build = SampleBuild.Run(sample => sample.AndroidConfig.CreateSymbols = AndroidCreateSymbols.DebugSymbolSo, null, "EngineStripping").Succeeded();
            Assert.Equal(build.Bytes($"{Artifacts}/libunity/armeabi-v7a/libunity.dbg.so"), build.Bytes($"{Symbols}/armeabi-v7a/libunity.so"));
            Assert.Equal(build.Bytes($"{Artifacts}/il2cppBuild/armv7/GameAssembly.dbg.so"), build.Bytes($"{Symbols}/armeabi-v7a/GameAssembly.so"));
            Assert.Contains(".debug_info", build.Readelf($"{Symbols}/armeabi-v7a/GameAssembly.so"));
        }
    }
}
