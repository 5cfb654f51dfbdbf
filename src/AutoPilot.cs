/*
 * Holds state for a Unity MonoBehaviour: a focused id, hit and log counters, flags, file paths and
 * object references, none of which is given an initializer here.
 */
using UnityEngine;

namespace Selbevan.Client
{
    public partial class AutoPilot : MonoBehaviour
    {
        // ------------------------------------------------------------------
        // Target focus tracking.
        // ------------------------------------------------------------------
        ulong focusId;

        bool failed;
        /// <summary>
        /// All int counters here start at zero as C# field defaults.
        /// </summary>
        int hitsDealt;
        int hitsTaken;
        int logEntries;

        int hitsOnFocusByOthers;
        int ownHitsOnFocus;
        int focusLostToOthers;

        // ------------------------------------------------------------------
        // Screenshot folder.
        // ------------------------------------------------------------------
        string shotDir;
        string reportPath;
        /// <summary>
        /// Both references stay null until assigned.
        /// </summary>
        SelbevanApp app;
        GameSession session;
        bool consoleHooked;

        bool plainPilot;
        int playDeaths;
    }
}
