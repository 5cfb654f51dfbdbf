using System;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.CrashReportHandler;
using UnityEngine.Analytics;
using UnityEngine.Networking;
using Unity.Services.Core;
using UnityEngine.UnityConsent;

namespace Selbevan.Client
{
    [Serializable]
    public class RememberedLogin
    {
        public string server     = "";
        public string username   = "";
        public string displayName = "";
        public string factionId  = "";
        public string factionColor = "";   // "#rrggbb" — drawn on the ship before assets load
        public string shipSprite = "";     // ship_light / ship_medium / ship_heavy / anvil / paladin
        public string session    = "";
        public int    level;

        // Separate world-test logins use their own slot; local logins are unaffected (v0.6.42).
        public static string Suffix = "";
        /// <summary>
        /// The slot name is rebuilt on every call, so Suffix must be set before the first Load or
        /// Save. Changing it later makes every call read and write a different slot.
        /// </summary>
        static string Key => "login.remembered" + Suffix;

        public static RememberedLogin Load()
        {
            string json = PlayerPrefs.GetString(Key, "");
            // A missing key and an empty stored string both mean there is no remembered login.
            if (json.Length == 0) return null;
            try
            {
                var saved = JsonUtility.FromJson<RememberedLogin>(json);
                // A record without a username counts as absent, and so does JSON that fails to
                // parse.
                return (saved != null && !string.IsNullOrEmpty(saved.username)) ? saved : null;
            }
            catch (Exception) { return null; }
        }

        public void Save()
        {
            PlayerPrefs.SetString(Key, JsonUtility.ToJson(this));
            // Write to disk now, so the entry survives even if the process ends without a normal
            // quit.
            PlayerPrefs.Save();
        }

        public static void ForgetAll()
        {
            PlayerPrefs.DeleteKey(Key);
            PlayerPrefs.Save();
        }

        /// Logout: drop only the session token; the server address, username and ship stay.
        public static void ForgetSession()
        {
            // Because this goes through Load, an entry with no username is left untouched rather
            // than rewritten.
            var saved = Load();
            if (saved == null) return;
            saved.session = "";
            saved.Save();
        }
    }

    // ---- Privacy / telemetry (v0.6.47) ----------------------------------------------
    // Crash reports and anonymous statistics are opt-in, asked once, changeable from
    // Settings. Two independent choices.
    //
    // Both default to "not decided" here, so no machine acquires an identifier, opens a
    // path to Unity, or sends a report before the player has been shown the choice.
    public static class Telemetry
    {
        const string CrashKey = "privacy.crash";
        const string StatsKey = "privacy.stats";

        public const bool CrashBuilt = true;

        /// Fires whenever the choice changes, so the running session can switch telemetry
        /// on or off without a restart.
        public static event Action Changed;

        /// <summary>
        /// In editor and scripted test runs the prompt is never shown, and neither kind of
        /// telemetry is switched on, whatever is stored.
        /// </summary>
        static bool Silent =>
            Application.isEditor
            || SelbevanApp.HasArg("-autopilot") || SelbevanApp.HasArg("-probe")
            || SelbevanApp.HasArg("-shopmock");

        /// Whether the player has answered the prompt yet.
        public static bool Asked => PlayerPrefs.HasKey(CrashKey) && PlayerPrefs.HasKey(StatsKey);

        /// True when the prompt should be shown. Test runs never see it.
        public static bool Due => !Asked && !Silent;

        /// <summary>
        /// An unanswered choice reads as 0, so both stay off until Set writes them.
        /// </summary>
        public static bool Crash => PlayerPrefs.GetInt(CrashKey, 0) == 1;
        public static bool Stats => PlayerPrefs.GetInt(StatsKey, 0) == 1;

        public static void Set(bool crash, bool stats)
        {
            // Both keys are always written together, which is what makes Asked turn true.
            PlayerPrefs.SetInt(CrashKey, crash ? 1 : 0);
            PlayerPrefs.SetInt(StatsKey, stats ? 1 : 0);
            PlayerPrefs.Save();
            // Apply runs before Changed fires, so listeners see telemetry already switched.
            Apply();
            Changed?.Invoke();
        }

        /// Before anything initialises — including the Unity Gaming Services instance
        /// MainMenu starts at boot. Exceptions thrown in that window must still be
        /// captured, or they land on the platform anyway with no consent in place.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Early()
        {
            // This only sets flags. Services are started later, from Apply.
            CrashReportHandler.enableCaptureExceptions = Crash && !Silent;

            bool s = Stats && !Silent;
            Analytics.initializeOnStartup    = s;
            Analytics.enabled                = s;
            Analytics.deviceStatsEnabled     = s;
            Consent(s);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Apply()
        {
            bool crash = Crash && !Silent;
            bool stats = Stats && !Silent;

            CrashReportHandler.enableCaptureExceptions = crash;
            if (crash)
            {
                CrashReportHandler.SetUserMetadata("channel", SelbevanApp.Channel);
                CrashReportHandler.SetUserMetadata("version", Application.version);
            }
            // Proves a crash report actually reaches Unity end to end.
            if (crash && SelbevanApp.HasArg("-crashtest"))
                Debug.LogException(new System.Exception("crash report test " + Application.version));

            Analytics.enabled            = stats;
            Analytics.deviceStatsEnabled = stats;

            // StartStats is not awaited, and its own catch keeps a failed start from escaping.
            if (stats) StartStats();
            else if (UnityServices.State == ServicesInitializationState.Initialized)
                // Services are already up and the player has declined: say so explicitly
                // rather than leaving whatever the previous run set.
                Consent(false);
        }

        static async Task StartStats()
        {
            try
            {
                if (UnityServices.State == ServicesInitializationState.Uninitialized)
                    await UnityServices.InitializeAsync();
                // The stored choice is read again after the await, so a Set made during
                // initialisation wins.
                if (UnityServices.State == ServicesInitializationState.Initialized)
                    Consent(Stats);
            }
            catch (Exception e) { Debug.Log("[telemetry] statistics not started: " + e.Message); }
        }

        static void Consent(bool granted)
        {
            EndUserConsent.SetConsentState(new ConsentState
            {
                // Ads intent stays declined: nothing here shows advertising.
                AnalyticsIntent = granted ? ConsentStatus.Granted : ConsentStatus.Denied,
                AdsIntent       = ConsentStatus.Denied,
            });
        }
    }
}
