using System;
using System.Linq;

namespace AndroidPlayerBuildProgram
{
    static class Program
    {
        /// <summary>
        /// args[0] is the input data file and args[1] the output data file; relative paths are
        /// relative to the current directory, the game project's folder.
        /// </summary>
        static int Main(string[] args)
        {
            try
            {
                var program = new AndroidPlayerBuildProgram(args);
                program.SetupPlayerBuild().ToList();
                program.CreateOutputData();
                program.WriteOutputData();
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
