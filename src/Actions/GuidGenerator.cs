/*
 * Registers a Bee C# action that writes a freshly generated random GUID string into one target
 * file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using NiceIO;

namespace AndroidPlayerBuildProgram.Actions
{
    internal class GuidGenerator
    {
        public static void Run(CSharpActionContext context)
        {
            // Targets[0] is the single file passed to Setup, and each run overwrites it with a new
            // value.
            context.Targets[0].WriteAllText(Guid.NewGuid().ToString());
        }

        public static NPath Setup(NPath targetFile, IEnumerable<NPath> inputFiles)
        {
            Backend.Current.AddCSharpAction("GuidGenerator", new NPath[] { targetFile}, inputFiles.ToArray(),
                Run);

            return targetFile;
        }
    }
}
