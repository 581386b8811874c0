// Stand-in for the backend's build tool helpers (Bee.BuildTools): slash conversion of path strings.
namespace Bee.BuildTools
{
    public static class SlashExtensions
    {
        public static string ForwardSlashes(this string path) => path.Replace('\\', '/');
        public static string BackwardsSlashes(this string path) => path.Replace('/', '\\');
    }
}
