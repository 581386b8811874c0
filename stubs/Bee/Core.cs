// Stand-in for the build backend library (Bee.Core): an eager backend that runs every action as soon as it is set up.
using System;
using System.Linq;
using Bee.TundraBackend;
using NiceIO;

namespace Bee.Core
{
    public enum DependencyKind
    {
        Default,
        UseResultDataOfProducerDirectly
    }

    public class CSharpActionContext
    {
        public NPath[] Targets { get; }

        public CSharpActionContext(NPath[] targets)
        {
            Targets = targets;
        }
    }

    /// <summary>
    /// Runs each action when it is set up, so that files the build program reads back at setup
    /// time exist by then. Every build reruns every action; there is no up-to-date check.
    /// </summary>
    public class Backend
    {
        public static Backend Current { get; set; }

        // Every action reruns on every build, so the way inputs are compared changes nothing.
        public void AddExtensionToBeScannedByHashInsteadOfTimeStamp(string[] extensions)
        {
        }

        static void PrepareTargets(NPath[] targetFiles, NPath[] targetDirectories)
        {
            foreach (var target in targetFiles)
            {
                target.Delete();
                target.Parent.CreateDirectory();
            }
            foreach (var directory in targetDirectories ?? new NPath[0])
                directory.Delete().CreateDirectory();
        }

        /// <summary>
        /// Runs a command line through the shell in the current directory. Where the arguments
        /// may go into a response file, they are written to one next to the first target.
        /// </summary>
        public void AddAction(string actionName, NPath[] targetFiles, NPath[] inputs, string executable, string[] commandLineArguments = null, bool supportResponseFile = false, bool allowUnexpectedOutput = false)
        {
            PrepareTargets(targetFiles, null);
            var command = executable;
            if (commandLineArguments != null && supportResponseFile)
            {
                var responseFile = new NPath(targetFiles[0] + ".rsp").WriteAllText(string.Join("\n", commandLineArguments));
                command += " @" + responseFile.InQuotes();
            }
            else if (commandLineArguments != null)
                command += " " + string.Join(" ", commandLineArguments);

            var result = CommandRunner.Run(command);
            if (result.ExitCode != 0)
                throw new Exception($"{actionName} failed with exit code {result.ExitCode}: {command}\n{result.Output}");
            if (!allowUnexpectedOutput && result.Output.Trim().Length > 0)
                throw new Exception($"{actionName} printed unexpected output: {command}\n{result.Output}");
        }

        public void AddCSharpAction(string actionName, NPath[] targetFiles, NPath[] inputs, Action<CSharpActionContext> method)
        {
            AddCSharpAction<object>(actionName, targetFiles, inputs, (context, arguments) => method(context), null);
        }

        public void AddCSharpAction<T>(string actionName, NPath[] targetFiles, NPath[] inputs, Action<CSharpActionContext, T> method, T arguments, NPath[] targetDirectories = null)
        {
            PrepareTargets(targetFiles, targetDirectories);
            try
            {
                method(new CSharpActionContext(targetFiles), arguments);
            }
            catch (Exception e)
            {
                throw new Exception($"{actionName} failed: {e.Message}", e);
            }
        }

        // Actions run when they are set up, so a producer has always run before its consumer.
        public void AddDependency(NPath from, NPath to, DependencyKind kind)
        {
        }

        public NPath SetupCopyFile(NPath target, NPath source)
        {
            AddCSharpAction($"Copy {source} -> {target}", new[] { target }, new[] { source }, context => source.Copy(target));
            return target;
        }
    }

    public class CopyTool
    {
        static readonly CopyTool s_Instance = new CopyTool();

        public static CopyTool Instance() => s_Instance;

        public NPath Setup(NPath destination, NPath source) => Backend.Current.SetupCopyFile(destination, source);
    }

    public static class TextFile
    {
        public static NPath Setup(NPath path, string contents)
        {
            Backend.Current.AddCSharpAction($"WriteText {path}", new[] { path }, new NPath[0], context => path.WriteAllText(contents));
            return path;
        }
    }

    public static class HostPlatform
    {
        public static bool IsWindows => OperatingSystem.IsWindows();
    }

    public static class ZipArchiveContents
    {
        public enum Compression
        {
            Uncompressed,
            Compressed
        }
    }

    public abstract class Architecture
    {
        public static Architecture Armv7 { get; } = new ARMv7Architecture();
        public static Architecture Arm64 { get; } = new Arm64Architecture();
        public static Architecture x86 { get; } = new x86Architecture();
        public static Architecture x64 { get; } = new x64Architecture();

        /// <summary>
        /// The name that the IL-to-C++ converter takes for this architecture.
        /// </summary>
        public abstract string DisplayName { get; }
    }

    public class ARMv7Architecture : Architecture
    {
        public override string DisplayName => "armv7";
    }

    public class Arm64Architecture : Architecture
    {
        public override string DisplayName => "arm64";
    }

    public class x86Architecture : Architecture
    {
        public override string DisplayName => "x86";
    }

    public class x64Architecture : Architecture
    {
        public override string DisplayName => "x64";
    }
}
