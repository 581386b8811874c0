/*
 * Holds the Clang path and tools keyed by ABI string; GetABITools throws KeyNotFoundException when
 * the device's ABI has no entry.
 */
using System.Collections.Generic;
using Unity.Android.Types;

namespace AndroidPlayerBuildProgram.Data
{
    public class AndroidSharedLibraryConfiguration
    {
        public string ClangPath;
        public Dictionary<string, ABITools> ToolsByABI;

        public ABITools GetABITools(AndroidTargetDeviceType deviceType) => ToolsByABI[deviceType.ABI];
    }
}
