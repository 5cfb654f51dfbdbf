/*
 * Two modal prompts for a new account, each driven by GameSession events rather than polled.
 * FactionPicker rebuilds its content on every catalogue, welcome or account change and on each
 * card click, holding the pending choice in a field until confirm sends it through
 * session.Api.SetFaction. NamePicker builds its dialog once in its constructor, and later calls
 * only re-check visibility and the confirm button. Its Needed test requires a faction to be set
 * already, so it waits until FactionPicker writes faction_id locally. Both resume on the main
 * thread after each awaited API call before touching UI or session state, and their Dev methods
 * run the same code as the buttons.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    // The faction prompt for an account that has no faction yet: one card with its symbol for each
    // player faction, then a confirm button. It hides once a faction is set.
    public class FactionPicker
    {
        public readonly VisualElement Root;
        private readonly GameSession session;
        private bool busy;
        private bool failed;
        /// <summary>
        /// Id of the highlighted card; empty means nothing is picked, which keeps confirm disabled.
        /// It outlives each rebuild because Refresh reads it every time.
        /// </summary>
        private string chosen = "";

        public FactionPicker(GameSession session)
        {
            this.session = session;
            Root = K.Box("k-scrim");
            Ui.Show(Root, false);
            PageTouch.Mark(Root);
            PageTouch.SafePadding(Root);
            // All three events go to Refresh, which recomputes the need from Account and
            // Catalogue, so the order in which they arrive does not matter.
            session.CatalogueChanged += Refresh;
            session.WelcomeReceived += Refresh;
            session.AccountChanged += Refresh;
            session.PhaseChanged += () => { if (session.Phase == SessionPhase.LoggedOut) Ui.Show(Root, false); };
        }

        private void Refresh()
        {
            // Needed only while an account exists, its faction_id is null or empty, and the
            // catalogue has loaded, since the cards are built from Catalogue.Factions.
            bool needed = session.Account != null && string.IsNullOrEmpty(session.Account.faction_id)
                && session.Catalogue != null;
            Ui.Show(Root, needed);
            if (!needed) return;
            // The content is rebuilt from scratch on each call, so the highlight, the confirm
            // state and the error notice follow the current field values.
            Root.Clear();
            var col = Ui.In(K.Col(), Root);
            col.style.alignItems = Align.Center;
            Ui.In(K.Text(I18n.T("factionPicker.title"), "t-30", "t-light"), col);
            Ui.In(K.Text(I18n.T("factionPicker.subtitle"), "c-2", "wrap", "center-text", "mt-8"), col)
                .style.maxWidth = 520;
            bool compact = PageTouch.Phone;
            var row = Ui.In(K.Box("row", compact ? "mt-12" : "mt-24"), col);
            foreach (FactionInfo f in session.Catalogue.Factions)
            {
                // Factions flagged Npc get no card.
                if (f.Npc) continue;
                // Copied to a local so that each card's click handler stores its own faction id.
                string id = f.Id;
                Color tone = Theme.Token(f.ColorToken);
                // A click only records the choice and rebuilds to move the highlight; nothing is
                // sent until confirm is pressed.
                var card = new Button(() => { chosen = id; Refresh(); });
                card.RemoveFromClassList("unity-button");
                Ui.In(Ui.Cls(card, "a-card", "glass"), row);
                card.style.width = compact ? 180 : 220;
                card.style.marginLeft = card.style.marginRight = 8;
                card.style.alignItems = Align.Center;
                if (compact) card.style.paddingTop = card.style.paddingBottom = 18;
                // The picked card gets all four borders in its faction's colour.
                if (chosen == id) card.style.borderLeftColor = card.style.borderRightColor =
                    card.style.borderTopColor = card.style.borderBottomColor = tone;
                var mark = Ui.In(new FactionMark(compact ? 56 : 72), card);
                mark.Set(f.Symbol, tone, f.Id);
                Ui.In(K.Text(I18n.Def("factions", f.NameKey), "t-18", "t-medium", "mt-12"), card).style.color = tone;
            }
            var choose = Ui.In(Ui.Cls(K.Button(I18n.T("factionPicker.confirm"), () => Choose(chosen),
                K.Tone.Primary, K.Size.L), compact ? "mt-12" : "mt-24"), col);
            choose.style.minWidth = 240;
            // Enabled once a faction is picked and while no request is in flight.
            choose.SetEnabled(chosen.Length > 0 && !busy);
            // Shown after a failed SetFaction until a later success clears failed.
            if (failed) Ui.Cls(Ui.In(K.Notice(K.NoticeTone.Danger, I18n.T("apiError.UNKNOWN_ERROR")), col), "mt-12");
        }

        // Picks a faction without a pointer, through the same path the confirm button takes.
        public void DevChoose(string id) { Choose(id); }

        private async void Choose(string id)
        {
            // Ignores repeat presses while a request is pending, and calls with an empty id.
            if (busy || id.Length == 0) return;
            busy = true;
            bool ok = await session.Api.SetFaction(id);
            await Awaiters.MainThread;
            busy = false;
            // If the account was cleared while waiting, the result is dropped.
            if (session.Account == null) return;
            if (ok)
            {
                // Writing faction_id locally makes later Refresh calls find the prompt not needed,
                // and it satisfies the faction test in NamePicker.Needed.
                session.Account.faction_id = id;
                failed = false;
                Ui.Show(Root, false);
            }
            else { failed = true; Refresh(); }
        }
    }

    // The "name yourself" prompt, shown once the faction is set so a fresh account starts with a
    // name of its own. "Later" hides it until the next connection.
    public class NamePicker
    {
        public readonly VisualElement Root;
        private readonly GameSession session;
        private readonly KInput input;
        private readonly Button confirm;
        private bool busy;
        /// <summary>
        /// Set by Later or by a successful name change; it keeps the prompt closed until a
        /// LoggedOut phase or DevReopen clears it.
        /// </summary>
        private bool later;
        /// <summary>
        /// Whether the input has been prefilled for the current opening; cleared together with
        /// later.
        /// </summary>
        private bool built;

        public NamePicker(GameSession session)
        {
            this.session = session;
            Root = K.Box("k-scrim");
            Ui.Show(Root, false);
            PageTouch.Mark(Root);
            PageTouch.SafePadding(Root);

            var card = Ui.In(K.Box("k-dialog"), Root);
            card.style.paddingLeft = card.style.paddingRight = 28;
            card.style.paddingTop = card.style.paddingBottom = 24;
            Ui.In(K.Text(I18n.T("namePicker.title"), "t-24", "t-light"), card);
            Ui.In(K.Text(I18n.T("namePicker.subtitle"), "c-2", "wrap", "mt-8", "mb-16"), card);
            input = Ui.In(K.Input(I18n.T("options.displayNameLabel"), false, 20).OnSubmit(Choose), card);
            var actions = Ui.In(K.Row("mt-16"), card);
            actions.style.justifyContent = Justify.FlexEnd;
            Ui.In(Ui.Cls(K.Button(I18n.T("namePicker.later"), Later, K.Tone.Ghost), "mr-8"), actions);
            confirm = Ui.In(K.Button(I18n.T("namePicker.confirm"), Choose), actions);

            session.PlayerStateChanged += Refresh;
            session.AccountChanged += Refresh;
            session.PhaseChanged += () =>
            {
                // Logging out resets both flags, so the next connection asks again with a freshly
                // prefilled input.
                if (session.Phase == SessionPhase.LoggedOut)
                {
                    later = false;
                    built = false;
                }
                Refresh();
            };
        }

        /// <summary>
        /// Shown only while playing a non-demo session whose player still has a name choice
        /// pending, whose account already has a faction, and which has not been put off with later.
        /// </summary>
        private bool Needed => session.Phase == SessionPhase.Playing &&
            !session.IsDemo &&
            session.Player != null && session.Player.NameChoicePending &&
            session.Account != null && !string.IsNullOrEmpty(session.Account.faction_id) && !later;

        public bool IsOpen => Root.style.display != DisplayStyle.None;

        // The player's answer without a pointer, through the same code a clicked button runs.
        public void DevChoose(string name)
        {
            input.Value = name;
            Choose();
        }

        /// <summary>
        /// Text of the input's error label, found by its k-input__error class, or empty when no
        /// such label exists.
        /// </summary>
        public string DevError => input.Q<Label>(null, "k-input__error")?.text ?? "";
        public bool DevBusy => busy;

        private void Refresh()
        {
            bool needed = Needed;
            Ui.Show(Root, needed);
            if (!needed) return;
            // Prefill happens once per opening, so the repeated Refresh calls from state events do
            // not overwrite what the player is typing.
            if (!built)
            {
                built = true;
                input.Value = session.Account?.display_name ?? "";
                input.SetError(null);
            }
            confirm.SetEnabled(!busy);
        }

        // Asks again on the next connection.
        public void DevLater() { Later(); }

        // Starts fresh, as the next connection does.
        public void DevReopen()
        {
            later = false;
            built = false;
            Refresh();
        }

        private void Later()
        {
            later = true;
            Refresh();
        }

        private async void Choose()
        {
            // Trimmed first, so "  ab " counts as "ab" and fails the 3 to 20 character check
            // below.
            string chosen = (input.Value ?? "").Trim();
            if (busy) return;
            if (chosen.Length < 3 || chosen.Length > 20)
            {
                input.SetError(I18n.T("options.displayNameInvalid"));
                return;
            }
            // Refresh here disables confirm for the length of the request.
            busy = true;
            Refresh();
            string error = null;
            try { await session.Api.SetDisplayName(chosen); }
            catch (ApiException ex)
            {
                // An ApiException whose Code has an apiError.<Code> translation shows that text;
                // any other code, or any other exception, shows the UNKNOWN_ERROR text.
                error = I18n.Has("apiError." + ex.Code) ? I18n.T("apiError." + ex.Code) : I18n.T("apiError.UNKNOWN_ERROR");
            }
            catch (Exception) { error = I18n.T("apiError.UNKNOWN_ERROR"); }
            await Awaiters.MainThread;
            busy = false;
            if (error != null)
            {
                input.SetError(error);
                Refresh();
                return;
            }
            input.SetError(null);
            // The name is set: hide the prompt and fetch the account again.
            later = true;
            Refresh();
            session.RefreshAccount(true);
        }
    }
}
