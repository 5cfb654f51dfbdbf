// Stand-in for the Unity engine: system and quality settings, screen capture and the clipboard of a player without a GPU.
using System;

namespace UnityEngine
{
    /// <summary>
    /// The operating system always reads Linux and captures save nothing; Unity reports the real
    /// host and writes images.
    /// </summary>
    public static class SystemInfo
    {
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static int graphicsMemorySize => 0;
        public static string graphicsDeviceName => "Null Device";
        public static string deviceModel => Environment.MachineName;
        public static OperatingSystemFamily operatingSystemFamily => OperatingSystemFamily.Linux;
    }

    public enum OperatingSystemFamily
    {
        Other = 0,
        MacOSX = 1,
        Windows = 2,
        Linux = 3
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int globalTextureMipmapLimit { get; set; }
    }

    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) { }

        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture) { }
    }

    public class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}
