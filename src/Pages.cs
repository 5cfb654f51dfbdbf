/*
 * Two shell pages that rebuild their Root from scratch on every Refresh. The overview lists badge
 * notices that open nodes in the shell's tree, the first tracked quest, and a status card with
 * location, cargo and shortcuts. The game page is the pause menu. There, logout and quit need two
 * presses: the armed field names the button waiting for confirmation, a press arms it with a 3
 * second deadline, and a 250 ms poll disarms it and redraws if the page is on screen. Show clears
 * the arm on every opening.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// The default page: what is wrong, what to pick up, where you are.
    /// </summary>
    public class OverviewPage : DeckPage
    {
        public override string Id => "overview";
        public override string Icon => "layout-dashboard";

        public OverviewPage(GameSession session, SelbevanApp app) : base(session, app) { }

        public override void Refresh()
        {
            // Clearing first makes each Refresh a full rebuild. The header is placed before the
            // player check, so it appears even when there is no player state.
            Root.Clear();
            Header("", Root);
            PlayerState s = Session.Player;
            // With no player state the page shows only its header.
            if (s == null) return;

            Columns(Root, out VisualElement notices, out VisualElement status);

            // What needs doing, with the way in. When there is nothing, say so: an empty list
            // would look the same as a broken one.
            Ui.In(K.Section(I18n.T("ui.nav.overview.notices"), true), notices);
            IReadOnlyList<Badges.Notice> due = App.Badges.Notices;
            if (due.Count == 0)
                Ui.In(K.Card("mb-8"), notices).Add(K.Text(I18n.T("ui.nav.overview.noNotices"), "c-2", "wrap"));
            foreach (Badges.Notice notice in due)
            {
                string node = notice.NodeId;
                // Find returns null for an id the tree does not know; the row then uses a bell
                // icon and leaves out the breadcrumb line.
                NavNode target = App.Shell.Tree.Find(node);
                Button row = new Button(() => App.Shell.Open(node));
                row.RemoveFromClassList("unity-button");
                Ui.In(row.Cls("d-row", "d-row--click", "n-notice"), notices);
                Ui.In(K.Icon(target != null ? target.Icon : "bell", 18f, Theme.TextSecondary).Cls("mr-12"), row);
                VisualElement lines = Ui.In(K.Col("grow", "ml-12"), row);
                // A zero basis that may shrink lets the text column take the remaining width and
                // wrap, instead of pushing the chevron out of the row.
                lines.style.flexShrink = 1f;
                lines.style.flexBasis = 0f;
                Ui.In(K.Text(notice.Text, "t-14", "t-medium", "wrap"), lines);
                // A tab such as "ship.fit" shows "<ship label> › <fit label>"; a root shows only
                // its own label.
                if (target != null) Ui.In(K.Text(target.Parent != null ? target.Parent.Label + " › " + target.Label : target.Label, "c-muted", "t-12"), lines);
                Ui.In(K.Icon("chevron-right", 18f, Theme.TextMuted).Cls("ml-8"), row);
            }

            // One quest to go back to; the whole log is a tap away.
            Ui.In(K.Section(I18n.T("ui.nav.overview.continue"), false), notices);
            ActiveQuest tracked = null;
            foreach (ActiveQuest aq in s.ActiveQuests)
                if (aq.Tracked && tracked == null) tracked = aq;
            VisualElement quest = Ui.In(K.Card("mb-8"), notices);
            if (tracked != null)
            {
                Ui.In(K.Text(Session.NameOf(tracked.QuestId), "t-18", "t-medium", "wrap"), quest);
                Ui.In(K.Text(I18n.T("ui.nav.overview.tracked"), "c-2", "t-13", "mt-4"), quest);
            }
            else
            {
                // Picks a different message for quests that exist but none tracked and for no
                // quests at all.
                string none = I18n.T(s.ActiveQuests.Count > 0 ? "ui.quest.noneTracked" : "quest.empty");
                Ui.In(K.Text(none, "t-18", "t-light", "wrap"), quest);
            }
            Ui.In(K.Button(I18n.T("ui.nav.missions.quests"), () => App.Shell.Open("missions.quests"), K.Tone.Secondary, K.Size.M, "list-checks").Cls("mt-12"), quest).style.alignSelf = Align.FlexStart;

            Ui.In(K.Section(I18n.T("ui.nav.overview.status"), true), status);
            VisualElement condition = Ui.In(K.Card("mb-8"), status);
            bool docked = s.AtStation;
            bool safe = s.InProtectionZone;
            // Docked or in a protection zone gives an info tone, otherwise a warning. When both
            // hold, the docked text is used.
            Ui.In(K.Notice(docked || safe ? K.NoticeTone.Info : K.NoticeTone.Warning,
                I18n.T(docked ? "ui.pause.docked" : safe ? "ui.pause.safe" : "ui.pause.exposed"),
                I18n.T("ui.nav.game.noPause")).Cls("mb-12"), condition);
            // Without welcome data the sector row is left out.
            if (Session.Welcome != null)
                Ui.In(K.KeyValue(I18n.T("ui.map.currentSector"), App.Maps.SectorName(Session.Welcome.SectorId)), condition);
            // Shows the units carried against capacity.
            Ui.In(K.KeyValue(I18n.T("hud.cargo"), GameSession.CargoUnits(s) + " / " + s.CargoCapacity), condition);
            VisualElement shortcuts = Ui.In(K.Box("row", "wrap-row", "mt-12"), condition);
            Ui.In(K.Button(I18n.T("ui.nav.map"), () => App.Shell.Open("map"), K.Tone.Secondary, K.Size.M, "map").Cls("mr-8", "mb-8"), shortcuts);
            Ui.In(K.Button(I18n.T("ui.nav.station"), () => App.Shell.Open("station"), K.Tone.Secondary, K.Size.M, "anchor").Cls("mr-8", "mb-8"), shortcuts);
        }
    }

    /// <summary>
    /// The game itself: the pause menu.
    /// </summary>
    public class SystemPage : DeckPage
    {
        public override string Id => "system-game";
        public override string Icon => "play";

        /// <summary>
        /// First press arms, second performs — without this a single tap could end a session.
        /// </summary>
        private string armed = "";
        /// <summary>
        /// Unscaled-time deadline, set 3 seconds after arming.
        /// </summary>
        private float armedUntil;

        public SystemPage(GameSession session, SelbevanApp app) : base(session, app)
        {
            // Disarms once the time to confirm has run out.
            Root.schedule.Execute(() =>
            {
                // Because this runs every 250 ms, disarming can come up to about a quarter second
                // after the deadline. The page is redrawn only while it is the shell's current
                // page.
                if (armed.Length > 0 && Time.unscaledTime > armedUntil)
                {
                    armed = "";
                    if (App.Shell != null && App.Shell.CurrentId == Id) Refresh();
                }
            }).Every(250);
        }

        public override void Show()
        {
            // Reopening the menu never lands on a pending confirmation.
            armed = "";
            Refresh();
        }

        public override void Refresh()
        {
            Root.Clear();
            Header("", Root);
            VisualElement list = Ui.In(K.Scroll("grow"), Root).contentContainer;
            VisualElement body = Ui.In(K.Card("n-game"), list);

            PlayerState s = Session.Player;
            bool docked = s != null && s.AtStation;
            bool safe = s != null && s.InProtectionZone;
            Ui.In(K.Notice(docked || safe ? K.NoticeTone.Info : K.NoticeTone.Warning,
                I18n.T(docked ? "ui.pause.docked" : safe ? "ui.pause.safe" : "ui.pause.exposed"),
                I18n.T("ui.nav.game.noPause")).Cls("mb-18"), body);

            Item(body, "ui.pause.resume", "play", () => App.Shell.Close(), K.Tone.Primary);
            // Offered only outside web and touch builds; the label and icon follow the current
            // fullscreen state at the time the page is drawn.
            if (!SelbevanApp.IsWeb && !SelbevanApp.Touch)
                Item(body, Screen.fullScreen ? "ui.pause.windowed" : "ui.pause.fullscreen",
                    Screen.fullScreen ? "minimize" : "maximize", ToggleFullscreen);

            Ui.In(K.Divider().Cls("mt-12", "mb-12"), body);
            // Leaving to the start screen runs at once, with no confirmation step.
            Item(body, "ui.toStart", "house", () => { App.Shell.Close(); Session.LeaveOrderly(GameSession.LeaveGoal.StartScreen); });
            Confirmed(body, "logout", "ui.logout", "log-out", () => { App.Shell.Close(); App.Logout(); });
            // Only where the game owns its window can it be quit from here.
            if (!SelbevanApp.IsWeb && !SelbevanApp.Touch)
                Confirmed(body, "quit", "ui.pause.quit", "power", () => { App.Shell.Close(); Application.Quit(); });
            Ui.In(K.Text(I18n.T("logout.hint"), "c-muted", "t-12", "wrap", "mt-12"), body);
        }

        private static void Item(VisualElement into, string key, string icon, System.Action run, K.Tone tone = K.Tone.Secondary) =>
            Ui.In(K.Button(I18n.T(key), run, tone, K.Size.L, icon).Cls("n-game__item"), into);

        private void Confirmed(VisualElement into, string id, string key, string icon, System.Action run)
        {
            // armed holds a single id, so arming quit disarms logout. The armed button shows the
            // confirm text and switches from the danger tone to secondary.
            bool ask = armed == id;
            Ui.In(K.Button(ask ? I18n.T("ui.pause.really") : I18n.T(key), () =>
            {
                // Reads armed at click time, not the value of ask captured when the button was
                // drawn.
                if (armed == id)
                {
                    armed = "";
                    run();
                }
                else
                {
                    armed = id;
                    // Uses unscaled time, so the confirmation window does not depend on the game's
                    // time scale.
                    armedUntil = Time.unscaledTime + 3f;
                    Refresh();
                }
            }, ask ? K.Tone.Secondary : K.Tone.Danger, K.Size.L, icon).Cls("n-game__item"), into);
        }

        private void ToggleFullscreen()
        {
            // Windowed mode uses a fixed 1600 by 900 size, and fullscreen uses the display's
            // system resolution. The redraw below waits 400 ms so the label reads the new state.
            if (Screen.fullScreen)
                Screen.SetResolution(1600, 900, FullScreenMode.Windowed);
            else
                Screen.SetResolution(Display.main.systemWidth, Display.main.systemHeight, FullScreenMode.FullScreenWindow);
            // The change is not visible in the same frame; without this the row keeps its old
            // label until the menu is reopened.
            Root.schedule.Execute(() => { if (App.Shell != null && App.Shell.CurrentId == Id) Refresh(); }).StartingIn(400);
        }
    }
}
