/*
 * Two tool paths for one ABI, looked up through AndroidSharedLibraryConfiguration.GetABITools.
 */
namespace AndroidPlayerBuildProgram.Data
{
    public class ABITools
    {
        public string ObjCopyPath;
        public string StripPath;
    }
}
