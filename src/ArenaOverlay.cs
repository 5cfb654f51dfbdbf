/*
 * Builds the arena layer of the UI from an ArenaStore and keeps it current: a match-found dialog,
 * a scoreboard bar and a result dialog, all hidden at first. The store's Changed event drives
 * Apply, which packs everything that shapes the layout into a signature string and rebuilds only
 * when that string differs from the last one drawn. Update runs on the HUD tick and only rewrites
 * the countdown labels and the bar's visibility from server time. FillResult builds the result
 * dialog once per match id, and the player can close it until a result for another match arrives.
 */
using System;
using System.Linq;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client;

/// <summary>
/// Arena UI — the queue/match/result layer:
///   * a match-found dialog with the accept countdown and both teams;
///   * the scoreboard bar (rounds won, round number, phase, countdown);
///   * the result screen with the rating change.
/// </summary>
public class ArenaOverlay
{
    /// <summary>
    /// Holds the bar and both dialogs; whoever owns the overlay adds it to their own tree.
    /// </summary>
    public readonly VisualElement Root;

    private readonly GameSession session;
    private readonly SelbevanApp app;
    private readonly ArenaStore store;

    private readonly VisualElement found;
    private readonly VisualElement foundBody;
    private readonly VisualElement bar;
    private readonly VisualElement result;
    private readonly VisualElement resultBody;
    private readonly Label foundClock;
    private readonly Label barScore;
    private readonly Label barRound;
    private readonly Label barPhase;
    private readonly Label barClock;
    private readonly Label barOut;
    private readonly Label resultTitle;
    /// <summary>
    /// Set when the player closes the result; cleared only when a result for a new match id
    /// arrives, so a closed result stays closed across redraws of the same match.
    /// </summary>
    private bool resultClosed;
    /// <summary>
    /// Apply's decision about the bar. Update combines it with the shell state on every tick,
    /// because opening the shell does not raise Changed.
    /// </summary>
    private bool barWanted;

    /// <summary>Closes the arena result if it is open, so a later "back" press
    /// is not one press late.</summary>
    public bool CloseResult()
    {
        // The dialog's display style is the only record of whether it is open.
        if (result.style.display == DisplayStyle.None)
        {
            return false;
        }
        // Flipping the flag changes the signature, so Apply really redraws and hides the dialog.
        resultClosed = true;
        Apply();
        return true;
    }

    /// <summary>Whether a dialog of this overlay is open — back must leave it
    /// before it leaves the world.</summary>
    public bool DialogOpen => found.style.display != DisplayStyle.None
        || result.style.display != DisplayStyle.None;

    /// <summary>
    /// Last signature drawn. A real signature always contains "|", so the first Apply never matches
    /// this initial value.
    /// </summary>
    private string shown = "";
    /// <summary>
    /// Match id of the result currently filled in, so FillResult runs once per match.
    /// </summary>
    private string resultFor = "";

    public ArenaOverlay(GameSession session, SelbevanApp app, ArenaStore store)
    {
        this.session = session;
        this.app = app;
        this.store = store;

        // Ignoring picking lets clicks on empty parts of the layer reach the game below.
        Root = new VisualElement { pickingMode = PickingMode.Ignore };
        Ui.Cls(Root, "layer");

        // ── The scoreboard bar (drawn in the play area, under the top row) ──
        bar = Ui.In(Ui.Layer("ar-bar", "glass"), Root);
        // The bar only displays information, so it must not catch pointer input either.
        bar.pickingMode = PickingMode.Ignore;
        var row = Ui.In(Ui.Layer("row"), bar);
        barScore = Ui.In(K.Text("", "t-24", "t-light", "nowrap"), row);

        var col = Ui.In(Ui.Layer("col", "grow", "ml-12"), row);
        barRound = Ui.In(K.Text("", "t-12", "c-2", "nowrap"), col);
        barPhase = Ui.In(K.Text("", "t-14", "t-medium", "nowrap"), col);
        barClock = Ui.In(K.Text("", "t-24", "t-light", "nowrap", "ml-12"), row);
        barOut = Ui.In(K.Text(I18n.T("arena.spectating"), "t-12", "c-warning", "wrap", "mt-4"), bar);

        // ── Match found ─────────────────────────────────────────────
        found = Ui.In(K.Dialog(I18n.T("arena.matchFound"), out foundBody, out var actions, null, 440), Root);
        // Created detached. Apply re-adds it after each Clear of foundBody, so the same label
        // survives rebuilds and Update can keep writing to it.
        foundClock = K.Text("", "t-30", "t-light", "center-text");

        // Both buttons only send a request through the store. The dialog closes when the server's
        // next state changes the stage.
        Ui.In(K.Button(I18n.T("arena.decline"), () => this.store.Decline(), K.Tone.Secondary), actions);
        Ui.In(Ui.Cls(K.Button(I18n.T("arena.accept"), () => this.store.Accept()), "ml-8"), actions);
        PageTouch.Mark(found);

        // ── Result ──────────────────────────────────────────────────
        result = Ui.In(K.Dialog("", out resultBody, out var resultActions, () =>
        {
            resultClosed = true;
            Apply();
        }, 560), Root);
        // The title label is looked up by class so that FillResult can set the win, draw or loss
        // text.
        resultTitle = result.Q<Label>(null, "k-dialog__title");

        Ui.In(K.Button(I18n.T("hud.close"), () =>
        {
            resultClosed = true;
            Apply();
        }), resultActions);
        PageTouch.Mark(result);
        PageTouch.SafePadding(result, 6);

        // Everything starts hidden and stays hidden until the store first raises Changed, since
        // Apply is not called here.
        Ui.Show(found, false);
        Ui.Show(result, false);
        Ui.Show(bar, false);

        store.Changed += Apply;
    }

