using System.Collections.Generic;
using UnityEngine;

namespace Selbevan.Client
{
    /// <summary>
    /// Sends the client's errors and exceptions to the server, once per distinct message and at
    /// most a few per run, and only when the player agreed to crash reports.
    /// </summary>
    public static class ClientErrorReporter
    {
        private const int MaxReports = 10;

        private static ApiClient api;
        private static bool hooked;
        private static int sent;
        private static readonly HashSet<string> seen = new HashSet<string>();

        /// <summary>Reports go to this client's server; a later call switches the server.</summary>
        public static void Install(ApiClient client)
        {
            api = client;
            if (hooked) return;
            hooked = true;
            Application.logMessageReceived += OnLog;
        }

        private static void OnLog(string message, string stack, LogType type)
        {
            if (type != LogType.Exception && type != LogType.Error && type != LogType.Assert) return;
            if (api == null || !Telemetry.Crash || sent >= MaxReports || !seen.Add(message ?? "")) return;
            sent++;
            _ = api.PostJson("/api/client-errors", ApiClient.Json("type", type.ToString(), "message", message ?? "",
                "stack", stack ?? "", "version", Application.version ?? "", "platform", Application.platform.ToString()));
        }
    }
}
