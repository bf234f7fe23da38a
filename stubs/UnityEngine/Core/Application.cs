// Stand-in for the Unity engine: Application, Screen, GUIUtility and their enums.
using System;
using System.IO;
using System.Net.NetworkInformation;

namespace UnityEngine
{
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }

    public static partial class Application
    {
        static string s_PersistentDataPath;

        /// <summary>The data folder (default ./PlayerData); the stand-in player and the tests set it.</summary>
        public static string persistentDataPath
        {
            get
            {
                s_PersistentDataPath ??= Path.GetFullPath("PlayerData");
                Directory.CreateDirectory(s_PersistentDataPath);
                return s_PersistentDataPath;
            }
            // This stub accepts a new data folder, unlike Unity, where persistentDataPath is
            // read-only.
            set => s_PersistentDataPath = Path.GetFullPath(value);
        }

        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        /// <summary>
        /// This stub always reports a desktop platform, while Unity returns true on mobile devices.
        /// </summary>
        public static bool isMobilePlatform => false;
        public static NetworkReachability internetReachability =>
            NetworkInterface.GetIsNetworkAvailable() ? NetworkReachability.ReachableViaLocalAreaNetwork : NetworkReachability.NotReachable;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>No browser here: the address is logged.</summary>
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);

        public static void Quit() => PlayerLoop.Quit();
    }

    /// <summary>
    /// The window: 1920 x 1080 windowed at the first start. What SetResolution sets is kept across
    /// starts, as the Unity player keeps its window, in PlayerPrefs (saved at once).
    /// </summary>
    public static partial class Screen
    {
        static int? s_Width, s_Height, s_Mode;

        public static int width => s_Width ??= PlayerPrefs.GetInt("screen_width", 1920);
        public static int height => s_Height ??= PlayerPrefs.GetInt("screen_height", 1080);
        public static float dpi { get; set; } = 96f;
        public static Rect safeArea => new Rect(0f, 0f, width, height);
        public static bool fullScreen => fullScreenMode != FullScreenMode.Windowed;
        public static FullScreenMode fullScreenMode => (FullScreenMode)(s_Mode ??= PlayerPrefs.GetInt("screen_mode", (int)FullScreenMode.Windowed));
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            PlayerPrefs.SetInt("screen_width", width);
            PlayerPrefs.SetInt("screen_height", height);
            PlayerPrefs.SetInt("screen_mode", (int)fullscreenMode);
            PlayerPrefs.Save();
            s_Width = s_Height = s_Mode = null;
        }
    }

    public class GUIUtility
    {
        /// <summary>
        /// This stub keeps the copy buffer as an in-memory string, while Unity reads and writes the
        /// system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}