    /// <summary>Called from the HUD tick — redraws the countdowns.</summary>
    public void Update()
    {
        var state = store.State;
        if (state == null)
        {
            return;
        }
        // Checked again on every tick because the shell can open or close without any store
        // change.
        Ui.Show(bar, barWanted && app.Shell.IsOpen == false);

        // Ceiling example: a deadline 2,001 ms away gives (2001 + 999) / 1000 = 3, 1 ms away gives
        // 1, and a past deadline is clamped to 0.
        long now = store.ServerNowMs;
        if (found.style.display != DisplayStyle.None)
        {
            // Ceiling, so the display does not stick on "0 s" for a whole second.
            foundClock.text = Ui.Time(Math.Max(0, (state.AcceptDeadlineUnixMs - now + 999) / 1000));
        }

        if (bar.style.display != DisplayStyle.None && state.Match != null)
        {
            var match = state.Match;
            long seconds = Math.Max(0, (match.PhaseEndsAtUnixMs - now + 999) / 1000);
            // The clock is blank when no phase end time is given or the match is finished.
            barClock.text = match.PhaseEndsAtUnixMs > 0
                && match.Phase != ArenaMatchPhase.Finished
                    ? Ui.Time(seconds)
                    : "";
        }
    }

    // ── Redraw ──────────────────────────────────────────────────────
    private void Apply()
    {
        var state = store.State;
        var stage = store.Stage;

        // Time is left out because Update handles it. Locale is included so a language switch
        // rebuilds the translated texts. Answers and wins are included so the accept icons and the
        // score refresh.
        string signature = stage + "|" + state?.MatchId + "|" + state?.Match?.Phase
            + "|" + (state?.Match?.Round ?? 0) + "|" + store.Spectating + "|"
            + resultClosed + "|" + I18n.Locale
            + "|" + (state != null
                ? string.Join(",", state.Players.Select(p => p.Answer))
                : "")
            + "|" + (state?.Match != null ? string.Join(",", state.Match.Wins) : "");
        // Skips the Clear and rebuild when a server message changes nothing visible.
        if (signature == shown)
        {
            return;
        }
        shown = signature;

        Ui.Show(found, stage == ArenaStage.Found);
        if (stage == ArenaStage.Found)
        {
            // Rebuilt from scratch on every change of the signature.
            foundBody.Clear();
            var mode = store.Mode(state.ModeId);
            if (mode != null)
            {
                Ui.In(K.Text(ArenaStore.ModeName(mode), "c-2", "center-text", "mb-8"), foundBody);
            }
            Ui.In(foundClock, foundBody);

            // The two teams side by side — yours first, with the rating of each
            // player so nobody is surprised by who they drew.
            var sides = Ui.In(K.Box("row", "mt-12"), foundBody);
            // Teams are numbered 0 and 1, own team first. For example, OwnTeam 1 gives the order
            // {1, 0}.
            foreach (int team in new[] { state.OwnTeam, 1 - state.OwnTeam })
            {
                var column = Ui.In(K.Col("grow"), sides);
                column.style.flexBasis = 0;
                Ui.In(K.Text(I18n.T(team == state.OwnTeam
                        ? "ui.arena.ownTeam" : "ui.arena.otherTeam"),
                    "t-label", "mb-4"), column);
                foreach (var member in state.Players)
                {
                    if (member.Team != team)
                    {
                        continue;
                    }
                    var line = Ui.In(K.Row("mb-4"), column);
                    // Answer 1 shows a green check, 2 shows a red x, and any other value shows a
                    // muted clock for a player who is still deciding.
                    Ui.In(K.Icon(member.Answer == 1 ? "check"
                            : member.Answer == 2 ? "x" : "clock", 14,
                        member.Answer == 1 ? Theme.Success
                            : member.Answer == 2 ? Theme.Danger : Theme.TextMuted), line);
                    Ui.In(SocialActions.Plain(member.Name,
                        "ml-8", "nowrap", member.IsSelf ? "t-medium" : "c-2"), line);
                    Ui.In(K.Text("" + member.Rating, "c-muted", "t-12", "ml-8"), line);
                }
            }

            Ui.In(K.Text(I18n.T("ui.arena.acceptNote"),
                "c-muted", "t-12", "wrap", "center-text", "mt-12"), foundBody);
        }

        // Requiring state here makes the later dereferences of state inside this branch safe.
        bool onArena = (stage == ArenaStage.InMatch
            || stage == ArenaStage.Result
            || stage == ArenaStage.Starting) && state != null;
        // Show the bar only while there is a match to score — never while the
        // arena scene is still loading (the scoreboard is a game-area widget).
        barWanted = onArena && (state.Match != null || stage == ArenaStage.Starting);
        // Visibility needs both the bar being wanted and the shell being closed, the same rule
        // Update applies.
        Ui.Show(bar, barWanted && app.Shell.IsOpen == false);
        if (onArena)
        {
            var match = state.Match;
            if (match == null)
            {
                barScore.text = "";
                barRound.text = "";
                barPhase.text = I18n.T("arena.starting");
                barClock.text = "";
                Ui.Show(barOut, false);
            }
            else
            {
                // Own side first.
                int ownTeam = Math.Clamp(state.OwnTeam, 0, 1);
                int otherTeam = 1 - ownTeam;
                // A missing entry in Wins shows as 0 instead of throwing.
                int own = match.Wins.Count > ownTeam ? match.Wins[ownTeam] : 0;
                int other = match.Wins.Count > otherTeam ? match.Wins[otherTeam] : 0;
                barScore.text = "" + own + " : " + other;
                // A round of 0 or less leaves the label empty; otherwise it reads, for example,
                // "Round 2 / 5".
                barRound.text = match.Round <= 0
                    ? ""
                    : I18n.T("arena.round") + " " + match.Round + " / " + match.MaxRounds;
                // The phase picks a key suffix. Finished and any phase not listed both fall to
                // "finished".
                barPhase.text = I18n.T("arenaPhase." + match.Phase switch
                {
                    ArenaMatchPhase.Waiting => "waiting",
                    ArenaMatchPhase.Countdown => "countdown",
                    ArenaMatchPhase.Fighting => "fighting",
                    ArenaMatchPhase.RoundOver => "roundOver",
                    _ => "finished",
                });
                Ui.Show(barOut, store.Spectating);
            }
        }

        // Stage is Result only when State exists, because the store reports Unspecified for a null
        // state.
        if (stage == ArenaStage.Result && state.Result != null)
        {
            // A repeated state for the same match neither rebuilds the panel nor reopens it after
            // a close.
            if (resultFor != state.Result.MatchId)
            {
                resultFor = state.Result.MatchId;
                // A new result opens the panel again.
                resultClosed = false;
                FillResult(state);
            }
            Ui.Show(result, !resultClosed);
        }
        else
        {
            Ui.Show(result, false);
        }
    }

