using System;
using System.Collections.Generic;
using Priviria.V1;

namespace Selbevan.Client
{
    // Everything about stations, turrets, mining rigs and territories that exists on a
    // server MORE than once -- every label and marker, the territory borders, who holds
    // which territory now: the facts every open surface depends on rather than a reading
    // one window owns.
    //
    // Lives on its own, like PortalStore, because NEITHER surface that shows structures
    // owns them. The station screen is one VIEW of the market and the territory borders;
    // the turret and rig list is a reading of the same labels. A window stores nothing
    // about the structures -- it reads them from here.
    public class StructureStore
    {
        // A structure's name is purely cosmetic and capped small, so a container can only
        // ever hold a few KB of names however many structures it has. Matches the server.
        public const int MaxNameLength = 24;

        // One per session, MapsView's rule (Get, not a constructor): the handlers below
        // hang off GameSession FOREVER, so a second copy re-fires every one of them --
        // the store's own notifications AND the account route's alerts.
        static StructureStore instance;

        readonly GameSession session;

        public static StructureStore Get(GameSession session)
        {
            // The same session always gets the same store, so its handlers attach once; a
            // different session gets a fresh store wired to that session instead.
            if (instance == null || instance.session != session) instance = new StructureStore(session);
            return instance;
        }

        // The latest lists, in container-entity order on every client. A write REPLACES,
        // ClanStore's rule: a structure destroyed while a client was away is simply absent
        // from the next push -- there is no per-item gone message to miss.
        public IReadOnlyList<StructureLabel> Labels { get { return labels; } }
        public IReadOnlyList<StructureMarker> Markers { get { return markers; } }

        // The territories the sector's welcome carries; empty before the first welcome.
        public IReadOnlyList<TerritoryInfo> Territories
        {
            get { var w = session.Welcome; return w != null ? w.Territories : NoTerritories; }
        }

        // Bumped on every list change: the map caches what it last drew and redraws on this
        // number alone.
        public int Revision { get; private set; }

        // Fired on every list change.
        public event Action Changed;

        // An action came back, ok OR not -- the station screen's own notice field, so the
        // answer lands where the player clicked rather than as a green line up by their
        // credits.
        public event Action<ShopResult> ActionResult;

        // A removal came back: empty on success, the refusal reason otherwise.
        public event Action<string> RemoveResult;

        // The server's clock from the latest delta, in unix ms: the countdown's anchor.
        public long ServerNowMs { get; private set; }

        // A structure picked from the MAP, for the view to take the pilot to. Consumed by
        // the view.
        //
        // The focus is the entity ID, not an index: the label list re-sorts on every
        // publish, so a remembered INDEX points at whatever structure moved into slot N by
        // now. Positions ride along for surfaces that key their rows by position.
        public bool HasMapFocus { get; private set; }
        public double MapFocusX { get; private set; }
        public double MapFocusY { get; private set; }
        // The structure itself, by ENTITY ID: two structures of one type can share a
        // position, and a match on position alone could pick either of them.
        public ulong MapFocusEntity { get; private set; }

        readonly List<StructureLabel> labels = new List<StructureLabel>();
        readonly List<StructureMarker> markers = new List<StructureMarker>();
        readonly Dictionary<ulong, StructureLabel> labelById = new Dictionary<ulong, StructureLabel>();
        readonly Dictionary<ulong, StructureMarker> markerById = new Dictionary<ulong, StructureMarker>();

        // Keyed by territory ID. A missing entry is UNCLAIMED: the server says so by
        // omitting the territory.
        readonly Dictionary<string, TerritoryControl> controls = new Dictionary<string, TerritoryControl>();

        static readonly TerritoryInfo[] NoTerritories = new TerritoryInfo[0];

        StructureStore(GameSession session)
        {
            this.session = session;
            session.MessageReceived += OnMessage;
            // No subscription may outlive its owner: see MapsView's note.
            session.PhaseChanged += () => { if (session.Phase == SessionPhase.LoggedOut) Reset(); };
        }

