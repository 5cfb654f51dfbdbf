// Stand-in for the Unity engine: analytics, crash reports, consent and game services, which send nothing.
using System.Threading.Tasks;

namespace UnityEngine.Analytics
{
    /// <summary>
    /// Settings, metadata and consent are only stored here, where Unity would send them on.
    /// </summary>
    public static class Analytics
    {
        public static bool initializeOnStartup { get; set; }
        public static bool enabled { get; set; }
        public static bool deviceStatsEnabled { get; set; }
    }
}

namespace UnityEngine.CrashReportHandler
{
    public static class CrashReportHandler
    {
        private static readonly System.Collections.Generic.Dictionary<string, string> metadata = new System.Collections.Generic.Dictionary<string, string>();

        public static bool enableCaptureExceptions { get; set; } = true;

        public static void SetUserMetadata(string key, string value)
        {
            if (value == null) metadata.Remove(key);
            else metadata[key] = value;
        }
    }
}

namespace UnityEngine.UnityConsent
{
    public static class EndUserConsent
    {
        private static ConsentState state;

        public static void SetConsentState(ConsentState consentState) => state = consentState;
    }

    public struct ConsentState
    {
        public ConsentStatus AnalyticsIntent;
        public ConsentStatus AdsIntent;
    }

    public enum ConsentStatus
    {
        Unknown = 0,
        Granted = 1,
        Denied = 2
    }
}

namespace Unity.Services.Core
{
    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; } = ServicesInitializationState.Uninitialized;

        public static Task InitializeAsync()
        {
            // Becomes Initialized at once and never passes through Initializing, with no call to
            // Unity's servers.
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }
    }

    public enum ServicesInitializationState
    {
        Uninitialized = 0,
        Initializing = 1,
        Initialized = 2
    }
}
