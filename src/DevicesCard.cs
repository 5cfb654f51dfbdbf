/*
 * Renders the account's sign-in sessions, each with a revoke button, together with a link to the
 * data export. Show draws at once from cached state, then reloads unless a list was fetched less
 * than 15 seconds ago. Load and Revoke are async void: they call session.Api, return to the main
 * thread, set the shared fields devices, notice and unavailable, and Draw rebuilds Root from
 * scratch. When the server refuses the list for a demo account or answers not-found, the card
 * draws nothing.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// The Privacy panel's sign-in devices and the data export, in one card. Both answer the
    /// same question — what does my account look like here — so they sit together instead of
    /// two cards with nothing between them.
    ///
    /// The server decides what this list is: a demo account has no devices endpoint at all,
    /// and the card simply does not appear until it has been claimed.
    /// </summary>
    public sealed class DevicesCard
    {
        public readonly VisualElement Root = new VisualElement();
        /// <summary>
        /// Message shown at the top of the list; an empty string means none, and noticeIsError
        /// picks danger or success styling.
        /// </summary>
        private string notice = "";
        private bool noticeIsError;
        /// <summary>
        /// Starts far in the past so that the age check fails on the first Show.
        /// </summary>
        private float loadedAt = -100f;
        private bool loading;
        /// <summary>
        /// Set when the list endpoint is refused; Draw then leaves Root empty.
        /// </summary>
        private bool unavailable;
        private ApiClient.DeviceSession[] devices;
        private readonly GameSession session;

        public DevicesCard(GameSession session)
        {
            this.session = session;
        }

        public void Show()
        {
            Draw();
            // Only reuses a list that has actually loaded; for example, a load started at t=0 is
            // reused at t=10 but refetched at t=20.
            if (Time.unscaledTime - loadedAt < 15f && devices != null)
            {
                return;
            }
            // Show clears the notice before a reload, while Revoke calls Load directly and so
            // keeps its result message.
            notice = "";
            Load();
        }

        private async void Load()
        {
            // Overlapping calls are dropped, including the reload Revoke requests while a load is
            // running.
            if (loading)
            {
                return;
            }
            loading = true;
            // Stamped when the load starts, not when it finishes, so a slow or failed request
            // still starts the 15-second window.
            loadedAt = Time.unscaledTime;
            try
            {
                ApiClient.DeviceSession[] list = await session.Api.DeviceList();
                await Awaiters.MainThread;
                devices = list;
                unavailable = false;
            }
            catch (ApiException e)
            {
                await Awaiters.MainThread;
                // A demo account is hidden behind the generic not-found so its
                // existence is not revealed; either way there is nothing to manage.
                unavailable = e.Code == "DEMO_NOT_ALLOWED" || e.Status == 404;
                // Other errors keep any earlier list and show a notice instead.
                if (!unavailable)
                {
                    Say(e);
                }
            }
            loading = false;
            Draw();
        }

        private async void Revoke(long id)
        {
            try
            {
                // The revoke-others button passes 0 as the id; the returned count fills the
                // success message.
                int ended = await session.Api.RevokeDevices(id);
                await Awaiters.MainThread;
                notice = I18n.T("ui.devices.revoked", ("count", ended));
                noticeIsError = false;
            }
            catch (ApiException e)
            {
                await Awaiters.MainThread;
                Say(e);
            }
            // Reloads after both success and failure, so the list reflects what the server kept.
            Load();
        }

        private void Say(ApiException e)
        {
            // Network failures get the connection-lost text; every other code goes through the API
            // error table.
            notice = e.Code == "NETWORK_ERROR" ? I18n.T("hud.connectionLost") : I18n.ApiError(e.Code);
            noticeIsError = true;
        }

        private void Draw()
        {
            // Each draw starts from an empty Root.
            Root.Clear();
            if (unavailable)
            {
                return;
            }

            Ui.In(K.Section(I18n.T("ui.devices.title"), false), Root);
            VisualElement list = Ui.In(K.Card("mb-8"), Root);
            if (notice.Length > 0)
            {
                Ui.In(Ui.Cls(K.Notice(noticeIsError ? K.NoticeTone.Danger : K.NoticeTone.Success, notice), "mb-8"), list);
            }
            // The list stays null until a first successful load, so the loading text remains after
            // a failed first load.
            if (devices == null)
            {
                Ui.In(K.Text(I18n.T("sectorOverview.loading"), "c-muted"), list);
            }
            else
            {
                // Counts sessions that are not current; the revoke-others button appears only when
                // at least one exists.
                int others = 0;
                foreach (ApiClient.DeviceSession device in devices)
                {
                    // Copied into a local so each row's lambda captures its own id.
                    long id = device.id;
                    if (!device.current)
                    {
                        others++;
                    }
                    VisualElement row = Ui.In(K.Box("row", "mb-8"), list);
                    row.style.alignItems = Align.Center;
                    // Android and iOS get the phone icon; any other or missing OS gets the monitor
                    // icon.
                    bool phone = device.os == "Android" || device.os == "iOS";
                    Ui.In(Ui.Cls(K.Icon(phone ? "smartphone" : "monitor", 20f, Theme.TextSecondary), "mr-8"), row);
                    VisualElement texts = Ui.In(K.Col("grow"), row);
                    texts.style.flexShrink = 1f;
                    texts.style.flexBasis = 0f;
                    Ui.In(K.Text(Name(device), "t-14", "t-medium", "wrap"), texts);
                    Ui.In(K.Text(device.current
                        ? I18n.T("ui.devices.current")
                        : I18n.T("ui.devices.lastSeen", ("time", Ago(device.last_seen_at))), "c-muted", "t-12", "wrap"), texts);
                    if (!device.current)
                    {
                        Ui.In(Ui.Cls(K.Button(I18n.T("ui.devices.revoke"), () => Revoke(id), K.Tone.Secondary, K.Size.S, "log-out"), "ml-8"), row);
                    }
                }
                if (others > 0)
                {
                    Button all = Ui.In(Ui.Cls(K.Button(I18n.T("ui.devices.revokeOthers"), () => Revoke(0), K.Tone.Secondary, K.Size.M, "log-out"), "mt-4"), list);
                    all.style.alignSelf = Align.FlexStart;
                }
            }

            Ui.In(K.Section(I18n.T("ui.export.title"), false), Root);
            VisualElement export = Ui.In(K.Card("mb-8"), Root);
            Ui.In(K.Text(I18n.T("ui.export.text"), "c-2", "wrap", "mb-8"), export);
            Button open = Ui.In(K.Button(I18n.T("ui.export.open"), () =>
            {
                // Opens the export address in the system browser, built from the API base URL.
                Application.OpenURL(session.Api.BaseUrl + "/account/export");
            }, K.Tone.Secondary), export);
            open.style.alignSelf = Align.FlexStart;
        }

        /// <summary>
        /// The Unity client is shown as the app label. Both parts are joined when present; for
        /// example, client "Unity" with os "Android" gives the app label, a dot and "Android",
        /// while a null client with os "Windows" gives "Windows".
        /// </summary>
        private static string Name(ApiClient.DeviceSession device)
        {
            string client = device.client == "Unity" ? I18n.T("ui.devices.app") : (device.client ?? "");
            string os = device.os ?? "";
            if (client.Length == 0 && os.Length == 0)
            {
                return I18n.T("ui.devices.unknown");
            }
            return client.Length == 0 ? os : os.Length == 0 ? client : client + "  ·  " + os;
        }

        /// <summary>
        /// Treats a timestamp without an offset as UTC; unparseable input gives a dash, and future
        /// times clamp to zero, which reads as "just now".
        /// </summary>
        private static string Ago(string rfc3339)
        {
            if (!DateTime.TryParse(rfc3339, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime when))
            {
                return "–";
            }
            long seconds = Math.Max(0, (long)(DateTime.UtcNow - when).TotalSeconds);
            // Under a minute shows "just now"; for example, 3600 seconds is passed to
            // I18n.Duration inside the "ago" text.
            return seconds < 60 ? I18n.T("ui.devices.justNow") : I18n.T("ui.devices.ago",
                ("time", I18n.Duration(seconds)));
        }
    }
}
