/*
 * Maps Bee toolchain architectures to Android device types and architecture values, and schedules
 * 7-Zip runs as build actions. Both lookups handle only ARMv7, ARM64, x86 and x64 and throw for
 * anything else, so callers get a value or an exception, never null. Setup7zInvocations joins all
 * 7-Zip commands into a single shell command line that runs them in order inside one working
 * directory.
 */
using System;
using System.Linq;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.TundraBackend;
using NiceIO;
using Unity.Android.Types;
using Bee.Tools;

namespace AndroidPlayerBuildProgram
{
    static class AndroidUtils
    {
        internal static AndroidTargetDeviceType GetAndroidTargetDeviceType(this ToolChain toolChain)
        {
            // The device type is the first entry in AndroidTargetDeviceType.All whose
            // TargetArchitecture matches the toolchain's architecture.
            var all = AndroidTargetDeviceType.All;
            AndroidTargetDeviceType device = null;
            if (toolChain.Architecture is ARMv7Architecture)
            {
                device = all.FirstOrDefault(d => d.TargetArchitecture == AndroidArchitecture.ARMv7);
            }
            else if (toolChain.Architecture is Arm64Architecture)
            {
                device = all.FirstOrDefault(d => d.TargetArchitecture == AndroidArchitecture.ARM64);
            }
            else if (toolChain.Architecture is x86Architecture)
            {
                device = all.FirstOrDefault(d => d.TargetArchitecture == AndroidArchitecture.X86);
            }
            else if (toolChain.Architecture is x64Architecture)
            {
                device = all.FirstOrDefault(d => d.TargetArchitecture == AndroidArchitecture.X86_64);
            }

            // This is reached when the architecture is not one of the four handled kinds, or when
            // All has no entry for it; the message lists the architectures All does offer,
            // separated by commas.
            if (device == null)
            {
                var availableArchitectures = string.Join(",", all.Select(d => d.TargetArchitecture));
                throw new Exception("Couldn't resolve android device type from toolchain '" + toolChain.Architecture.DisplayName + "', available device types '" + availableArchitectures + "'");
            }

            return device;
        }

        /// <summary>
        /// Uses the same mapping as GetAndroidTargetDeviceType but returns the architecture value
        /// directly, without consulting the device table.
        /// </summary>
        internal static AndroidArchitecture GetAndroidArchitecture(Architecture architecture)
        {
            if (architecture is ARMv7Architecture)
            {
                return AndroidArchitecture.ARMv7;
            }

            if (architecture is Arm64Architecture)
            {
                return AndroidArchitecture.ARM64;
            }

            if (architecture is x86Architecture)
            {
                return AndroidArchitecture.X86;
            }

            if (architecture is x64Architecture)
            {
                return AndroidArchitecture.X86_64;
            }

            throw new Exception("Couldn't resolve android architecture from Bee architecture '" + architecture.DisplayName + "'");
        }

        /// <summary>
        /// Setup7zInvocations: Call 7Zip
        /// </summary>
        /// <param name="sevenZipPath"> Path to 7zip binary (executable) </param>
        /// <param name="workingDirectory"> Folder whose content that we want to compress </param>
        /// <param name="commands"> Commands that needs to call 7zip with. Order matters. 7zip will be called over and over with this commands </param>
        /// <param name="targetFiles"> Output files </param>
        /// <param name="inputFiles"> Input files </param>
        internal static void Setup7zInvocations(NPath sevenZipPath, NPath workingDirectory, string[] commands, NPath[] targetFiles, NPath[] inputFiles)
        {
            // The path is quoted with forward slashes, and a null result becomes an empty string.
            var sevenZipExe = sevenZipPath.InQuotesResolved(SlashMode.Forward) ?? "";
            var command = "";

            // Adds chmod +x is we are not running in Windows
            if (!HostPlatform.IsWindows)
            {
                // The binary is marked executable before any command uses it on non-Windows hosts.
                command = "chmod +x " + sevenZipExe + " && ";
            }

            // Each command runs from the absolute working directory, so relative paths in the
            // commands resolve against it. Because the steps are joined with &&, the chain stops
            // at the first step that fails.
            command = command + "cd " + workingDirectory.MakeAbsolute().InQuotes(SlashMode.Forward) + " && ";
            // For commands {"a x.7z", "t x.7z"} on Windows, the line becomes cd "dir" && <7z> a
            // x.7z && <7z> t x.7z. The check below keeps a trailing && off the last command.
            for (int i = 0; i < commands.Length; ++i)
            {
                command = command + sevenZipExe + " " + commands[i];
                if (i + 1 != commands.Length)
                    command += " && ";
            }
            // The 7-Zip binary is appended to inputFiles, so it is tracked as an input like the
            // other files.
            Backend.Current.AddAction(
                $"Zipping {workingDirectory} ->",
                targetFiles,
                inputFiles.Concat(new[] { sevenZipPath }).ToArray(),
                command,
                allowUnexpectedOutput: true);
        }
    }
}
