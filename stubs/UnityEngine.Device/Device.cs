// Stand-in for UnityEngine.Device: the device-simulator-aware Application, Screen and SystemInfo, forwarding to the UnityEngine ones.
namespace UnityEngine.Device
{
    public static class Application
    {
        public static bool isMobilePlatform => UnityEngine.Application.isMobilePlatform;
        public static RuntimePlatform platform => UnityEngine.Application.platform;
    }

    public static class Screen
    {
        public static int width => UnityEngine.Screen.width;
        public static int height => UnityEngine.Screen.height;
        public static float dpi => UnityEngine.Screen.dpi;
        public static Rect safeArea => UnityEngine.Screen.safeArea;
        public static ScreenOrientation orientation { get => UnityEngine.Screen.orientation; set => UnityEngine.Screen.orientation = value; }
        public static bool fullScreen { get => UnityEngine.Screen.fullScreen; set => UnityEngine.Screen.fullScreen = value; }
    }

    public static class SystemInfo
    {
        public static DeviceType deviceType => UnityEngine.SystemInfo.deviceType;
    }
}