        void Reset()
        {
            // The territory list is not cleared here because it is read from the session's
            // welcome, and ServerNowMs is kept. Touch still runs, so the map redraws empty.
            labels.Clear(); markers.Clear(); labelById.Clear(); markerById.Clear();
            controls.Clear();
            HasMapFocus = false;
            Touch();
        }

        void Touch()
        {
            Revision++;
            if (Changed != null) Changed();
        }

        void OnMessage(ServerMessage msg)
        {
            switch (msg.PayloadCase)
            {
                case ServerMessage.PayloadOneofCase.Welcome:
                    // A FRESH identity on the same connection: they do not inherit the old
                    // one's markers.
                    Reset();
                    break;
                case ServerMessage.PayloadOneofCase.Delta:
                    // A delta with no clock (zero) keeps the last anchor; IsOverdue reads zero as
                    // "time unknown", so it must never overwrite a real value.
                    if (msg.Delta.ServerTimeUnixMs > 0) ServerNowMs = msg.Delta.ServerTimeUnixMs;
                    break;
                case ServerMessage.PayloadOneofCase.StructureLabels:
                    // Both views are rebuilt together so TryLabel never returns a label the list
                    // no longer holds. If one entity ID appears twice, both stay in the list and
                    // the later one wins in the lookup.
                    labels.Clear(); labelById.Clear();
                    foreach (var l in msg.StructureLabels.Labels)
                    {
                        labels.Add(l);
                        labelById[l.EntityId] = l;
                    }
                    Touch();
                    break;
                case ServerMessage.PayloadOneofCase.StructureMarkers:
                    markers.Clear(); markerById.Clear();
                    foreach (var m in msg.StructureMarkers.Markers)
                    {
                        markers.Add(m);
                        markerById[m.EntityId] = m;
                    }
                    Touch();
                    break;
                case ServerMessage.PayloadOneofCase.TerritoryControlState:
                    // No announcement here: it rides SystemMessage, which is sent to EVERY
                    // client including the new claimant's own.
                    if (session.Welcome == null || msg.TerritoryControlState.SectorId != session.Welcome.SectorId) break;
                    // Only state for the sector in the current welcome reaches here. A territory
                    // left out of this push becomes unclaimed, even if it was held before.
                    controls.Clear();
                    foreach (var c in msg.TerritoryControlState.Controls) controls[c.TerritoryId] = c;
                    Touch();
                    break;
                case ServerMessage.PayloadOneofCase.RemoveStructureResult:
                    OnRemoveResult(msg.RemoveStructureResult.Reason);
                    break;
                case ServerMessage.PayloadOneofCase.ShopResult:
                    OnShopResult(msg.ShopResult);
                    break;
                case ServerMessage.PayloadOneofCase.Log:
                    foreach (var e in msg.Log.Entries) OnLog(e);
                    break;
                case ServerMessage.PayloadOneofCase.SystemMessage:
                    OnSystemMessage(msg.SystemMessage);
                    break;
            }
        }

        static bool IsStructureAction(ShopActionKind kind)
        {
            return kind == ShopActionKind.PlaceStructure || kind == ShopActionKind.PayStructureUpkeep
                || kind == ShopActionKind.CollectStructureStore || kind == ShopActionKind.LoadStructureAmmo;
        }

        void OnShopResult(ShopResult result)
        {
            // Results of other shop actions are left to their own screens, so this event never
            // carries them.
            if (!IsStructureAction(result.Kind)) return;
            // Success is "ok" or an empty reason. Only a placement gets the credit toast; every
            // structure result, success or refusal, still reaches ActionResult.
            if ((result.Reason == "ok" || string.IsNullOrEmpty(result.Reason))
                && result.Kind == ShopActionKind.PlaceStructure)
            {
                session.Notify(I18n.T("ui.struct.placed", ("price", I18n.Number(result.Price))), false);
            }
            if (ActionResult != null) ActionResult(result);
        }

        void OnRemoveResult(string reason)
        {
            if (string.IsNullOrEmpty(reason) || reason == "ok") session.Notify(I18n.T("ui.struct.removed"), false);
            else session.Notify(ReasonText(reason, true), true);
            // Listeners get "" for success whether the server sent "ok", empty or null, so they
            // only need to test for empty.
            if (RemoveResult != null) RemoveResult(reason == "ok" ? "" : (reason ?? ""));
        }

