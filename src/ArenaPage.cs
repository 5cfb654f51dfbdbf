/*
 * Shows the player's arena matchmaking state and the available arena modes, rebuilding the page
 * from ArenaStore and the session on every refresh. The constructor subscribes to store changes
 * and sets a one-second poll, and both redraw only while the shell shows this page. Show asks the
 * store for fresh data before drawing. Refresh draws two columns: status, cooldown and mode cards
 * on the left, and rules with a handbook link on the right.
 */
using System;
using System.Linq;
using UnityEngine.UIElements;
using Priviria.V1;
#pragma warning disable CS0618

namespace Selbevan.Client
{
    public class ArenaPage : DeckPage
    {
        readonly ArenaStore store;

        public override string Id => "arena";
        public override string Icon => "swords";

        public ArenaPage(GameSession session, SelbevanApp app, ArenaStore store) : base(session, app)
        {
            this.store = store;
            // Changes that arrive while another page is open are dropped here, and Show redraws
            // the page when it comes back.
            store.Changed += () => { if (this.Visible) this.Refresh(); };
            // Tick is evaluated first on every visible poll, so it runs even when queueing or a
            // cooldown would force the redraw anyway; those two cases keep the wait time and the
            // countdown ticking each second.
            Root.schedule.Execute(() => { if (this.Visible && (store.Tick() || store.Stage == ArenaStage.Queued || store.CooldownSeconds > 0)) Refresh(); }).Every(1000);
            PageTouch.Mark(Root);
        }

        /// <summary>
        /// True only when the shell exists, is open and its current page id equals this page's Id.
        /// </summary>
        bool Visible => App.Shell != null && App.Shell.IsOpen && App.Shell.CurrentId == Id;

        public override void Show()
        {
            store.Ask();
            Refresh();
        }

