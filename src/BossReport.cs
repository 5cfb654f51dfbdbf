/*
 * Shows the server's ranking for a finished boss fight in a dialog that is built once in the
 * constructor and refilled on each Open. It subscribes to the boss store's Finished event and
 * opens by itself only when the local player is among the result's entries and the welcome has no
 * nonzero InstanceClosesAtUnixMs. A new welcome closes it. Reopen shows the store's last result
 * again. Update has to be called regularly so the dialog closes once the session logs out or
 * terminates.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// Boss result / ranking dialog. The numbers are the server's; this screen
    /// only reads them. Opens by itself when the boss dies while the player is
    /// on it, can be reopened, and links straight into "Boss fastest kill".
    /// </summary>
    public class BossReport
    {
        public readonly VisualElement Root;
        public bool IsOpen { get; private set; }

        private readonly GameSession session;
        private readonly SelbevanApp app;
        private readonly Label title;
        private readonly VisualElement body;
        /// <summary>
        /// Catalogue id of the NPC whose NameKey matches the result, set in Open; stays empty when
        /// nothing matches. The fastest-kill button reads it when clicked, so it reflects the most
        /// recent Open.
        /// </summary>
        private string bossId = "";

        public BossReport(GameSession session, SelbevanApp app)
        {
            this.session = session;
            this.app = app;

            VisualElement footer;
            Root = K.Dialog("", out body, out footer, Close, 620);
            // Kept so Open can retitle the dialog for each boss.
            title = Root.Q<Label>(className: "k-dialog__title");

            // The button closes this dialog and sets the leaderboard page's static preselection
            // before Shell.Open runs.
            Ui.In(K.Button(I18n.T("ui.boss.fastest"),
                () => { Close(); LeaderboardPage.Preselect = LeaderboardKind.BossFastestKill; LeaderboardPage.PreselectBoss = bossId; app.Shell.Open("compete.leaderboards"); },
                K.Tone.Secondary), footer);
            Ui.In(K.Button(I18n.T("hud.close"), Close), footer);

            // Starts hidden, matching IsOpen being false.
            Ui.Show(Root, false);
            PageTouch.Mark(Root);
            PageTouch.SafePadding(Root, 6f);

            // The subscription goes to the store For returns at construction time. No auto-open
            // happens while the welcome's InstanceClosesAtUnixMs is nonzero, or when the player is
            // not in the listed entries.
            BossStore.For(session).Finished += result =>
            {
                if (session.Welcome != null && session.Welcome.InstanceClosesAtUnixMs != 0) return;
                if (OnIt(result))
                    Open(result);
            };
            // Close does nothing when the dialog is already closed, so every welcome can call it.
            session.WelcomeReceived += Close;
        }

        /// <summary>
        /// A linear scan over the listed entries only. A player who took part but was cut from
        /// Entries returns false, so the dialog does not open for them.
        /// </summary>
        private bool OnIt(BossResult result)
        {
            foreach (var entry in result.Entries)
                if (entry.EntityId == session.SelfId) return true;
            return false;
        }

        public void Open(BossResult result)
        {
            // Reopen passes LastResult, which is null until a result has arrived; nothing changes
            // in that case.
            if (result == null) return;

            // Reset first so the previous boss's id does not carry over. The loop keeps the last
            // NPC whose NameKey matches.
            bossId = "";
            if (session.Catalogue != null)
                foreach (var npc in session.Catalogue.Npcs)
                    if (npc.NameKey == result.NameKey) bossId = npc.Id;

            title.text = I18n.T("bossFight.rankingTitle", ("name", I18n.Def("npcs", result.NameKey)));

            // Only the body is rebuilt; the footer buttons from the constructor stay.
            body.Clear();

            var head = Ui.In(K.Box("row", "wrap-row", "mb-12"), body);
            head.style.alignItems = Align.Center;
            // No portrait box is added when K.Portrait returns null.
            var portrait = K.Portrait(bossId);
            if (portrait != null)
                Ui.In(K.Box("br-portrait"), head).style.backgroundImage = new StyleBackground(portrait);
            Ui.In(K.Text(I18n.T("bossFight.rankingTime", ("time", Clock(result.KillSeconds))),
                "t-16", "t-medium", "mr-8"), head);
            if (result.Enraged)
                Ui.In(K.Badge(I18n.T("bossFight.rankingEnraged"), K.BadgeTone.Danger), head);

            var scroll = Ui.In(K.Scroll(), body);
            scroll.style.maxHeight = PageTouch.Phone ? 190 : 340;

            var headerRow = Ui.In(K.Box("row", "mb-4"), scroll);
            // The header cells use the same widths as the data rows (44, grow with margin 14, 96,
            // 96, 56, 84) so the columns line up. The empty label and the empty last cell fill the
            // name and outcome columns.
            Cell(headerRow, I18n.T("bossFight.rankingRank"), 44, "c-muted", "t-12");
            Ui.In(K.Text("", "grow"), headerRow).style.marginLeft = 14;
            Cell(headerRow, I18n.T("bossFight.rankingDamage"), 96, "c-muted", "t-12");
            Cell(headerRow, I18n.T("bossFight.rankingGenerators"), 96, "c-muted", "t-12");
            Cell(headerRow, I18n.T("bossFight.rankingDeaths"), 56, "c-muted", "t-12");
            Cell(headerRow, "", 84, "c-muted", "t-12");

            bool mentionedSelf = false;
            foreach (var entry in result.Entries)
            {
                var on = entry.EntityId == session.SelfId;
                mentionedSelf |= on;

                var row = Ui.In(K.Box("d-row", "mb-4"), scroll);
                row.style.minHeight = 40;
                row.EnableInClassList("d-row--on", on);
                // Unqualified entries are still listed, dimmed to 0.55 opacity.
                if (!entry.Qualified) row.style.opacity = 0.55f;

                Cell(row, entry.Rank.ToString(), 44, "t-14", "t-medium");
                // An empty name falls back to the "unknown" text and is drawn muted.
                var name = Ui.In(K.Text(string.IsNullOrEmpty(entry.Name)
                    ? I18n.T("bossFight.rankingUnknown") : entry.Name, "t-14", "grow", "nowrap"), row);
                name.style.marginLeft = 14;
                // A shrink of 1 with a zero basis and hidden overflow makes the name take the
                // leftover width and clip, instead of pushing the fixed-width cells out of the
                // row.
                name.style.flexShrink = 1;
                name.style.flexBasis = 0;
                name.style.overflow = Overflow.Hidden;
                if (string.IsNullOrEmpty(entry.Name)) name.AddToClassList("c-muted");
                Cell(row, I18n.Number(entry.Damage), 96, "t-13");
                // Zero generators and zero deaths both show a dash instead of 0.
                Cell(row, entry.GeneratorsDestroyed > 0 ? entry.GeneratorsDestroyed.ToString() : "–", 96, "t-13");
                Cell(row, entry.Deaths > 0 ? entry.Deaths.ToString() : "–", 56, "t-13");
                Cell(row, I18n.T(entry.Survived ? "bossFight.rankingSurvived" : "bossFight.rankingFallen"),
                    84, "t-12", entry.Survived ? "c-success" : "c-muted");
            }

            // Example: 25 participants with 10 entries gives 15 more. A zero or negative
            // difference shows no line.
            int more = result.TotalParticipants - result.Entries.Count;
            if (more > 0)
                Ui.In(K.Text(I18n.T("bossFight.rankingMore", ("count", more)),
                    "c-muted", "t-12", "mt-8"), body);
            // The "not listed" note appears only when the player is absent from the entries and
            // some participants were left out.
            if (!mentionedSelf && more > 0)
                Ui.In(K.Text(I18n.T("ui.boss.notListed"),
                    "c-muted", "t-12", "wrap", "mt-4"), body);

            // Opening an already open dialog only refreshes its contents. ReleaseAllFiring runs
            // only when the dialog goes from closed to open.
            if (!IsOpen)
            {
                IsOpen = true;
                Ui.Show(Root, true);
                session.ReleaseAllFiring();
            }
        }

        private static void Cell(VisualElement row, string text, float width, params string[] classes)
        {
            // Cells have a fixed width, do not wrap or shrink, and are right-aligned.
            var label = Ui.In(Ui.Cls(K.Text(text, classes), "nowrap", "no-shrink"), row);
            label.style.width = width;
            label.style.unityTextAlign = TextAnchor.MiddleRight;
        }

        public static string Clock(double seconds)
        {
            // Floors to whole seconds and clamps negatives to 0. Example: 125.7 becomes 125, shown
            // as "2:05". Minutes are not capped, so 3725 gives "62:05".
            int s = Mathf.Max(0, Mathf.FloorToInt((float)seconds));
            return (s / 60) + ":" + (s % 60).ToString("00");
        }

        public void Update()
        {
            if (!IsOpen) return;
            // Nothing else closes the dialog on its own apart from a welcome.
            if (session.Phase == SessionPhase.LoggedOut || session.Phase == SessionPhase.Terminated) Close();
        }

        public void Reopen() => Open(BossStore.For(session).LastResult);

        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            Ui.Show(Root, false);
        }
    }
}
