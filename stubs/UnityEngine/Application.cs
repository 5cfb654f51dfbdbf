// Stand-in for the Unity engine: Application, as a Linux desktop player.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public delegate void LowMemoryCallback();

        private static string dataRoot;
        private static int mainThreadId = Thread.CurrentThread.ManagedThreadId;
        private static readonly ConcurrentQueue<(string, string, LogType)> offThreadLogs = new ConcurrentQueue<(string, string, LogType)>();

        public static event LogCallback logMessageReceived;
        // A desktop player is never told that memory runs low.
        public static event LowMemoryCallback lowMemory { add { } remove { } }
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;

        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isMobilePlatform => false;
        public static bool isEditor => false;
        public static bool isFocused { get; internal set; } = true;
        public static string absoluteURL => "";
        public static string version { get; internal set; } = "1.0";
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>
        /// Unity maps many system languages, but this stub maps only the UI culture's two-letter
        /// codes de and en, and any other code, such as fr, gives Unknown.
        /// </summary>
        public static SystemLanguage systemLanguage
        {
            get
            {
                switch (System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
                {
                    case "de": return SystemLanguage.German;
                    case "en": return SystemLanguage.English;
                    default: return SystemLanguage.Unknown;
                }
            }
        }

        // Beside the game assembly, as a built player's data folder is beside its executable.
        public static string dataPath => Path.Combine(GameFolder, "Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        public static string persistentDataPath => Folder("Data");
        public static string temporaryCachePath => Folder("Cache");

        internal static string GameFolder { get; set; } = AppContext.BaseDirectory.TrimEnd('/', '\\');

        /// <summary>
        /// Unity on Linux keeps persistent data under .config/unity3d, but here both folders sit
        /// under SELBEVAN_DATA, else XDG_DATA_HOME/Selbevan, else ~/.local/share/Selbevan, and the
        /// root is fixed on the first call.
        /// </summary>
        private static string Folder(string name)
        {
            if (dataRoot == null)
            {
                string root = Environment.GetEnvironmentVariable("SELBEVAN_DATA");
                if (string.IsNullOrEmpty(root))
                {
                    string share = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                    if (string.IsNullOrEmpty(share)) share = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
                    root = Path.Combine(share, "Selbevan");
                }
                dataRoot = Path.GetFullPath(root);
            }
            string path = Path.Combine(dataRoot, name);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Unity opens the address with the system's handler, but this stub only writes it to
        /// standard output.
        /// </summary>
        public static void OpenURL(string url) => Console.Out.WriteLine("[OpenURL] " + url);

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode) => EngineHost.RequestQuit(exitCode);

        internal static void MarkMainThread() => mainThreadId = Thread.CurrentThread.ManagedThreadId;

        internal static bool AskToQuit()
        {
            var handlers = wantsToQuit;
            if (handlers == null) return true;
            bool allow = true;
            foreach (Func<bool> h in handlers.GetInvocationList())
            {
                try
                {
                    if (!h()) allow = false;
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return allow;
        }

        internal static void RaiseQuitting()
        {
            try
            {
                quitting?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        // Messages logged off the main thread reach logMessageReceived at the next frame, as in Unity.
        internal static void Report(string message, string stackTrace, LogType type)
        {
            if (Thread.CurrentThread.ManagedThreadId != mainThreadId)
            {
                offThreadLogs.Enqueue((message, stackTrace, type));
                return;
            }
            Deliver(message, stackTrace, type);
        }

        internal static void DeliverQueuedLogs()
        {
            while (offThreadLogs.TryDequeue(out var log)) Deliver(log.Item1, log.Item2, log.Item3);
        }

        [ThreadStatic] private static bool delivering;

        private static void Deliver(string message, string stackTrace, LogType type)
        {
            if (delivering) return;
            delivering = true;
            try
            {
                logMessageReceived?.Invoke(message, stackTrace, type);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
            }
            finally
            {
                delivering = false;
            }
        }

        /// <summary>
        /// Unity reads version from the player settings, but here it is the assembly's
        /// informational version cut at the first plus, so 1.2.3+abc gives 1.2.3.
        /// </summary>
        internal static void SetVersion(Assembly game)
        {
            var info = game.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrEmpty(info)) version = info.Split('+')[0];
            if (!string.IsNullOrEmpty(game.Location)) GameFolder = Path.GetDirectoryName(game.Location);
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WebGLPlayer = 17
    }

    public enum SystemLanguage
    {
        English = 10,
        German = 15,
        Unknown = 43
    }
}
