/*
 * Draws the contract board page. When the pilot is docked it shows the count of held contracts, a
 * countdown to the board's next window and one card per offer. Otherwise, or when the board
 * reports a reason, it shows that reason and then the pilot's held contracts. Board data comes
 * from the store returned by ContractStore.For(session). Any change in that store clears the
 * pending action and repaints the page while it is on screen, and so does a change in docking,
 * which also asks for a new board. A tick every second keeps the countdown running and asks for
 * the next board once the window is over. Accept and abandon go through Ask, which disables the
 * action buttons for up to four seconds or until the store changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>The contract board. Offers roll over when the board's window
    /// ends, and each contract lapses at its own time.</summary>
    public class ContractsPage : DeckPage
    {
        public override string Id => "contracts";
        public override string Icon => "clipboard-list";

        private readonly ContractStore store;
        /// <summary>
        /// The quest id of the last accept or abandon sent; empty means nothing is pending.
        /// </summary>
        private string pendingId = "";
        private float pendingAt;
        /// <summary>
        /// The countdown label the tick writes into; it is null whenever the board part of the page
        /// is not drawn.
        /// </summary>
        private Label windowClock;

        public ContractsPage(GameSession session, SelbevanApp app) : base(session, app)
        {
            store = ContractStore.For(session);
            store.Changed += () =>
            {
                // Any store update ends the pending state at once instead of waiting out the four
                // seconds.
                pendingId = "";
                if (Visible) Refresh();
            };
            // Only changes between docked and undocked count, so repeated player updates at the
            // same station do not re-request the board; the first update that finds the pilot
            // docked counts as a change.
            bool docked = false;
            session.PlayerStateChanged += () =>
            {
                bool next = session.Player != null && session.Player.AtStation;
                if (next == docked) return;
                docked = next;
                if (Visible) { store.Request(); Refresh(); }
            };
            // Runs every second even while the page is hidden; Tick itself returns early then.
            Root.schedule.Execute(Tick).Every(1000);
            PageTouch.Mark(Root);
        }

        private bool Visible => App.Shell != null && App.Shell.IsOpen && App.Shell.CurrentId == Id;
        /// <summary>
        /// After an Ask at 50.0 the buttons stay disabled until 54.0, even without any reply.
        /// </summary>
        private bool Busy => pendingId.Length > 0 && Time.unscaledTime - pendingAt < 4f;

        public override void Show()
        {
            store.Request();
            Refresh();
        }

        private void Tick()
        {
            if (!Visible || store.Board == null) return;
            // Once the window has run out, ask for the next board.
            long left = (store.Board.WindowEndsAtUnixMs - Session.ServerNowUnixMs) / 1000;
            if (windowClock != null) windowClock.text = Ui.Time(Math.Max(0, left));
            // Skipped while a request is outstanding or the board carries a reason, so the page
            // does not ask again every second.
            if (left < 0 && !store.Waiting && string.IsNullOrEmpty(store.Board.Reason)) store.Request();
        }

        public override void Refresh()
        {
            Root.Clear();
            // Dropped here and set again only if the countdown is drawn below, so Tick never
            // writes to a label that is no longer shown.
            windowClock = null;
            Header("", Root);
            PlayerState player = Session.Player;
            ContractBoard board = store.Board;
            if (player == null) return;

            // Checked before the board, so an undocked pilot sees this reason even when an older
            // board is still stored.
            if (!player.AtStation)
            {
                Ui.In(K.Empty(I18n.T("contractBoardReason.not_docked")), Root);
                Held(Root, player);
                return;
            }
            if (board == null)
            {
                Ui.In(K.Empty(I18n.T("ui.contracts.loading")), Root);
                return;
            }
            if (!string.IsNullOrEmpty(board.Reason))
            {
                // A reason with no translation falls back to the generic unknown-error text.
                Ui.In(K.Empty(I18n.Has("contractBoardReason." + board.Reason)
                    ? I18n.T("contractBoardReason." + board.Reason)
                    : I18n.T("apiError.UNKNOWN_ERROR")), Root);
                Held(Root, player);
                return;
            }

            VisualElement status = Ui.In(K.Box("row", "wrap-row", "mb-12"), Root);
            status.style.alignItems = Align.Center;
            status.style.flexShrink = 0;
            Ui.In(K.Text(I18n.T("ui.contracts.held", ("count", board.ActiveCount), ("max", board.MaxActive)),
                "t-16", "t-medium", "mr-12"), status);
            Ui.In(K.Spacer(), status);
            Ui.In(K.Text(I18n.T("ui.contracts.nextIn"), "c-muted", "t-12", "mr-8"), status);
            windowClock = Ui.In(K.Text(Ui.Time(Math.Max(0, (board.WindowEndsAtUnixMs - Session.ServerNowUnixMs) / 1000)),
                "t-16", "t-medium"), status);

            ScrollView scroll = Ui.In(K.Scroll("grow"), Root);
            VisualElement grid = Ui.In(K.Box(Narrow ? "col" : "ct-grid"), scroll);
            foreach (ContractInfo offer in board.Offers)
                if (offer.Quest != null) Offer(offer, grid);
            if (board.Offers.Count == 0)
                Ui.In(K.Empty(I18n.T("ui.contracts.none")), scroll);
            Ui.In(K.Text(I18n.T("ui.contracts.note"), "c-muted", "t-12", "wrap", "mt-8"), scroll);
        }

        /// <summary>Everything the pilot is holding, shown when the board
        /// itself cannot be.</summary>
        private void Held(VisualElement into, PlayerState player)
        {
            // With nothing held, the page adds nothing more under the reason.
            if (player.ActiveContracts.Count == 0) return;
            Ui.In(K.Section(I18n.T("ui.contracts.yours")), into);
            ScrollView scroll = Ui.In(K.Scroll("grow"), into);
            VisualElement grid = Ui.In(K.Box(Narrow ? "col" : "ct-grid"), scroll);
            foreach (ContractInfo held in player.ActiveContracts)
                if (held.Quest != null) Offer(held, grid, heldOnly: true);
        }

        private void Offer(ContractInfo offer, VisualElement into, bool heldOnly = false)
        {
            QuestInfo quest = offer.Quest;
            string id = quest.Id;
            PlayerState player = Session.Player;
            // Held contracts are always drawn as active, whatever state they carry.
            ContractState state = heldOnly ? ContractState.Active : offer.State;

            VisualElement card = Ui.In(K.Card("mb-8", "ct-card"), into);
            if (state == ContractState.Active) card.AddToClassList("d-row--on");
            if (state == ContractState.Completed || state == ContractState.LockedLevel)
                card.AddToClassList("ct-card--off");

            VisualElement head = Ui.In(K.Box("row"), card);
            head.style.alignItems = Align.Center;
            // The icon is larger, 26 against 16, when dedicated contract art exists.
            Ui.In(Ui.Cls(K.Icon(KindIcon(offer.Kind), K.Art("contract-" + offer.Kind) != null ? 26 : 16,
                Theme.TextSecondary), "mr-8"), head);
            Ui.In(K.Text(I18n.Def("contractKinds", quest.NameKey), "t-16", "t-medium", "grow", "wrap"), head);
            if (!string.IsNullOrEmpty(offer.RarityNameKey))
                Ui.In(K.Badge(I18n.Def("contractRarities", offer.RarityNameKey),
                    offer.Rarity == "rare" ? K.BadgeTone.Accent
                        : offer.Rarity == "uncommon" ? K.BadgeTone.Info : K.BadgeTone.Neutral), head);

            Ui.In(K.Text(store.Goal(offer), "t-20", "t-light", "wrap", "mt-4"), card);
            Ui.In(K.Text(store.Description(offer), "c-2", "t-13", "wrap", "mt-4"), card);

            // Where the contract leads: the delivery station, else the target
            // sector.
            List<string> places = new List<string>();
            if (quest.ConditionKind == QuestConditionKind.DeliverToStation)
            {
                // The target is split on '/' into the sector and station ids passed to
                // StationName; with fewer than two parts no station line is added.
                string[] stationParts = (quest.ConditionTarget ?? "").Split('/');
                if (stationParts.Length >= 2)
                    places.Add(I18n.T("ui.contracts.toStation",
                        ("station", StationName(stationParts[0], stationParts[1], offer.TargetStationNameKey))));
            }
            // The sector is a fallback used only when no station was named, and it is never shown
            // for reach-sector quests.
            if (places.Count == 0 && !string.IsNullOrEmpty(offer.TargetSectorId)
                && quest.ConditionKind != QuestConditionKind.ReachSector)
                places.Add(store.SectorName(offer.TargetSectorId));
            if (places.Count > 0)
            {
                VisualElement where = Ui.In(K.Box("row", "mt-4"), card);
                Ui.In(Ui.Cls(K.Icon("map-pin", 13, Theme.TextMuted), "mr-8"), where);
                Ui.In(K.Text(string.Join("  ·  ", places),
                    "c-2", "t-12", "wrap", "grow"), where);
            }

            if (state == ContractState.Active)
            {
                long progress = offer.Progress;
                // The pilot's live progress replaces the offer's copy; if several entries match,
                // the last one wins.
                foreach (ActiveQuest q in player.ActiveQuests)
                    if (q.QuestId == id) progress = q.Progress;
                // The total is at least 1, so the bar always has a non-zero maximum; progress 7 of
                // 5 is shown as 5 / 5.
                long total = Math.Max(1, quest.ConditionCount);
                long shown = Math.Min(progress, total);
                Ui.In(Ui.Cls(new KBar(I18n.Number(shown) + " / " + I18n.Number(total), KBar.Tone.Accent), "mt-8"), card)
                    .Set(shown, total);
            }

            VisualElement rewards = Ui.In(K.Box("row", "wrap-row", "mt-8"), card);
            rewards.style.alignItems = Align.Center;
            Ui.In(K.Text(I18n.T("quest.reward"), "c-muted", "t-12", "mr-8"), rewards);
            if (quest.RewardMoney > 0)
                Ui.In(Ui.Cls(K.Price(quest.RewardMoney, Currency.Money, true), "mr-8"), rewards);
            if (quest.RewardXp > 0)
                Ui.In(Ui.Cls(K.Text(I18n.T("quest.rewardXp", ("amount", I18n.Number(quest.RewardXp))),
                    "c-2", "t-medium"), "mr-8"), rewards);
            // The reward icon and its count line below need both a positive count and a resource
            // id.
            if (offer.RewardResourceCount > 0 && !string.IsNullOrEmpty(offer.RewardResourceId))
                Ui.In(Ui.Cls(ItemArt.Icon(Session, offer.RewardResourceId, 22), "mr-4"), rewards);
            if (offer.RewardResourceCount > 0 && !string.IsNullOrEmpty(offer.RewardResourceId))
                Ui.In(Ui.Cls(K.Text(I18n.Number(offer.RewardResourceCount) + " × "
                    + Session.NameOf(offer.RewardResourceId), "c-2", "t-medium"), "mr-8"), rewards);
            if (offer.RewardFactionPoints > 0)
                Ui.In(Ui.Cls(K.Text(I18n.T("ui.contracts.factionPoints",
                    ("count", I18n.Number(offer.RewardFactionPoints))), "c-2"), "mr-8"), rewards);

            VisualElement actions = Ui.In(K.Box("row", "mt-12"), card);
            actions.style.alignItems = Align.Center;
            // The expiry is shown only when one is set and the contract is not completed, as a
            // local time plus the time left.
            if (offer.ExpiresAtUnixMs > 0 && state != ContractState.Completed)
            {
                // Shown on the pilot's own local clock.
                Ui.In(Ui.Cls(K.Icon("clock", 13, Theme.TextMuted), "mr-8"), actions);
                Ui.In(K.Text(I18n.T("ui.contracts.until",
                    ("time", Ui.LocalDayClock(offer.ExpiresAtUnixMs)),
                    ("left", Ui.Time(store.SecondsLeft(offer)))), "c-muted", "t-12", "wrap"), actions);
            }
            Ui.In(K.Spacer(), actions);
            // Read once so that every button on this card agrees.
            bool busy = Busy;
            switch (state)
            {
                case ContractState.Offered:
                    // Only the card that was asked shows the pending label; other cards' accept
                    // buttons are just disabled.
                    Ui.In(K.Button(I18n.T(pendingId == id && busy ? "shop.actionPending" : "quest.accept"),
                        () => Ask(id, () => Session.AcceptQuest(id)), K.Tone.Primary, K.Size.S), actions).SetEnabled(!busy);
                    break;
                case ContractState.Active:
                    // Tracking is disabled while the quest is already tracked.
                    Ui.In(Ui.Cls(K.Button(I18n.T("ui.contracts.track"), () => Session.TrackQuest(id),
                        K.Tone.Secondary, K.Size.S, "crosshair"), "mr-8"), actions)
                        .SetEnabled(!Tracked(player, id));
                    Ui.In(K.Button(I18n.T("quest.abandon"), () => Ask(id, () => Session.AbandonQuest(id)),
                        K.Tone.Secondary, K.Size.S), actions)
                        .SetEnabled(!busy);
                    break;
                case ContractState.Completed:
                    Ui.In(K.Badge(I18n.T("ui.contracts.done"), K.BadgeTone.Success), actions);
                    break;
                case ContractState.LockedLevel:
                    // The locked states have no action and stay disabled.
                    Ui.In(K.Button(I18n.T("shop.needsLevel", ("level", quest.MinLevel)), null,
                        K.Tone.Secondary, K.Size.S, "lock"), actions).SetEnabled(false);
                    break;
                case ContractState.Limit:
                    Ui.In(K.Button(I18n.T("ui.contracts.limit"), null,
                        K.Tone.Secondary, K.Size.S, "lock"), actions).SetEnabled(false);
                    break;
            }
        }

        private static bool Tracked(PlayerState player, string id)
        {
            // The first matching quest decides; a quest that is not active counts as untracked.
            foreach (ActiveQuest q in player.ActiveQuests)
                if (q.QuestId == id) return q.Tracked;
            return false;
        }

        private void Ask(string id, Action send)
        {
            // Pending is set before sending and the page is redrawn right away, so the pending
            // label and the disabled buttons show without waiting for the server.
            pendingId = id;
            pendingAt = Time.unscaledTime;
            send();
            Refresh();
        }

        /// <summary>
        /// Dedicated art wins when it exists; otherwise "mining" gives "hammer", and any unlisted
        /// kind gives "clipboard-list".
        /// </summary>
        private static string KindIcon(string kind) => K.Art("contract-" + kind) != null
            ? "contract-" + kind
            : kind switch
            {
                "bounty" => "crosshair",
                "mining" => "hammer",
                "delivery" => "package",
                "transport" => "map-pin",
                _ => "clipboard-list"
            };

        /// <summary>A station's own name with its sector behind it. Falls back
        /// to a generic station label when no name is known, so no raw id shows.</summary>
        private string StationName(string sectorId, string stationId, string nameKey = "")
        {
            // The station's own name when known, else how it is told apart
            // from all the others made the same way.
            string station = !string.IsNullOrEmpty(nameKey)
                ? I18n.Def("sectors", nameKey)
                : Session.NameOf(stationId);
            // When the lookup gives back the raw id, the generic station label is used instead,
            // and the result reads as the name followed by the sector name in brackets.
            if (station == stationId) station = I18n.T("ui.contracts.station");
            return station + " (" + store.SectorName(sectorId) + ")";
        }
    }
}
