/*
 * Registers a Bee C# action that copies a source file into a target directory, cutting it into
 * numbered pieces when it reaches the size threshold. Setup declares the target directory rather
 * than individual target files and returns a file list from FilesHelper, using a dummy name
 * derived from the source. When the action executes, Run copies small files whole and streams
 * larger ones into .splitN pieces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bee.Core;
using NiceIO;
using PlayerBuildProgramLibrary;

namespace AndroidPlayerBuildProgram.Actions
{
    /// <summary>
    /// Takes a file and splits it into 1 MB chunks.
    /// It then return an array of the generated files paths
    /// </summary>
    class SplitFile
    {
        internal class Arguments
        {
            public string SourceFile;
            public string TargetDirectory;
        }

        /// <summary>
        /// 1,048,576 bytes. A file of exactly this size is split, producing a single piece named
        /// .split0.
        /// </summary>
        private const int SizeThreshold = 1024 * 1024;

        public static NPath[] Setup(
            NPath targetDir,
            NPath sourceFile)
        {
            Backend.Current.AddCSharpAction(
                "SplitFile",
                Array.Empty<NPath>(),
                new[] { sourceFile },
                Run,
                new Arguments()
                {
                    SourceFile = sourceFile.ToString(),
                    TargetDirectory = targetDir.ToString()
                },
                targetDirectories: new[] { targetDir });

            // The list reflects the directory's contents at the time Setup runs, not what Run
            // later writes.
            return FilesHelper.FilesIfNotEmptyOrDummy(targetDir, false, "*", $"dummy_{sourceFile.FileName}");
        }

        /// <summary>
        /// A splitNr of -1 keeps the plain name. For example, lib.so becomes dir/lib.so, while
        /// piece 2 becomes dir/lib.so.split2.
        /// </summary>
        private static string GeneratePath(NPath targetDirectory, NPath sourceFile, long splitNr = -1)
        {
            if (splitNr == -1)
                return $"{targetDirectory}/{sourceFile.FileName}";

            return $"{targetDirectory}/{sourceFile.FileName}.split{splitNr}";
        }

        public static void Run(CSharpActionContext context, Arguments arguments)
        {
            var buffer = new byte[SizeThreshold];

            NPath targetDir = arguments.TargetDirectory;
            NPath sourceFile = arguments.SourceFile;

            var fileSize = sourceFile.GetFileSize();
            if (fileSize < SizeThreshold)
            {
                var targetName = GeneratePath(targetDir, sourceFile);
                System.IO.File.Copy(sourceFile.ToString(), targetName);
                // Stamps the copy with the current time instead of any time carried over by the
                // copy.
                System.IO.File.SetLastWriteTimeUtc(targetName, DateTime.UtcNow);
            }
            else
            {
                using (var inputStream = System.IO.File.OpenRead(sourceFile.ToString()))
                {
                    long left = fileSize;

                    // For 2,621,440 bytes, left goes 2,621,440, then 1,572,864, then 524,288,
                    // giving pieces 0 and 1 of 1,048,576 bytes and piece 2 of 524,288 bytes.
                    for (long fileNumber = 0; left > 0; left -= SizeThreshold, fileNumber++)
                    {
                        long toWrite = Math.Min(left, SizeThreshold);
                        using (var writeStream = System.IO.File.Create(GeneratePath(targetDir, sourceFile, fileNumber)))
                        {
                            // Because the buffer equals SizeThreshold and toWrite never exceeds
                            // it, this loop runs once per piece.
                            for (long toWriteLeft = toWrite; toWriteLeft > 0; toWriteLeft -= buffer.Length)
                            {
                                int read = (int)Math.Min(toWriteLeft, buffer.Length);
                                inputStream.Read(buffer, 0, read);
                                writeStream.Write(buffer, 0, read);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same threshold and numbering as Run, so the names match what Run writes.
        /// </summary>
        private static NPath[] GetTargetFiles(
            NPath targetDir,
            NPath sourceFile)
        {
            var fileSize = sourceFile.GetFileSize();
            if (fileSize < SizeThreshold)
            {
                return new[] { GeneratePath(targetDir, sourceFile).ToNPath(), };
            }

            var targetFiles = new List<NPath>();
            for (long left = fileSize, fileNumber = 0; left > 0; left -= SizeThreshold, fileNumber++)
                targetFiles.Add(GeneratePath(targetDir, sourceFile, fileNumber));

            return targetFiles.ToArray();
        }
    }
}
