// Stand-in for the shared player build library's file helpers (PlayerBuildProgramLibrary): copies set up on the backend.
using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using NiceIO;

namespace PlayerBuildProgramLibrary
{
    public static class FilesHelper
    {
        public static NPath SetupCopyFile(NPath target, NPath source) => Backend.Current.SetupCopyFile(target, source);

        public static IEnumerable<NPath> SetupCopyOfExistingFilesInDirectory(NPath destinationDir, NPath sourceDir, Func<NPath, bool> filter = null)
        {
            return sourceDir.Files(true).Where(f => filter == null || filter(f))
                .Select(f => SetupCopyFile(destinationDir.Combine(f.RelativeTo(sourceDir)), f)).ToList();
        }

        /// <summary>
        /// The source folder is filled by an action; the backend has run it by the time this is set up.
        /// </summary>
        public static IEnumerable<NPath> SetupCopyOfGeneratedFilesInDirectory(NPath destinationDir, NPath sourceDir) => SetupCopyOfExistingFilesInDirectory(destinationDir, sourceDir);

        public static NPath[] FilesIfNotEmptyOrDummy(NPath directory, bool recurse, string filter, string dummyFileName)
        {
            var files = directory.Files(filter, recurse);
            return files.Length > 0 ? files : new[] { directory.Combine(dummyFileName) };
        }
    }
}
