// Stand-in for the backend's command execution (Bee.TundraBackend): runs one command line through /bin/sh.
using System.Diagnostics;

namespace Bee.TundraBackend
{
    public static class CommandRunner
    {
        public class Result
        {
            public int ExitCode;
            public string Output;
        }

        public static Result Run(string command)
        {
            var startInfo = new ProcessStartInfo("/bin/sh", new[] { "-c", command });
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            using (var process = Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new Result { ExitCode = process.ExitCode, Output = output + error.Result };
            }
        }
    }
}
