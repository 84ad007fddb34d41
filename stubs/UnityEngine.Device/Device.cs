// Stand-in for UnityEngine.Device: the device-simulator-aware Application, forwarding to the UnityEngine one.
namespace UnityEngine.Device
{
    public static class Application
    {
        public static bool isMobilePlatform => UnityEngine.Application.isMobilePlatform;
    }
}