        // Removal-specific key first, then the shared shopResult table, then the generic one.
        public static string ReasonText(string reason, bool removal = false)
        {
            if (string.IsNullOrEmpty(reason)) return "";
            if (removal && I18n.Has("structureResult." + reason)) return I18n.T("structureResult." + reason);
            if (I18n.Has("shopResult." + reason)) return I18n.T("shopResult." + reason);
            return I18n.T("apiError.UNKNOWN_ERROR");
        }

        void OnLog(LogEntry e)
        {
            var text = LogText(session, e);
            if (text == null) return;
            // The same flag OnRemoveResult raises for refusals is set only for loss and decay.
            session.Notify(text, e.Code == "structure_destroyed" || e.Code == "structure_decaying");
        }

        // One formatter for the live log AND the history replay -- a fork of these
        // branches drifts.
        public static string LogText(GameSession session, LogEntry e)
        {
            switch (e.Code)
            {
                case "structure_destroyed":
                    // Secondary means something different for each code: 1 picks the decay wording
                    // here, while for decaying it is the hull and for collect or load it is what
                    // is left.
                    return I18n.T(e.Secondary == 1 ? "log.structureDestroyedDecay" : "log.structureDestroyed", ("name", e.PlayerName));
                case "structure_decaying":
                    return I18n.T("log.structureDecaying",
                        ("name", e.PlayerName), ("count", e.Amount), ("hull", e.Secondary));
                case "structure_upkeep_paid":
                    return I18n.T("log.structureUpkeepPaid", ("name", e.PlayerName), ("count", e.Amount));
                case "structure_collected":
                    return I18n.T("log.structureCollected",
                        ("count", e.Amount), ("item", session.NameOf(e.ItemId)),
                        ("name", e.PlayerName), ("left", e.Secondary));
                case "structure_ammo_loaded":
                    return I18n.T("log.structureAmmoLoaded",
                        ("count", e.Amount), ("item", session.NameOf(e.ItemId)),
                        ("name", e.PlayerName), ("left", e.Secondary));
                default:
                    // Null tells both callers to skip an entry that is not a structure event.
                    return null;
            }
        }

        void OnSystemMessage(SystemMessage msg)
        {
            if (msg.Code != SystemMessageCode.TerritoryControlChanged) return;
            var sector = I18n.Def("sectors", msg.NameKey);
            // An empty clan tag means the territory fell to nobody.
            var text = string.IsNullOrEmpty(msg.ClanTag)
                ? I18n.T("territory.controlLost", ("name", sector))
                : I18n.T("territory.controlChanged", ("clan", msg.ClanTag), ("name", sector));
            session.Notify(text, false);
            session.AddSystemLine(text);
        }

        public bool TryLabel(ulong entityId, out StructureLabel label)
        {
            return labelById.TryGetValue(entityId, out label);
        }

        public bool TryMarker(ulong entityId, out StructureMarker marker)
        {
            return markerById.TryGetValue(entityId, out marker);
        }

        // The catalogue entry for a label's type: labels carry the id only, to keep an
        // update small.
        public StructureInfo Info(string structureId)
        {
            if (session.Catalogue == null || string.IsNullOrEmpty(structureId)) return null;
            // A linear scan over the catalogue. An unknown id returns null, the same as having no
            // catalogue yet.
            foreach (var s in session.Catalogue.Structures) if (s.Id == structureId) return s;
            return null;
        }

        public string TypeName(string structureId)
        {
            var info = Info(structureId);
            if (info == null) return I18n.T("ui.struct.generic");
            // Authored names live in the locale file; a type missing from it falls back
            // to the generic name.
            var name = I18n.Def("structures", info.NameKey);
            // A lookup that comes back equal to its key counts as missing from the locale file.
            return name != info.NameKey ? name : I18n.T("ui.struct.generic");
        }