    private void FillResult(ArenaState state)
    {
        var result = state.Result;
        // A negative winner team means a draw.
        bool draw = result.WinnerTeam < 0;
        bool won = !draw && result.WinnerTeam == state.OwnTeam;
        resultTitle.text = I18n.T(draw ? "arena.draw" : won ? "arena.won" : "arena.lost");

        resultBody.Clear();

        // The picture — own side on the left.
        int ownTeam = Math.Clamp(state.OwnTeam, 0, 1);
        int otherTeam = 1 - ownTeam;
        var scoreLine = Ui.In(K.Box("row", "mb-8"), resultBody);
        scoreLine.style.alignItems = Align.Center;
        int own = result.Wins.Count > ownTeam ? result.Wins[ownTeam] : 0;
        int other = result.Wins.Count > otherTeam ? result.Wins[otherTeam] : 0;
        var score = Ui.In(K.Text("" + own + " : " + other, "t-40", "t-light", "nowrap"), scoreLine);
        score.style.flexShrink = 0;
        var reason = Ui.In(K.Col("grow"), scoreLine);
        reason.style.marginLeft = 18;
        Ui.In(K.Text(ArenaStore.ModeName(store.Mode(result.ModeId)),
            "t-medium", "wrap"), reason);
        // The reason line appears only when a translation exists for that reason code.
        if (I18n.Has("arenaResultReason." + result.Reason))
        {
            Ui.In(K.Text(I18n.T("arenaResultReason." + result.Reason),
                "c-2", "t-13", "wrap"), reason);
        }

        // The rating change — the decisive line.
        var rating = Ui.In(K.Card("mb-8"), resultBody);
        // A rated match with RepeatPercent 0 falls to the not-rated text plus the repeat note.
        // Between 1 and 99 the change is shown together with the percentage note.
        if (result.Rated && result.RepeatPercent > 0)
        {
            // Example: 1500 → 1488 gives -12, shown "(-12)" in the danger colour. Zero shows
            // "(+0)" with no colour.
            int delta = result.RatingAfter - result.RatingBefore;
            Ui.In(K.KeyValue(I18n.T("arena.ratingChange"),
                result.RatingBefore + "  →  " + result.RatingAfter
                + "   (" + (delta >= 0 ? "+" : "") + delta + ")",
                delta > 0 ? "c-success" : delta < 0 ? "c-danger" : null), rating);
            if (result.SeasonPoints > 0)
            {
                Ui.In(K.KeyValue(I18n.T("arena.seasonPoints"),
                    "+" + I18n.Number(result.SeasonPoints)), rating);
            }
            if (result.RepeatPercent < 100)
            {
                Ui.In(K.Text(I18n.T("arena.repeatNote") + "  ("
                    + result.RepeatPercent + " %)", "c-muted", "t-12", "wrap", "mt-4"), rating);
            }
        }
        else
        {
            Ui.In(K.Text(I18n.T("arena.notRated"), "c-2", "wrap"), rating);
            if (result.Rated)
            {
                Ui.In(K.Text(I18n.T("arena.repeatNote"),
                    "c-muted", "t-12", "wrap", "mt-4"), rating);
            }
        }

        var table = Ui.In(K.Scroll(), resultBody);
        // On a phone, keep the table short — the close button must stay
        // on screen over a long log.
        table.style.maxHeight = PageTouch.Phone ? 120 : 260;

        var head = Ui.In(K.Box("row", "mb-4"), table);
        // An empty growing cell stands above the name column, so the fixed-width headers line up
        // with the numbers.
        Ui.In(K.Text("", "grow"), head);
        Cell(head, I18n.T("ui.arena.kills"), 64, "c-muted", "t-12");
        Cell(head, I18n.T("ui.arena.deaths"), 64, "c-muted", "t-12");
        Cell(head, I18n.T("ui.arena.damage"), 90, "c-muted", "t-12");
        Cell(head, I18n.T("arena.ratingChange"), 80, "c-muted", "t-12");

        // The own row is marked by comparing names with the account's display name; with no
        // account this is empty and matches only an empty name.
        string ownName = session.Account != null ? session.Account.display_name : "";
        // Own team's rows come first, matching the order of the score.
        foreach (int team in new[] { ownTeam, otherTeam })
        {
            foreach (var participant in result.Participants)
            {
                if (participant.Team != team)
                {
                    continue;
                }
                var line = Ui.In(K.Box("row", "mb-4"), table);
                line.style.alignItems = Align.Center;
                var dot = Ui.In(K.Box("ar-dot"), line);
                dot.style.backgroundColor = new StyleColor(team == ownTeam
                    ? Nameplate.Group : Nameplate.Hostile);
                Ui.In(SocialActions.Plain(participant.Name,
                    "grow", "nowrap", "ml-8", participant.Name == ownName ? "t-medium" : "c-2"), line);
                if (!participant.Present)
                {
                    Ui.In(K.Text(I18n.T("ui.arena.absent"), "c-muted", "t-12", "mr-8"), line);
                }
                Cell(line, participant.Kills.ToString(), 64);
                Cell(line, participant.Deaths.ToString(), 64);
                Cell(line, I18n.Number(participant.Damage), 90);
                // Non-negative deltas get an explicit "+"; zero is shown in the neutral colour.
                Cell(line, (participant.RatingDelta >= 0 ? "+" : "") + participant.RatingDelta, 80,
                    participant.RatingDelta > 0 ? "c-success" : participant.RatingDelta < 0 ? "c-danger" : "c-2");
            }
        }

        Ui.In(K.Text(I18n.T("ui.arena.returning"), "c-muted", "t-12", "wrap", "mt-8"), resultBody);
    }

    /// <summary>
    /// Fixed width, right alignment and no shrink keep the header and the rows in the same columns.
    /// </summary>
    private static void Cell(VisualElement row, string text, float width, params string[] classes)
    {
        var cell = Ui.In(K.Text(text, classes), row);
        cell.style.width = width;
        cell.style.unityTextAlign = UnityEngine.TextAnchor.MiddleRight;
        cell.style.flexShrink = 0;
    }
}
