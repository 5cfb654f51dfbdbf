/*
 * MapStore mirrors the server's view of the sector map for the client UI and raises Changed after
 * each update. The constructor subscribes to session messages, phase changes and shop desk
 * answers. OnMessage routes each payload kind to its own state, and most lists are replaced whole
 * rather than merged. Marker actions go out one at a time through Begin and are settled by a
 * MapMarkerActionResult message. The sector overview is fetched over HTTP, and a generation
 * counter drops replies that a newer fetch or a logout has overtaken.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using UnityEngine;
using UnityEngine.Networking;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>The sector map's state: the player's markers, markers shared by others, structures, territory control,
    /// faction standings, weekly closes and the overview of all sectors.</summary>
    public class MapStore
    {
        private readonly GameSession session;

        public event Action Changed;

        public MapStore(GameSession session)
        {
            this.session = session;
            session.MessageReceived += OnMessage;
            session.PhaseChanged += OnPhaseChanged;
            // The desk reports answers for every owner here; OnOfferAnswered keeps only those
            // tagged with OfferOwner.
            ShopDesk.For(session).Answered += OnOfferAnswered;
        }

        /// <summary>A marker another player has just shared in this sector, kept for SharedSeconds.</summary>
        public MapMarker Shared { get { return shared != null && Time.unscaledTime < sharedUntil ? shared : null; } }
        /// <summary>
        /// Goes empty together with Shared once SharedSeconds pass, even though sharedSender itself
        /// is not cleared.
        /// </summary>
        public string SharedSender { get { return Shared != null ? sharedSender : ""; } }

        /// <summary>
        /// These fields are left set after expiry; the Shared property hides them by comparing the
        /// time against sharedUntil.
        /// </summary>
        private MapMarker shared;
        private float sharedUntil;
        private string sharedSender = "";

        public IReadOnlyList<MapMarker> Markers { get { return markers; } }
        private readonly List<MapMarker> markers = new List<MapMarker>();

        public IReadOnlyList<SectorEntry> Sectors { get { return sectors; } }
        public OverviewState Overview { get; private set; }
        private readonly List<SectorEntry> sectors = new List<SectorEntry>();
        /// <summary>
        /// Only read while Overview is Ready, and Ready is only reached after a fetch has set this
        /// value.
        /// </summary>
        private float overviewFetchedAt = -1000f;
        /// <summary>
        /// Each fetch captures the incremented value, so a later fetch or a logout makes any older
        /// reply stale.
        /// </summary>
        private int overviewGeneration;
        public const float SharedSeconds = 15f;
        // The shortest time between two overview fetches unless one is forced.
        private const float OverviewMinInterval = 20f;

        public FactionSectorStandings Standings { get; private set; }

        public IReadOnlyList<StructureMarker> Structures { get { return structures; } }
        private readonly List<StructureMarker> structures = new List<StructureMarker>();

        public enum MarkerAction
        {
            None = 0,
            Place = 1,
            Remove = 2,
            Share = 3,
        }

        /// <summary>
        /// The action awaiting its MapMarkerActionResult. It is cleared by that result, by a
        /// welcome to another sector, and by leaving Playing.
        /// </summary>
        private MarkerAction pending = MarkerAction.None;
        private float pendingUntil;
        private const float ActionTimeout = 5f;

        public int MarkerMax { get { return PriceRules.MarkerLimit(session.Catalogue, session.Player); } }

        public int NameMaxLength
        {
            get { return session.Catalogue != null ? session.Catalogue.MapMarkerNameMaxLength : 0; }
        }

        /// <summary>
        /// Once ActionTimeout passes, pending may still hold an action but no longer blocks. For
        /// example, a Place at t=10 sets pendingUntil to 15, and from t=15 Begin accepts a new
        /// action.
        /// </summary>
        public bool Busy { get { return pending != MarkerAction.None && Time.unscaledTime < pendingUntil; } }

        /// <summary>Whether the player is inside an instance: an '@' sector or one with an instance name.</summary>
        public bool InInstance
        {
            get
            {
                var welcome = session.Welcome;
                // Any '@' anywhere in the sector id counts as an instance.
                return welcome != null && (welcome.SectorId.Contains("@") || !string.IsNullOrEmpty(welcome.InstanceNameKey));
            }
        }

        private string sectorId = "";

        /// <summary>The offer for more map marker slots, priced from the player's service quotes.</summary>
        public ServiceOffer MarkerPack { get { return PriceRules.MarkerPack(session.Player); } }

        public bool OfferBusy { get { return ShopDesk.For(session).Busy; } }

        /// <summary>The answer to a marker pack purchase: its text, and whether it failed.</summary>
        public event Action<string, bool> OfferResult;

        /// <summary>Buys a marker pack at the chosen price; the answer arrives through OfferResult.</summary>
        public bool BuyMarkerPack(PriceTag price)
        {
            var offer = MarkerPack;
            // Nothing is sent when there is no offer or it is not usable.
            if (offer == null || !offer.Usable) return false;

            var choice = new ShopAction { Kind = ShopActionKind.BuyMapMarkerPack };
            // A free offer goes out with no chosen price, but price.Currency is still read below,
            // so a PriceTag is needed either way.
            if (!offer.Free) PriceRules.Choose(choice, price);
            return ShopDesk.For(session).Send(choice, OfferOwner, I18n.T("ui.prices.markers.name", ("count", offer.Grants)),
                price.Currency, 0);
        }

        /// <summary>Tags this store's purchases at the shop desk.</summary>
        private const string OfferOwner = "map.markers";

        private string packShown = "";

        private void OnPlayerState(PlayerState player)
        {
            // The key holds the marker limit and the marker pack's quotes with their affordability; only a change repaints.
            var shown = player.MapMarkerLimit + "|";
            foreach (var quote in player.ServiceQuotes)
            {
                if (quote.Service != "map_marker_pack") continue;
                shown += "|" + quote.Grants + (quote.Free ? "F" : "") + (quote.Unavailable ? "U" : "");
                foreach (var price in quote.Prices)
                    shown += "|" + (int)price.Currency + ":" + price.Amount + ":"
                        + ((price.Currency == Currency.Premium ? player.PremiumCurrency : player.Money) >= price.Amount ? "+" : "-");
            }
            // An unchanged key means nothing the marker offer shows has moved, so no Changed is
            // raised.
            if (shown == packShown) return;
            packShown = shown;
            Changed?.Invoke();
        }

        public void ExpireOffer() { ShopDesk.For(session).Expire(); }

        private void OnOfferAnswered(ShopDesk.Ticket ticket, ShopResult result)
        {
            if (ticket == null || ticket.Owner != OfferOwner) return;
            // The second argument is true when the purchase failed, the opposite of ShopDesk.IsOk.
            OfferResult?.Invoke(PriceRules.Describe(ticket, result), !ShopDesk.IsOk(result));
            Changed?.Invoke();
        }

        /// <summary>The name is trimmed and clamped; an empty name places nothing.</summary>
        public bool Place(string name, double x, double y)
        {
            // Trimming comes before clamping and the emptiness check after both, so a name made
            // only of spaces is rejected.
            name = SocialActions.ClampRunes((name ?? "").Trim(), NameMaxLength);
            // The name is checked first so that a rejected name never marks the store busy.
            if (name.Length == 0 || !Begin(MarkerAction.Place)) return false;

            // True only means the request was sent; the outcome arrives later through
            // ActionResult.
            session.Send(new ClientMessage { SetMapMarker = new SetMapMarker { Name = name, X = x, Y = y } });
            return true;
        }

        public bool Remove(string id)
        {
            if (string.IsNullOrEmpty(id) || !Begin(MarkerAction.Remove)) return false;
            session.Send(new ClientMessage { DeleteMapMarker = new DeleteMapMarker { Id = id } });
            return true;
        }

        public bool Share(string id)
        {
            if (string.IsNullOrEmpty(id) || !Begin(MarkerAction.Share)) return false;
            session.Send(new ClientMessage { ShareMapMarker = new ShareMapMarker { Id = id } });
            return true;
        }

        /// <summary>Starts one marker action at a time while playing; an unanswered action stops counting as busy
        /// after ActionTimeout.</summary>
        private bool Begin(MarkerAction action)
        {
            // Refuses while another action is still inside its timeout or when the session is not
            // Playing.
            if (Busy || session.Phase != SessionPhase.Playing) return false;

            pending = action;
            pendingUntil = Time.unscaledTime + ActionTimeout;
            // Raised so the UI can show the busy state straight away.
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Carries the action that was pending and an empty string on success, or the localized
        /// refusal text otherwise.
        /// </summary>
        public event Action<MarkerAction, string> ActionResult;

        /// <summary>The control state of a territory in the current sector, or null.</summary>
        public TerritoryControl ControlOf(string territoryId)
        {
            // Linear search; the first matching entry wins.
            foreach (var control in territoryControls)
                if (control.TerritoryId == territoryId)
                    return control;

            return null;
        }

        private readonly List<TerritoryControl> territoryControls = new List<TerritoryControl>();

        /// <summary>
        /// Set when standings were asked for. Standings arriving while it is false are treated as
        /// unsolicited and produce the contested-sector notice.
        /// </summary>
        private bool standingsRequested;

        public void RequestStandings()
        {
            if (session.Phase != SessionPhase.Playing) return;
            standingsRequested = true;
            session.Send(new ClientMessage { RequestFactionStandings = new RequestFactionStandings() });
        }

        /// <summary>Counts the successful overview fetches. Only climbs.</summary>
        public int OverviewRevision { get; private set; }

        /// <summary>Fetches the sector overview from /api/sectors, at most every OverviewMinInterval unless forced.
        /// Failure is quiet; Sector() answers what it has.</summary>
        public void RefreshOverview(bool force = false)
        {
            // Only one fetch runs at a time: while Loading, even a forced refresh is ignored.
            if (session.Api == null || Overview == OverviewState.Loading) return;
            // The interval only limits a Ready overview. For example, with a fetch at t=100, a
            // call at t=115 is skipped and one at t=121 fetches. Idle and Failed always fetch.
            if (!force && Overview == OverviewState.Ready
                && Time.unscaledTime - overviewFetchedAt < OverviewMinInterval) return;

            int generation = ++overviewGeneration;
            Overview = OverviewState.Loading;
            Changed?.Invoke();

            var request = UnityWebRequest.Get(session.Api.BaseUrl + "/api/sectors");
            request.timeout = 15;
            request.SendWebRequest().completed += _ =>
            {
                var ok = request.result == UnityWebRequest.Result.Success;
                var body = ok ? request.downloadHandler.text : "";
                // The request is disposed before the staleness check, so overtaken requests are
                // released too.
                request.Dispose();
                // A stale reply leaves Overview as the newer fetch or logout set it.
                if (generation != overviewGeneration) return;

                SectorList parsed = null;
                if (ok)
                    try { parsed = JsonUtility.FromJson<SectorList>(body); }
                    catch (Exception) { parsed = null; }
                // On failure the previous sectors list is kept, so Sector() goes on answering from
                // it.
                if (parsed == null || parsed.sectors == null) { Overview = OverviewState.Failed; Changed?.Invoke(); return; }

                sectors.Clear();
                sectors.AddRange(parsed.sectors);
                overviewFetchedAt = Time.unscaledTime;
                // Advanced only here, on a successful parse.
                OverviewRevision++;
                Overview = OverviewState.Ready;
                Changed?.Invoke();
            };
        }

        /// <summary>One sector by id, or null if the overview has not arrived or does not know it.</summary>
        public SectorEntry Sector(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var sector in sectors)
                if (sector.id == id) return sector;
            return null;
        }

        /// <summary>
        /// The field names match the JSON keys because JsonUtility maps JSON keys by field name.
        /// </summary>
        [Serializable] public class SectorEntry
        {
            public string id; public string name_key; public int min_level_to_enter; public bool pvp_enabled;
            public SectorPortal[] portals; public bool contested; public SectorStanding[] faction_standings;
            public string controlling_faction_id;
            public double price_index; public string[] demand;
            public double galaxy_x, galaxy_y;
            public bool boss_alive; public long boss_respawn_at_unix_ms;
            public SectorEvent[] active_events;
        }

        /// <summary>An event running in a sector, with its start and end instants.</summary>
        [Serializable] public class SectorEvent { public string id, event_id, name_key, kind; public long starts_at_unix_ms, ends_at_unix_ms; }

        /// <summary>A portal out of a sector: its name, the sector it leads to, and its window.</summary>
        [Serializable] public class SectorPortal
        {
            public string id, name_key, destination_sector_id;
            public bool window_active;
            public long window_closes_at_unix_ms;
            public bool window_available;
        }

        /// <summary>A faction's points in a sector.</summary>
        [Serializable] public class SectorStanding { public string faction_id; public long points; }

        /// <summary>
        /// JsonUtility parses into an object, so the reply is read as an object holding a sectors
        /// array.
        /// </summary>
        [Serializable] private class SectorList { public SectorEntry[] sectors; }

        public enum OverviewState { Idle, Loading, Ready, Failed }

        /// <summary>The localized text for a map marker refusal reason, or the unknown-error text.</summary>
        public static string ReasonText(string reason)
        {
            // For example, "map_marker_limit_reached" splits into "limit" and "reached" and looks
            // up "sectorMap.limitReached". Empty pieces from doubled underscores add nothing. A
            // missing key or a missing prefix falls back to the unknown-error text.
            if (!string.IsNullOrEmpty(reason) && reason.StartsWith("map_marker_"))
            {
                var parts = reason.Substring("map_marker_".Length).Split('_');
                var key = "sectorMap." + parts[0];
                for (int i = 1; i < parts.Length; i++)
                    if (parts[i].Length > 0) key += char.ToUpperInvariant(parts[i][0]) + parts[i].Substring(1);
                if (I18n.Has(key)) return I18n.T(key);
            }
            return I18n.T("apiError.UNKNOWN_ERROR");
        }

        private void OnMessage(ServerMessage msg)
        {
            // Payload kinds not listed here are ignored by this store.
            switch (msg.PayloadCase)
            {
                case ServerMessage.PayloadOneofCase.Welcome:
                    OnWelcome(msg.Welcome);
                    break;
                case ServerMessage.PayloadOneofCase.PlayerState:
                    OnPlayerState(msg.PlayerState);
                    break;
                case ServerMessage.PayloadOneofCase.MapMarkersUpdate:
                    // Each update carries the full list, which replaces the old one.
                    markers.Clear();
                    markers.AddRange(msg.MapMarkersUpdate.Markers);
                    Changed?.Invoke();
                    break;
                case ServerMessage.PayloadOneofCase.StructureMarkers:
                    structures.Clear();
                    structures.AddRange(msg.StructureMarkers.Markers);
                    Changed?.Invoke();
                    break;
                case ServerMessage.PayloadOneofCase.TerritoryControlState:
                    // Control state for another sector is dropped. Before any welcome, it is
                    // accepted as is.
                    if (session.Welcome != null && msg.TerritoryControlState.SectorId != session.Welcome.SectorId) break;
                    territoryControls.Clear();
                    territoryControls.AddRange(msg.TerritoryControlState.Controls);
                    Changed?.Invoke();
                    break;
                case ServerMessage.PayloadOneofCase.SharedMapMarker:
                    OnShared(msg.SharedMapMarker);
                    break;
                case ServerMessage.PayloadOneofCase.MapMarkerActionResult:
                    // Captured before clearing. It can be None if the action was never started or
                    // pending was already cleared.
                    var acted = pending;
                    pending = MarkerAction.None;
                    var result = msg.MapMarkerActionResult;
                    // Either an empty reason or "ok" counts as success.
                    var succeeded = string.IsNullOrEmpty(result.Reason) || result.Reason == "ok";
                    ActionResult?.Invoke(acted, succeeded ? "" : ReasonText(result.Reason));
                    Changed?.Invoke();
                    break;
                case ServerMessage.PayloadOneofCase.FactionSectorStandings:
                    OnStandings(msg.FactionSectorStandings);
                    break;
                case ServerMessage.PayloadOneofCase.FactionWeeklyCloseResult:
                    OnWeeklyClose(msg.FactionWeeklyCloseResult);
                    break;
            }
        }

        private void OnWelcome(Welcome welcome)
        {
            // A welcome to the same sector, such as a repeat welcome, keeps the per-sector state.
            // Only a change of sector clears it.
            if (welcome.SectorId != sectorId)
            {
                sectorId = welcome.SectorId;
                markers.Clear();
                structures.Clear();
                territoryControls.Clear();
                shared = null;
                Standings = null;
                pending = MarkerAction.None;
                standingsRequested = false;
                Changed?.Invoke();
            }
            // Loads the overview if it has never loaded or the last fetch failed; a Ready overview
            // is left to its interval.
            if (Overview == OverviewState.Idle || Overview == OverviewState.Failed) RefreshOverview();
        }

        private void OnShared(SharedMapMarker message)
        {
            var marker = message.Marker;
            if (marker == null) return;

            var sender = message.SenderName ?? "";
            // A marker shared from another sector is only announced and never stored as Shared.
            if (session.Welcome == null || marker.SectorId != session.Welcome.SectorId)
            {
                session.Notify(I18n.T("ui.map.sharedElsewhere", ("name", sender), ("marker", marker.Name), ("sector", SectorName(marker.SectorId))));
                return;
            }

            shared = marker;
            sharedSender = sender;
            sharedUntil = Time.unscaledTime + SharedSeconds;
            session.Notify(I18n.T("ui.map.sharedNotice", ("name", sharedSender), ("marker", shared.Name)));
            Changed?.Invoke();
        }

        private void OnStandings(FactionSectorStandings standings)
        {
            // Standings for another sector are ignored; before any welcome they are accepted.
            if (session.Welcome != null && standings.SectorId != session.Welcome.SectorId) return;
            Standings = standings;
            // Factions are listed in the order the message gives them, each with its points.
            if (!standingsRequested)
            {
                string ahead;
                if (standings.Standings.Count == 0)
                    ahead = I18n.T("sectorOverview.noContributions");
                else
                {
                    var ranked = new List<string>();
                    foreach (var standing in standings.Standings)
                        ranked.Add(FactionName(standing.FactionId) + ": " + I18n.Number(standing.Points));
                    ahead = string.Join(" · ", ranked);
                }
                session.Notify(I18n.T("factionWar.enteredContested", ("sector", SectorName(standings.SectorId)), ("standings", ahead)));
            }
            // Cleared after any accepted standings, so the next unsolicited one announces again.
            standingsRequested = false;
            Changed?.Invoke();
        }

        private void OnWeeklyClose(FactionWeeklyCloseResult result)
        {
            var sector = SectorName(result.SectorId);
            if (string.IsNullOrEmpty(result.WinningFactionId))
                session.Notify(I18n.T("factionWar.weeklyCloseNone", ("sector", sector)));
            else
                session.Notify(I18n.T(result.Changed ? "factionWar.weeklyCloseChanged" : "factionWar.weeklyCloseDefended", ("faction", FactionName(result.WinningFactionId)), ("sector", sector)));
            // Requests the standings so their reply arrives as asked-for, without the notice, and
            // forces a refresh only if an overview is already loaded.
            RequestStandings();
            if (Overview == OverviewState.Ready) RefreshOverview(true);
        }

        private void OnPhaseChanged()
        {
            // Leaving Playing drops a pending action. Only LoggedOut wipes the whole store, including
            // the overview, and bumps the generation so an in-flight fetch is discarded.
            if (session.Phase != SessionPhase.Playing) pending = MarkerAction.None;
            if (session.Phase != SessionPhase.LoggedOut) return;
            markers.Clear();
            structures.Clear();
            territoryControls.Clear();
            sectors.Clear();
            shared = null;
            sharedSender = "";
            Standings = null;
            pending = MarkerAction.None;
            standingsRequested = false;
            sectorId = "";
            // Bumping the generation makes a fetch still in flight return without touching the
            // cleared state.
            overviewGeneration++;
            Overview = OverviewState.Idle;
            Changed?.Invoke();
        }

        /// <summary>
        /// Tries names in order: the instance name when the id is the current sector, then the
        /// overview's name_key, then a key built from the id. For example, "outer_rim.2" becomes
        /// "outerRim2". When the lookup returns the key unchanged, the raw id is returned instead.
        /// </summary>
        public string SectorName(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            var welcome = session.Welcome;
            if (welcome != null && welcome.SectorId == id && !string.IsNullOrEmpty(welcome.InstanceNameKey))
                return I18n.Def("sectors", welcome.InstanceNameKey);
            var known = Sector(id);
            if (known != null && !string.IsNullOrEmpty(known.name_key)) return I18n.Def("sectors", known.name_key);
            var parts = id.Replace(".", "").Split('_');
            var key = parts[0];
            for (int i = 1; i < parts.Length; i++)
                if (parts[i].Length > 0) key += char.ToUpperInvariant(parts[i][0]) + parts[i].Substring(1);
            var named = I18n.Def("sectors", key);
            return named != key ? named : id;
        }

        public string FactionName(string id)
        {
            var faction = session.Faction(id);
            // An unknown faction falls back to its raw id, or to an empty string for a null id.
            return faction == null ? (id ?? "") : I18n.Def("factions", faction.NameKey);
        }
    }
}
