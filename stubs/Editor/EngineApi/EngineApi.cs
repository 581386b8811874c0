// Stand-in for the engine's scripting API: only the types and members that the sample's game script calls.
namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public class WebCamTexture
    {
        public void Play()
        {
        }
    }

    public static class Input
    {
        public static int touchCount => 0;
    }

    public static class Handheld
    {
        public static void Vibrate()
        {
        }
    }
}