        // A structure's own name first; the type name is the fallback, not the norm.
        public string DisplayName(ulong entityId)
        {
            StructureLabel label;
            if (labelById.TryGetValue(entityId, out label))
                return string.IsNullOrEmpty(label.Name) ? TypeName(label.StructureId) : label.Name;
            StructureMarker marker;
            if (markerById.TryGetValue(entityId, out marker) && !string.IsNullOrEmpty(marker.Name))
                return marker.Name;
            return I18n.T("ui.struct.generic");
        }

        // Store capacity is the reliable flag (any mining rig carries one); the catalogue
        // kind is the backstop in case a future rig drops the store fields.
        public bool IsRig(StructureLabel label)
        {
            if (label == null) return false;
            if (label.StoreCapacity > 0) return true;
            var info = Info(label.StructureId);
            return info != null && info.Kind == "mining_rig";
        }

        public bool IsTurret(StructureLabel label)
        {
            if (label == null) return false;
            if (label.AmmoCapacity > 0) return true;
            var info = Info(label.StructureId);
            return info != null && info.Kind == "turret";
        }

        // Nobody's hull is behind this structure: it is a build target until someone buys
        // it forward. Every action on it bounces, so the manage surface hides its
        // affordances and says why instead.
        public static bool IsDecaying(StructureLabel label)
        {
            return label != null && label.State == "decaying";
        }

        // The charge ran out: it still runs for the grace window, then goes. Distinct
        // from decaying -- same owner, attention needed.
        public bool IsOverdue(StructureLabel label)
        {
            // Both times must be known (non-zero). Paid-until equal to the server's time is not
            // yet overdue.
            return label != null && label.UpkeepPaidUntilUnixMs > 0
                && ServerNowMs > 0 && label.UpkeepPaidUntilUnixMs < ServerNowMs;
        }

        // Whether a structure is the player's own, their clan's, or foreign. Own is a
        // NAME match (the account's own display name verbatim, server-side); clan is
        // membership or matching crest, the territory rule. Every claims surface colours
        // by this -- the manage list, and the station's own-structures board.
        public enum Relation { Foreign = 0, Clan = 1, Own = 2 }

        public string OwnName
        {
            get
            {
                PlayerIdentity me;
                // Session identity first, then the account's display name, then its username;
                // empty before any account exists.
                if (session.Identities.TryGetValue(session.SelfId, out me) && !string.IsNullOrEmpty(me.Name))
                    return me.Name;
                var acct = session.Account;
                return acct == null ? "" : (string.IsNullOrEmpty(acct.display_name) ? acct.username : acct.display_name);
            }
        }

        public Relation RelationOf(StructureLabel label)
        {
            if (label == null) return Relation.Foreign;
            var own = OwnName;
            // An empty own name never matches, so a structure with a blank owner is never counted
            // as Own.
            if (own.Length > 0 && label.OwnerName == own) return Relation.Own;
            var clan = session.Clan;
            if (clan != null && clan.InClan)
            {
                foreach (var m in clan.Members)
                    if (m.DisplayName == label.OwnerName) return Relation.Clan;
                // Matching crest = same clan even where the member list is empty
                // (territory rule, same fallback).
                if (clan.CrestShape.Length > 0 && clan.CrestColor.Length > 0
                    && clan.CrestShape == label.CrestShape && clan.CrestColor == label.CrestColor) return Relation.Clan;
            }
            return Relation.Foreign;
        }

        public int OwnCountHere(string structureId)
        {
            // Counts only structures in the current label list, that is, those the server last
            // pushed.
            var n = 0;
            foreach (var l in labels)
                if (l.StructureId == structureId && RelationOf(l) == Relation.Own) n++;
            return n;
        }

        // What the player could put in a structure right now: the wallet's count of the
        // structure's ammo good, capped to the space left.
        public int LoadableAmmo(StructureLabel label)
        {
            if (label == null || label.AmmoCapacity <= 0 || string.IsNullOrEmpty(label.AmmoId)) return 0;
            // Space floors at zero if the count ever exceeds capacity. For example, capacity 500,
            // count 120 and 1000 held in the wallet gives min(380, 1000) = 380. The result is then
            // capped to fit an int.
            var space = Math.Max(0L, label.AmmoCapacity - label.AmmoCount);
            return (int)Math.Min(int.MaxValue, Math.Min(space, session.AmmoCount(label.AmmoId)));
        }

