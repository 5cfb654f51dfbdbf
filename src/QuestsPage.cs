/*
 * Builds the quests page: on wide layouts it shows two scrolling columns, one for the player's
 * active quests and one for offers, and on narrow layouts a two-tab strip that can also be
 * switched by swiping. Every Refresh clears the root and redraws everything from the session's
 * player, catalogue and daily status. Accept, track, untrack and abandon all go through Ask, which
 * sends one request and disables those buttons until a quest-related server message arrives or a
 * four-second window runs out. The static helpers turn a quest's rewards into text lines and a
 * completion notice.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;
using Priviria.V1;
using static Selbevan.Client.Ui;

namespace Selbevan.Client {
    public class QuestsPage : DeckPage {
        public override string Id => "quests";
        public override string Icon => "check";

        /// <summary>
        /// How long one sent request blocks further requests when no reply comes. Ask also uses it
        /// to time its cleanup check.
        /// </summary>
        private const float PendingSeconds = 4f;
        /// <summary>
        /// An empty string means nothing is pending. Otherwise it holds the quest id of the request
        /// in flight, or "-" for an untrack. Offer compares it with each quest id to relabel the
        /// matching accept button.
        /// </summary>
        private string pendingId = "";
        /// <summary>
        /// A deadline in unscaled time, so a changed time scale neither stretches nor shortens the
        /// pending window.
        /// </summary>
        private float pendingUntil;
        /// <summary>
        /// Read only by the narrow layout. Refresh does not reset it, so the chosen tab stays
        /// across rebuilds.
        /// </summary>
        private string tab = "active";
        /// <summary>
        /// The order StepId walks through when the user swipes.
        /// </summary>
        private static readonly string[] TabIds = { "active", "available" };
        private MapStore mapStore;

        /// <summary>
        /// The message handler is attached once, when the page is built. Swipe switching is wired
        /// up only for the narrow layout.
        /// </summary>
        public QuestsPage(GameSession session, SelbevanApp app) : base(session, app) {
            session.MessageReceived += OnMessage;
            if (Narrow) {
                Swipe(Root, dir => {
                    string next = StepId(TabIds, tab, dir);
                    // When StepId gives back the current tab, nothing is redrawn.
                    if (next == tab) {
                        return;
                    }
                    tab = next;
                    Refresh();
                });
            }
        }

        private bool Visible => App.Shell != null && App.Shell.IsOpen && App.Shell.CurrentId == Id;

        /// <summary>
        /// Both conditions must hold. Once the deadline passes, this turns false even if pendingId
        /// was never cleared, so a lost reply cannot lock the buttons for good.
        /// </summary>
        private bool Pending => pendingId.Length > 0 && UnityEngine.Time.unscaledTime < pendingUntil;

        private void OnMessage(ServerMessage msg) {
            // Only these three payload kinds end a pending request, and the quest id is not
            // checked. For example, a QuestProgress for some other quest also clears it.
            switch (msg.PayloadCase) {
                case ServerMessage.PayloadOneofCase.AcceptQuestResult:
                case ServerMessage.PayloadOneofCase.ActiveQuestsSyncV2:
                case ServerMessage.PayloadOneofCase.QuestProgress:
                    break;
                default:
                    return;
            }
            // With nothing pending, routine quest messages cause no rebuild from here.
            if (pendingId.Length == 0) {
                return;
            }
            pendingId = "";
            // A hidden page is not redrawn. Show clears the pending state and redraws when the
            // page next opens.
            if (Visible) {
                Refresh();
            }
        }

        /// <summary>
        /// The pending state is set before send and Refresh run, so the page rebuilt right after
        /// the request already has its buttons disabled.
        /// </summary>
        private void Ask(string questId, Action send) {
            if (Pending) {
                return;
            }
            // Untrack passes an empty id, and an empty pendingId means "nothing pending", so "-"
            // stands in to mark that request as pending.
            pendingId = questId.Length > 0 ? questId : "-";
            pendingUntil = UnityEngine.Time.unscaledTime + PendingSeconds;
            send();
            Refresh();
            // The delay is (4 + 0.1) × 1000 = 4100 ms. The deadline is checked again because an
            // earlier task can fire during a later request. Example: an Ask at t=0 gets its reply
            // at t=1, and a new Ask at t=2 sets the deadline to 6. The first task fires at 4.1,
            // sees 4.1 < 6 and leaves the new request pending.
            Root.schedule.Execute(() => {
                if (pendingId.Length == 0 || UnityEngine.Time.unscaledTime < pendingUntil) {
                    return;
                }
                pendingId = "";
                if (Visible) {
                    Refresh();
                }
            }).StartingIn((long)((PendingSeconds + 0.1f) * 1000));
        }

        public override void Show() {
            // Opening the page always drops any pending state, even one still inside its window.
            pendingId = "";
            Refresh();
        }

        /// <summary>
        /// The first non-null App.Maps value is cached. While it is null, each call asks again.
        /// </summary>
        private MapStore Map() => mapStore ??= App.Maps;

        public override void Refresh() {
            Root.Clear();
            PlayerState player = Session.Player;
            Catalogue catalogue = Session.Catalogue;
            // Until both the player and the catalogue exist, the page stays empty, without even a
            // header.
            if (player == null || catalogue == null) {
                return;
            }
            Header(I18n.T("ui.page.quests"), Root);
            DailyStatus daily = Session.Daily;
            // Pending is read once here, so every button built in this pass shares the same
            // enabled state.
            bool busy = Pending;
            // Used by Offers to hide quests the player has already accepted.
            HashSet<string> activeIds = new HashSet<string>();
            foreach (ActiveQuest active in player.ActiveQuests) {
                activeIds.Add(active.QuestId);
            }
            if (Narrow) {
                KTabs tabs = new KTabs(id => {
                    tab = id;
                    Refresh();
                }, true);
                // The count label is passed as null instead of "0" when there are no active
                // quests.
                tabs.Add("active", I18n.T("ui.mobile.quests.active"), player.ActiveQuests.Count > 0 ? player.ActiveQuests.Count.ToString() : null);
                tabs.Add("available", I18n.T("ui.quest.available"), null);
                tabs.Select(tab, false);
                In(tabs.Cls("no-shrink", "mb-8"), Root);
                VisualElement body = In(K.Scroll("grow"), Root).contentContainer;
                // Any tab value other than "available" shows the player's own quests.
                if (tab == "available") {
                    Offers(body, player, catalogue, daily, activeIds, busy);
                }
                else {
                    Yours(body, player, busy);
                }
                return;
            }
            // The wide layout skips the tabs and shows both lists side by side under section
            // headers.
            var cols = In(K.Box("d-cols"), Root);
            VisualElement youCol = In(K.Scroll("d-col"), cols).contentContainer;
            VisualElement offerCol = In(K.Scroll("d-col", "ml-12"), cols).contentContainer;
            In(K.Section(I18n.T("ui.quest.yours", ("count", player.ActiveQuests.Count)), true), youCol);
            Yours(youCol, player, busy);
            In(K.Section(I18n.T("ui.quest.available"), true), offerCol);
            Offers(offerCol, player, catalogue, daily, activeIds, busy);
        }

        private void Yours(VisualElement into, PlayerState player, bool busy) {
            // Only the first quest flagged as tracked gets the large card. Any later flagged
            // quests are drawn as ordinary cards in the loop below.
            ActiveQuest tracked = null;
            foreach (ActiveQuest active in player.ActiveQuests) {
                if (active.Tracked && tracked == null) {
                    tracked = active;
                }
            }
            if (player.ActiveQuests.Count == 0) {
                VisualElement empty = In(K.Card("mb-8", "s-hero"), into);
                In(K.Text(I18n.T("quest.empty"), "t-24", "t-light", "wrap"), empty);
                In(K.Text(I18n.T("ui.quest.emptyHint"), "c-2", "wrap", "mt-8"), empty);
                // The browse button appears only on the narrow layout, because the wide layout
                // already shows the offers next to this column.
                if (Narrow) {
                    var browse = In(K.Button(I18n.T("ui.quest.available"), () => {
                        tab = "available";
                        Refresh();
                    }, K.Tone.Secondary).Cls("mt-12"), empty);
                    browse.style.alignSelf = Align.FlexStart;
                }
            }
            if (tracked != null) {
                Tracked(tracked, into, busy);
            }
            else if (player.ActiveQuests.Count > 0) {
                In(K.Notice(K.NoticeTone.Info, I18n.T("ui.quest.noneTracked"), I18n.T("ui.quest.noneTrackedHint")).Cls("mb-8"), into);
            }
            foreach (ActiveQuest active in player.ActiveQuests) {
                // A reference comparison skips only the one instance drawn as the tracked card.
                if (!ReferenceEquals(active, tracked)) {
                    Active(active, into, busy);
                }
            }
        }

        private void Offers(VisualElement into, PlayerState player, Catalogue catalogue, DailyStatus daily, HashSet<string> activeIds, bool busy) {
            int shown = 0;
            // Pass 0 lists daily-pool quests and pass 1 lists the rest, so rotating dailies always
            // come first.
            for (int pass = 0; pass < 2; pass++) {
                foreach (QuestInfo info in catalogue.Quests) {
                    if (activeIds.Contains(info.Id) || info.DailyPool != (pass == 0)) {
                        continue;
                    }
                    // A daily-pool quest is offered only when today's DailyQuestIds include it.
                    // Without a daily status, no daily quests are offered at all.
                    if (info.DailyPool && (daily == null || !daily.DailyQuestIds.Contains(info.Id))) {
                        continue;
                    }
                    // A daily quest already completed today is hidden, even though it is still in
                    // today's list.
                    if (info.DailyPool && daily != null && daily.CompletedDailyQuestIds.Contains(info.Id)) {
                        continue;
                    }
                    shown++;
                    Offer(info, into, player, busy);
                }
            }
            if (shown == 0) {
                // With nothing to offer, the message depends on the player: one text when they
                // already hold quests, another when they hold none.
                In(K.Empty(I18n.T(player.ActiveQuests.Count > 0 ? "ui.quest.allTaken" : "quest.browseEmpty")), into);
            }
            else {
                In(K.Text(I18n.T("ui.quest.offerNote"), "c-muted", "t-12", "wrap", "mt-4"), into);
            }
        }

        private void Tracked(ActiveQuest active, VisualElement into, bool busy) {
            // If no quest info is found, the card falls back to the raw id and leaves out the
            // counts, bar, location and rewards.
            QuestInfo info = Session.Quest(active.QuestId);
            string id = active.QuestId;
            VisualElement card = In(K.Card("mb-8", "s-hero", "d-row--on"), into);
            VisualElement head = In(K.Row(), card);
            In(K.Icon("crosshair", 14f, Theme.Accent).Cls("mr-8"), head);
            In(K.Text(I18n.T("quest.tracked"), "t-12", "c-accent", "grow"), head);
            if (info != null && info.DailyPool) {
                In(K.Badge(I18n.T("daily.rotatingQuest"), K.BadgeTone.Info), head);
            }
            In(K.Text(info != null ? Session.QuestName(info) : id, "t-24", "t-light", "wrap", "mt-4"), card);
            Description(info, card);
            if (info != null) {
                long need = info.ConditionCount;
                // Progress is capped at the goal. For example, progress 7 with a ConditionCount of
                // 5 shows 5 / 5, and the bar shows full.
                long have = Math.Min(active.Progress, need);
                VisualElement counts = In(K.Box("row-end", "mt-12"), card);
                In(K.Text(I18n.Number(have), "t-40", "t-light"), counts);
                In(K.Text("/ " + I18n.Number(need), "t-18", "c-muted", "ml-8", "s-baseline"), counts);
                In(new KBar("", KBar.Tone.Accent, false, 's').Cls("mt-4"), card).Set(have, need);
                Where(info, card);
                Rewards(info, card);
            }
            VisualElement actions = In(K.Box("row", "wrap-row", "mt-12"), card);
            // Untrack sends an empty id, which Ask records as "-" while it is pending.
            In(K.Button(I18n.T("quest.untrack"), () => Ask("", () => Session.TrackQuest("")), K.Tone.Secondary, K.Size.S).Cls("mr-8"), actions).SetEnabled(!busy);
            // The map button appears only when Nav can place the quest. It is not disabled while a
            // request is pending.
            if (info != null && App.Nav.Resolve(info).Found) {
                In(K.Button(I18n.T("ui.quest.showOnMap"), () => App.Shell.Open("map"), K.Tone.Secondary, K.Size.S, "map").Cls("mr-8"), actions);
            }
            In(K.Spacer(), actions);
            Abandon(id, actions, busy);
        }

        private void Active(ActiveQuest active, VisualElement into, bool busy) {
            QuestInfo info = Session.Quest(active.QuestId);
            string id = active.QuestId;
            VisualElement card = In(K.Card("mb-8"), into);
            VisualElement head = In(K.Box("row"), card);
            In(K.Text(info != null ? Session.QuestName(info) : id, "t-16", "t-medium", "grow", "wrap"), head);
            if (info != null && info.DailyPool) {
                In(K.Badge(I18n.T("daily.rotatingQuest"), K.BadgeTone.Info), head);
            }
            Description(info, card);
            if (info != null) {
                // The same cap as on the tracked card keeps the bar from going past full.
                In(new KBar("", KBar.Tone.Accent, true, 's').Cls("mt-8"), card).Set(Math.Min(active.Progress, info.ConditionCount), info.ConditionCount);
                Rewards(info, card);
            }
            VisualElement actions = In(K.Box("row", "mt-12"), card);
            // Tracking a quest here makes it the tracked card on the next redraw, once the
            // server's reply triggers a refresh.
            In(K.Button(I18n.T("quest.track"), () => Ask(id, () => Session.TrackQuest(id)), K.Tone.Secondary, K.Size.S, "crosshair"), actions).SetEnabled(!busy);
            In(K.Spacer(), actions);
            Abandon(id, actions, busy);
        }

        private void Abandon(string id, VisualElement into, bool busy) {
            // The confirm key includes the quest id, so each card's abandon confirmation stays
            // separate.
            In(App.Social.Confirm($"quest.abandon.{id}", I18n.T("quest.abandon"), () => Ask(id, () => Session.AbandonQuest(id)), K.Size.S), into).SetEnabled(!busy);
        }

        private void Where(QuestInfo info, VisualElement into) {
            MapStore maps = Map();
            string text;
            NavRules.Place place = App.Nav.Resolve(info);
            // A place name is shown only when a map store exists and Nav resolved a place.
            // Otherwise a generic line is shown.
            if (maps != null && place.Found) {
                Landmark landmark = place.Landmark;
                string name = landmark == null || string.IsNullOrEmpty(landmark.NameKey) ? "" : I18n.Def("sectors", landmark.NameKey);
                // For a portal with a destination, the text reads "Name → Destination", or "→
                // Destination" when the landmark has no name.
                if (landmark != null && landmark.Kind == LandmarkKind.Portal && !string.IsNullOrEmpty(landmark.DestinationSectorId)) {
                    name = (name.Length > 0 ? name + " → " : "→ ") + maps.SectorName(landmark.DestinationSectorId);
                }
                // With no usable name, the place's coordinates are shown instead.
                if (name.Length == 0) {
                    name = MapPage.Coords(place.X, place.Y);
                }
                text = I18n.T("ui.quest.whereAt", ("place", name));
            }
            else {
                // These four condition kinds use the "unknown" text, and every other kind uses the
                // "none" text.
                text = I18n.T(info.ConditionKind == QuestConditionKind.DestroyNpcs || info.ConditionKind == QuestConditionKind.DeliverResource || info.ConditionKind == QuestConditionKind.ReachSector || info.ConditionKind == QuestConditionKind.DeliverToStation ? "ui.quest.whereUnknown" : "ui.quest.whereNone");
            }
            VisualElement row = In(K.Row("mt-8"), into);
            In(K.Icon("map", 14f, Theme.TextMuted).Cls("mr-8"), row);
            In(K.Text(text, "c-2", "t-12", "wrap", "grow"), row);
        }

        private void Offer(QuestInfo info, VisualElement into, PlayerState player, bool busy) {
            VisualElement card = In(K.Card("mb-8"), into);
            VisualElement head = In(K.Box("row"), card);
            In(K.Text(I18n.Def("quests", info.NameKey), "t-16", "t-medium", "grow", "wrap"), head);
            if (info.DailyPool) {
                In(K.Badge(I18n.T("daily.rotatingQuest"), K.BadgeTone.Info), head);
            }
            Description(info, card);
            List<string> notes = new List<string>();
            // Repeat and prerequisite notes share one muted line, joined by a middle dot.
            if (info.RepeatIntervalHours > 0) {
                notes.Add(I18n.T("quest.repeatable", ("hours", info.RepeatIntervalHours)));
            }
            if (!string.IsNullOrEmpty(info.RequiresQuestId)) {
                notes.Add(I18n.T("ui.quest.requires", ("name", Session.NameOf(info.RequiresQuestId))));
            }
            if (notes.Count > 0) {
                In(K.Text(string.Join("  ·  ", notes), "c-muted", "t-12", "wrap", "mt-4"), card);
            }
            Rewards(info, card);
            VisualElement actions = In(K.Box("row", "mt-12"), card);
            string questId = info.Id;
            In(K.Spacer(), actions);
            // Below the minimum level, a disabled lock button replaces the accept button, and the
            // method returns before the accept button is built.
            if (player.Level < info.MinLevel) {
                In(K.Button(I18n.T("shop.needsLevel", ("level", info.MinLevel)), null, K.Tone.Secondary, K.Size.S, "lock"), actions).SetEnabled(false);
                return;
            }
            // Only the card whose id matches pendingId shows the pending label, and only while the
            // window is open. All accept buttons are disabled while any request is pending.
            In(K.Button(I18n.T(pendingId == questId && busy ? "shop.actionPending" : "quest.accept"), () => Ask(questId, () => Session.AcceptQuest(questId)), K.Tone.Primary, K.Size.S), actions).SetEnabled(!busy);
        }

        private void Description(QuestInfo info, VisualElement into) {
            // A missing quest info gets a muted placeholder line in place of a description.
            if (info == null) {
                In(K.Text(I18n.T("ui.quest.unknown"), "c-muted", "wrap", "mt-4"), into);
                return;
            }
            string text = Session.QuestDescription(info);
            // When the looked-up text equals the raw description key, it is treated as having no
            // text and nothing is drawn. Otherwise "{count}" is replaced with the goal count, so a
            // ConditionCount of 10 turns "{count}" into "10".
            if (text != info.DescriptionKey) {
                In(K.Text(text.Replace("{count}", info.ConditionCount.ToString()), "c-2", "wrap", "mt-4"), into);
            }
        }

        /// <summary>The rewards row of a quest card.</summary>
        private void Rewards(QuestInfo info, VisualElement into) {
            // No reward row is drawn unless at least one of the four reward amounts is positive.
            if (info.RewardMoney <= 0 && info.RewardPremium <= 0 && info.RewardXp <= 0 && info.RewardAmmoCount <= 0) {
                return;
            }
            VisualElement row = In(K.Box("row", "wrap-row", "mt-8"), into);
            In(K.Text(I18n.T("quest.reward"), "c-muted", "t-12", "mr-8"), row);
            if (info.RewardMoney > 0) {
                In(K.Price(info.RewardMoney, Currency.Money, true).Cls("mr-8"), row);
            }
            if (info.RewardPremium > 0) {
                In(K.Price(info.RewardPremium, Currency.Premium, true).Cls("mr-8"), row);
            }
            if (info.RewardXp > 0) {
                In(K.Text(I18n.T("quest.rewardXp", ("amount", I18n.Number(info.RewardXp))), "c-2", "t-medium", "mr-8"), row);
            }
            // The ammo icon and text each need both a positive count and an ammo id. Otherwise
            // nothing about ammo is drawn, even if the row header was already added.
            if (info.RewardAmmoCount > 0 && !string.IsNullOrEmpty(info.RewardAmmoId)) {
                In(ItemArt.Icon(Session, info.RewardAmmoId, 22f).Cls("mr-4"), row);
            }
            if (info.RewardAmmoCount > 0 && !string.IsNullOrEmpty(info.RewardAmmoId)) {
                In(K.Text(I18n.T("quest.rewardAmmo", ("amount", I18n.Number(info.RewardAmmoCount)), ("name", Session.NameOf(info.RewardAmmoId))), "c-2"), row);
            }
        }

        /// <summary>Every reward a quest pays, as the words the player reads.</summary>
        public static List<string> RewardLines(GameSession session, QuestInfo info) {
            // The lines come in the order money, XP, premium, ammo. This differs from the on-card
            // row, which shows premium before XP.
            List<string> lines = new List<string>();
            if (info == null) {
                return lines;
            }
            if (info.RewardMoney > 0) {
                lines.Add(I18n.T("quest.rewardMoney", ("amount", I18n.Number(info.RewardMoney))));
            }
            if (info.RewardXp > 0) {
                lines.Add(I18n.T("quest.rewardXp", ("amount", I18n.Number(info.RewardXp))));
            }
            if (info.RewardPremium > 0) {
                lines.Add(I18n.T("quest.rewardPremium", ("amount", I18n.Number(info.RewardPremium))));
            }
            if (info.RewardAmmoCount > 0 && !string.IsNullOrEmpty(info.RewardAmmoId)) {
                lines.Add(I18n.T("quest.rewardAmmo", ("amount", I18n.Number(info.RewardAmmoCount)), ("name", session.NameOf(info.RewardAmmoId))));
            }
            return lines;
        }

        /// <summary>"you finished X and earned: ..." for one completed quest, from the
        /// catalogue. Null when the id is unknown.</summary>
        public static string CompletedNotice(GameSession session, string questId) {
            // The notice uses the same reward lines as RewardLines, so the two always agree on
            // which rewards are listed.
            QuestInfo info = session.Quest(questId);
            if (info == null) {
                return null;
            }
            string name = session.QuestName(info);
            List<string> lines = RewardLines(session, info);
            // With no reward lines the short notice is used. Otherwise the lines are joined with "
            // · " into the rewards slot.
            return lines.Count == 0
                ? I18n.T("quest.completedNoticeNoReward", ("name", name))
                : I18n.T("quest.completedNotice", ("name", name), ("rewards", string.Join(" · ", lines)));
        }
    }
}