        public override void Refresh()
        {
            // Every refresh discards all children and rebuilds, so no element survives between
            // calls.
            Root.Clear();
            Header("", Root);
            var cat = Session.Catalogue;
            var me = Session.Player;
            // Without a catalogue, a player or an available store, only the placeholder is drawn
            // and the columns are never built.
            if (cat == null || me == null || !store.Available) { K.Empty(I18n.T("arenaReason.arena_disabled")).In(Root); return; }

            VisualElement left, right;
            Columns(Root, out left, out right);

            if (store.Notice.Length > 0) K.Notice(K.NoticeTone.Warning, store.Notice).Cls("mb-8").In(left);

            var s = store.State;
            var stage = store.Stage;
            if (stage == ArenaStage.Queued)
            {
                var queued = K.Card("mb-8").In(left);
                K.Text(I18n.T("arena.queued"), "t-16", "t-medium", "wrap").In(queued);
                // Seconds in queue by the server's clock, using integer division and clamped at
                // zero: a 95500 ms gap gives 95, and a queue time later than the server's now
                // gives 0.
                long waited = Math.Max(0, (store.ServerNowMs - s.QueuedAtUnixMs) / 1000);
                K.Text(ArenaStore.ModeName(store.Mode(s.ModeId)) + "  ·  " + Ui.Time(waited) + (s.QueueSize > 0 ? "  ·  " + I18n.T("ui.arena.queueSize", ("count", s.QueueSize)) : ""), "c-2", "t-13", "mt-4").In(queued);
                K.Button(I18n.T("arena.leave"), store.Leave, K.Tone.Secondary, K.Size.M).Cls("mt-12").In(queued).style.alignSelf = Align.FlexStart;
            }
            else if (stage == ArenaStage.Found || stage == ArenaStage.Starting || stage == ArenaStage.InMatch || stage == ArenaStage.Result)
            {
                var match = K.Card("mb-8").In(left);
                // Found and Starting get their own headings, while InMatch and Result share the
                // in-match text.
                K.Text(stage == ArenaStage.Starting ? I18n.T("arena.starting") : stage == ArenaStage.Found ? I18n.T("arena.matchFound") : I18n.T("arenaReason.in_match"), "t-16", "t-medium", "wrap").In(match);
            }

            long cooldown = store.CooldownSeconds;
            // While queued, no cooldown notice is shown; the queued card already describes the
            // state.
            if (stage != ArenaStage.Queued && cooldown > 0) K.Notice(K.NoticeTone.Info, I18n.T("arenaReason.cooldown"), Ui.Time(cooldown)).Cls("mb-8").In(left);

            K.Section(I18n.T("arena.title")).In(left);
            // Joining is allowed only from Idle or Unspecified, so every other stage disables the
            // join buttons.
            bool canQueue = stage == ArenaStage.Idle || stage == ArenaStage.Unspecified;
            foreach (var mode in cat.ArenaModes)
            {
                // The button callbacks below capture mo, so each one refers to this iteration's
                // mode.
                var mo = mode; var card = K.Card("mb-8").In(left);
                var head = K.Row().In(card);
                // The icon name is the mode id with dots turned into hyphens, so "duel.solo"
                // becomes "duel-solo". A null id becomes empty, and the icon is drawn only if that
                // art exists.
                string art = (mo.Id ?? "").Replace('.', '-');
                if (K.Art(art) != null) K.Icon(art, 40, Theme.TextPrimary).Cls("mr-12").In(head);
                K.Text(ArenaStore.ModeName(mo), "t-16", "t-medium", "grow", "wrap").In(head);
                var rating = store.Rating(mo.Id);
                if (rating != null) K.Text($"{rating.Rating}", "t-24", "t-light").In(head);
                K.Text(I18n.T("ui.arena.rules", ("wins", mo.RoundsToWin), ("rounds", mo.MaxRounds), ("seconds", mo.RoundSeconds)), "c-2", "t-13", "wrap", "mt-4").In(card);
                if (rating != null) K.Text(I18n.T("ui.arena.record", ("games", rating.Games), ("wins", rating.Wins), ("losses", rating.Losses), ("draws", rating.Draws)) + (rating.Ranked ? "" : "  ·  " + I18n.T("ui.arena.unranked")), "c-muted", "t-12", "wrap", "mt-4").In(card);
                var actions = K.Box("row", "wrap-row", "mt-12").In(card); actions.style.alignItems = Align.Center;
                bool eligible = me.Level >= mo.MinLevel;
                // The button is enabled only with a queueable stage, a level at least MinLevel and
                // no running cooldown. When the level is too low, the label shows the required
                // level instead.
                K.Button(eligible ? I18n.T("arena.join") : I18n.T("ui.arena.fromLevel", ("level", mo.MinLevel)), () => store.Join(mo.Id), K.Tone.Primary, K.Size.M, "swords").Cls("mr-8").In(actions).SetEnabled(canQueue && eligible && cooldown <= 0);
                // The static preselection is set before opening, so the leaderboard page starts on
                // arena rating for this mode.
                K.Button(I18n.T("ui.nav.compete.leaderboards"), () => { LeaderboardPage.Preselect = LeaderboardKind.ArenaRating; LeaderboardPage.PreselectArenaMode = mo.Id; App.Shell.Open("compete.leaderboards"); }, K.Tone.Secondary, K.Size.M, "chart-column").In(actions);
                if (mo.TeamSize > 1) K.Text(I18n.T("ui.arena.groupNote", ("size", mo.TeamSize)), "c-muted", "t-12", "wrap", "mt-8").In(card);
            }

            K.Section(I18n.T("ui.arena.how")).In(right);
            var rules = K.Card("mb-8").In(right);
            foreach (var line in new[] { "ui.arena.how.ship", "ui.arena.how.nothingLost", "ui.arena.how.rating", "arena.repeatNote" })
                K.Text("·  " + I18n.T(line), "c-2", "wrap", "mb-8").In(rules);
            // The handbook button appears only when the entry exists and is not locked.
            var handbookArena = App.Handbook.Entry("handbook.arena");
            if (handbookArena != null && !App.Handbook.Locked(handbookArena))
                K.Button(I18n.T("ui.handbook.read"), () => { HandbookPage.Preselect = handbookArena.Id; App.Shell.Open("system.handbook"); }, K.Tone.Secondary, K.Size.S, "book-open").In(rules).style.alignSelf = Align.FlexStart;
        }
    }
}