        // Units of a resource a rig yields per hour, from the items catalogue's sell price:
        // a per-unit value the client can read and the player can recompute. Zero when the
        // type does not harvest or the price is unknown (every surface hides its line
        // rather than guess).
        public double HarvestUnitsPerHour(StructureInfo info, string resourceId)
        {
            if (info == null || info.HarvestValuePerMinute <= 0 || string.IsNullOrEmpty(resourceId)) return 0;
            var price = session.Resource(resourceId)?.SellPricePerUnit ?? 0;
            // For example, a harvest value of 10 per minute and a sell price of 4 gives 10 * 60 /
            // 4 = 150 units per hour. A zero or unknown price returns 0 rather than dividing.
            return price <= 0 ? 0d : info.HarvestValuePerMinute * 60.0 / price;
        }

        public TerritoryControl ControlOf(string territoryId)
        {
            TerritoryControl c;
            // A null ID is checked first because Dictionary throws on a null key; null comes back
            // for unclaimed ground too.
            return territoryId != null && controls.TryGetValue(territoryId, out c) ? c : null;
        }

        // A click landed INSIDE a territory: the same discs the server draws the border
        // from.
        public TerritoryInfo TerritoryAt(double x, double y)
        {
            foreach (var t in Territories)
            {
                var dx = x - t.X;
                var dy = y - t.Y;
                // Squared distances avoid a square root. The border itself counts as inside, and
                // where discs overlap the first territory in the welcome's order wins.
                if (dx * dx + dy * dy <= t.Radius * t.Radius) return t;
            }
            return null;
        }

        // True when the territory is held by THIS player's clan. False outside a clan, and
        // for unclaimed ground.
        public bool IsOwnClan(TerritoryControl control)
        {
            var clan = session.Clan;
            // The tag must be non-empty, so an unset tag on both sides is not a match.
            return control != null && clan != null && clan.InClan
                && clan.ClanTag.Length > 0 && clan.ClanTag == control.ClanTag;
        }

        // Build a structure at a board position. Empty name keeps the catalogue name.
        // With useParts the server spends the structure's parts instead of the full
        // credit price.
        public void Place(string structureId, string name, double x, double y, bool useParts = false)
        {
            // A null ID or name is sent as empty, and the name is trimmed before sending.
            session.Shop(new ShopAction
            {
                Kind = ShopActionKind.PlaceStructure, StructureId = structureId ?? "",
                NewName = (name ?? "").Trim(),
                X = x, Y = y, UseStructureParts = useParts
            });
        }

        public long PartsHeld(StructureInfo info)
        {
            long total = 0;
            if (info != null && info.PartsCount > 0 && session.Player != null)
                foreach (var h in session.Player.Cargo) if (h.ResourceId == info.PartsResourceId) total += h.Count;
            return total;
        }

        // The credit price less the parts discount, the discount rounded down.
        public static long PriceWithParts(StructureInfo info)
        {
            // The discount rounds down, so the price rounds up. For example, price 1001 with
            // fraction 0.25 gives a discount of floor(250.25) = 250 and a price of 751.
            return info.Price - (long)Math.Floor(info.Price * info.PartsDiscountFraction);
        }

        // An entity id only: a surface holds no state on the structures it lists.
        public void PayUpkeep(ulong entityId)
        {
            session.Shop(new ShopAction { Kind = ShopActionKind.PayStructureUpkeep, StructureEntityId = entityId });
        }

        public void Collect(ulong entityId)
        {
            session.Shop(new ShopAction { Kind = ShopActionKind.CollectStructureStore, StructureEntityId = entityId });
        }

        public void LoadAmmo(ulong entityId, int count)
        {
            // A zero or negative count is never sent.
            if (count <= 0) return;
            session.Send(new ClientMessage { LoadStructureAmmo = new LoadStructureAmmo { EntityId = entityId, Count = count } });
        }

        public void Remove(ulong entityId)
        {
            session.Send(new ClientMessage { RemoveStructure = new RemoveStructure { EntityId = entityId } });
        }

