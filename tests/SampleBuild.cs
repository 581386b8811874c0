using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Bee.TundraBackend;
using Editor;
using NiceIO;

namespace Tests
{
    /// <summary>
    /// The host's stand-in writes a sample game project into a fresh folder, then the program is
    /// started there in its own process, as the editor starts it.
    /// </summary>
    public class SampleBuild
    {
        public readonly NPath Folder;
        public readonly int ExitCode;
        public readonly string Errors;

        SampleBuild(NPath folder, int exitCode, string errors)
        {
            Folder = folder;
            ExitCode = exitCode;
            Errors = errors;
        }

        // Each run's samples sit in one folder, which the next run empties first.
        static readonly NPath s_Root = new NPath(System.IO.Path.GetTempPath()).Combine("android-player-build-tests").Delete().CreateDirectory();

        /// <summary>
        /// A fresh folder for a sample.
        /// </summary>
        public static NPath NewFolder() => s_Root.Combine(Guid.NewGuid().ToString("N")).CreateDirectory();

        public static SampleBuild Run(Action<SampleProject> configure = null, Action<NPath> stage = null, params string[] settings)
        {
            var folder = NewFolder();
            var sample = new SampleProject();
            foreach (var setting in settings)
                sample.Apply(setting);
            configure?.Invoke(sample);
            sample.Write(folder.ToString());
            stage?.Invoke(folder);

            var program = System.IO.Path.Combine(AppContext.BaseDirectory, "AndroidPlayerBuildProgram.dll");
            var result = CommandRunner.Run($"cd \"{folder}\" && dotnet \"{program}\" input.json output.json");
            return new SampleBuild(folder, result.ExitCode, result.Output);
        }

        public static SampleBuild Run(params string[] settings) => Run(null, null, settings);

        /// <summary>
        /// The build must have succeeded.
        /// </summary>
        public SampleBuild Succeeded()
        {
            if (ExitCode != 0)
                throw new Exception($"The build failed ({ExitCode}): {Errors}");
            return this;
        }

        public NPath Path(string relative) => Folder.Combine(relative);
        public bool Exists(string relative) => Path(relative).Exists();
        public string Read(string relative) => Path(relative).ReadAllText();
        public byte[] Bytes(string relative) => File.ReadAllBytes(Path(relative).ToString());
        public XElement Xml(string relative) => XElement.Parse(Read(relative));

        public const string Project = "Build/Game";
        public const string Data = Project + "/unityLibrary/src/main/assets/bin/Data";
        public const string JniLibs = Project + "/unityLibrary/src/main/jniLibs";
        public const string LibraryManifest = Project + "/unityLibrary/src/main/AndroidManifest.xml";
        public const string Artifacts = "Library/Bee/artifacts/Android";
        public const string SymbolsZip = "Build/Game-1.0-v1.symbols.zip";

        /// <summary>
        /// A library's header, sections and dynamic symbols, as readelf reads them.
        /// </summary>
        public string Readelf(string relative) => CommandRunner.Run($"readelf -h -S --dyn-syms -W \"{Path(relative)}\"").Output;

        /// <summary>
        /// The files in an archive and their methods, as Debian's 7-Zip lists them.
        /// </summary>
        public Dictionary<string, string> ArchiveEntries(string relative)
        {
            var entries = new Dictionary<string, string>();
            string path = null;
            foreach (var line in CommandRunner.Run($"7z l -slt \"{Path(relative)}\"").Output.Split('\n').Select(l => l.Trim()))
            {
                if (line.StartsWith("Path = "))
                    path = line.Substring(7);
                else if (line == "Folder = +")
                    path = null;
                else if (line.StartsWith("Method = ") && path != null)
                    entries[path] = line.Substring(9);
            }
            return entries;
        }
    }
}
