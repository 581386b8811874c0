// Stand-in for the backend's helper library (Bee.Tools).
namespace Bee.Tools
{
    public static class EnumerableExtensions
    {
        public static string InQuotes(this string value) => "\"" + value + "\"";
    }
}