        // Every server-side map-placement refusal, by the screen's own question. The
        // ORDER is the server's (StructurePlacement.Validate), so what the button says is
        // the reason the server would have refused first.
        public string PlacementProblem(StructureInfo info, double x, double y)
        {
            var welcome = session.Welcome;
            // Empty means no refusal found. With no info or no welcome yet, nothing is checked and
            // empty is returned.
            if (info == null || welcome == null) return "";
            var me = session.Player;
            // Any non-zero close time marks the sector as instanced.
            if (welcome.InstanceClosesAtUnixMs != 0) return "structure_sector_instanced";
            if (me != null && me.Level < info.MinLevel) return "level_too_low";

            // This must run before the bounds test: every comparison with NaN is false, so a NaN
            // coordinate would pass it.
            if (double.IsNaN(x) || double.IsNaN(y) || double.IsInfinity(x) || double.IsInfinity(y))
                return "structure_out_of_bounds";
            // Bounds are checked only once both dimensions are known, and the edges are allowed.
            if (welcome.SectorWidth > 0 && welcome.SectorHeight > 0)
                if (x < 0 || y < 0 || x > welcome.SectorWidth || y > welcome.SectorHeight)
                    return "structure_out_of_bounds";

            // StructurePlacement.ValidatePersonal: the BUILDER's own distance to the
            // target. 0 means no limit.
            if (session.HasSelf && info.PlaceRadius > 0
                && Distance(session.Self.X, session.Self.Y, x, y) > info.PlaceRadius)
                return "structure_too_far";

            var nearDeposit = false;
            foreach (var l in session.Landmarks)
            {
                // The minimum distance is strict, while the protection radius includes its edge.
                // Deposit range is measured from the deposit's rim: a deposit of radius 50 with
                // range 20 covers a target 65 from its centre, since 15 ≤ 20.
                var d = Distance(l.X, l.Y, x, y);
                if ((l.Kind == LandmarkKind.Station || l.Kind == LandmarkKind.Portal || l.Kind == LandmarkKind.PointOfInterest)
                    && d < info.MinDistanceToLandmarks)
                    return "structure_too_close_landmark";
                // StructurePlacement.IsWithinLandmarkProtection.
                if ((l.Kind == LandmarkKind.Station || l.Kind == LandmarkKind.Portal)
                    && l.ProtectionRadius > 0 && d <= l.ProtectionRadius) return "structure_too_close_landmark";
                if (l.Kind == LandmarkKind.Deposit && d - l.Radius <= info.DepositRange)
                    nearDeposit = true;
            }
            // Intrinsic, even at DepositRange 0: a rig never goes down where there is
            // nothing TO harvest.
            if (NeedsDeposit(info) && !nearDeposit) return "structure_no_deposit_in_range";

            // Funds and the per-character cap come after every geometry check, matching the order
            // described above.
            if (me != null && me.Money < info.Price) return "insufficient_funds";
            if (info.MaxPerCharacter > 0 && OwnCountHere(info.Id) >= info.MaxPerCharacter)
                return "structure_limit_character";

            // Every marker counts, whoever owns it. A structure exactly MinDistanceBetween away is
            // allowed.
            foreach (var m in markers)
                if (Distance(m.X, m.Y, x, y) < info.MinDistanceBetween)
                    return "structure_too_close_structure";
            return "";
        }

        // What the server derives for any entry carrying a harvest: the rig rule.
        public static bool NeedsDeposit(StructureInfo info)
        {
            // A rig needs a deposit even when its range is zero; any other kind needs one only
            // with a positive range.
            return info != null && (info.Kind == "mining_rig" || info.DepositRange > 0);
        }

        static double Distance(double ax, double ay, double bx, double by)
        {
            var dx = ax - bx;
            var dy = ay - by;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        public void FocusOnMap(ulong entityId, double x, double y)
        {
            HasMapFocus = true;
            MapFocusEntity = entityId;
            MapFocusX = x;
            MapFocusY = y;
        }

        public void ClearMapFocus()
        {
            // The coordinates and entity stay set, so read them only while HasMapFocus is true.
            HasMapFocus = false;
        }
    }
}
