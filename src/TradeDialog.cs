/*
 * Runs the client side of a player-to-player trade. Requests go through the GameSession as
 * TradeAction messages, and the window is redrawn from the TradeState the server sends back.
 * OnMessage routes replies: OnState adopts a state and shows the window, OnResult handles the
 * answer to each action, and a TradeEnded for the current session hides the window. The draft is a
 * copy of the player's own offer that SyncDraft resets from each state; every edit changes the
 * draft and sends the whole offer again. Update runs the cancel timers, ticks the countdown, and
 * redraws only when the dirty flag is set.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf.Collections;
using UnityEngine;
using Priviria.V1;
using UnityEngine.UIElements;
using Label = UnityEngine.UIElements.Label;

namespace Selbevan.Client
{
    // The P2P trade window. Opened by /trade <name> or the interaction menu. The
    // server owns the whole offer; every tap sends what you would put in (or take
    // out). Reject and disconnect abort the session server-side.
    public class TradeDialog
    {
        /// <summary>
        /// The scrim that holds the whole window. It starts hidden, OnState shows it, and Hide
        /// hides it again.
        /// </summary>
        public readonly VisualElement Root;

        readonly GameSession session;
        /// <summary>
        /// CancelAckedClose is the number of seconds after a successful cancel reply before Update
        /// hides the window, unless a TradeEnded message hides it first. CancelTimeout is how long
        /// Update waits for any cancel reply before it gives up.
        /// </summary>
        const float CancelAckedClose = 3f;
        const float CancelTimeout = 5f;
        Label title, pendingText, pendingCountdown, rangeHint, theirTitle;
        VisualElement notice, pending, open, footer, ownCard, theirCard, ownBadge, theirBadge, ownList,
            theirList, holdings;
        KInput moneyInput, amountInput;
        KTabs categories;

        // ---- portrait touch ----
        VisualElement surface, offersView, addView, pickedRow;
        /// <summary>
        /// Used only on touch: true while the holdings picker takes the place of the two offer
        /// cards. Rebuild turns it off once the trade is settled or a cancel is in flight, and
        /// OnState turns it off for a new session.
        /// </summary>
        bool adding;
        /// <summary>
        /// How many of the picked item the player holds. Only RebuildHoldings sets it, and only on
        /// touch, where the "all" button copies it into the amount field.
        /// </summary>
        long pickedHeld;

        /// <summary>
        /// The last state the server sent, or null when no session is shown. Nearly every method
        /// returns early on null.
        /// </summary>
        TradeState state;
        long sessionId;
        /// <summary>
        /// Set by session events and by the cancel timeout. Update consumes it with a single
        /// Rebuild, so a burst of events costs one redraw.
        /// </summary>
        bool dirty;
        /// <summary>
        /// cancelling means a Cancel was sent and its window state is still in force; cancelAcked
        /// means the server answered that Cancel without a reason.
        /// </summary>
        bool cancelling, cancelAcked;
        float cancelSentAt, cancelAckedAt;

        /// <summary>True while a session is on or a request is being made.</summary>
        public bool IsOpen => state != null;
        /// <summary>
        /// Request fills partnerName before any state exists so the title has a name. OnState then
        /// overwrites it from each state. error is drawn as an inline danger notice when it is not
        /// empty.
        /// </summary>
        string partnerName = "", error = "";

        // Local mirror of the offer being composed. The server keeps the real one
        // and echoes it back, so this is just mid-keystroke truth.
        string category = "resources", pickedId = "", proposedTo = "";
        TradeOffer draft = new TradeOffer();

        /// <summary>
        /// The layout is chosen once, from SelbevanApp.Touch. Both builders fill the same shared
        /// fields, so later code tells the layouts apart only by whether surface is null.
        /// </summary>
        public TradeDialog(GameSession session, SelbevanApp app)
        {
            this.session = session;

            Root = K.Box("k-scrim");
            Ui.Show(Root, false);

            if (SelbevanApp.Touch) BuildTouch();
            else BuildDesktop();

            // Changes to the player or the catalogue only mark the window dirty. Leaving the
            // Playing phase hides the window locally and sends no Cancel.
            session.MessageReceived += OnMessage;
            session.PlayerStateChanged += () => dirty = true;
            session.CatalogueChanged += () => dirty = true;
            session.PhaseChanged += () =>
            {
                if (session.Phase != SessionPhase.Playing) Hide();
            };
        }

        // ---- desktop: dialog + in-flow footer ----
        void BuildDesktop()
        {
            var dialog = Ui.In(K.Box("k-dialog"), Root);
            dialog.style.width = 820;

            var head = Ui.In(K.Box("k-dialog__head"), dialog);
            title = Ui.In(K.Text("", "k-dialog__title"), head);
            Ui.In(K.IconButton("x", Close, I18n.T("trade.cancelButton")), head);

            var body = Ui.In(K.Box("k-dialog__body"), dialog);

            notice = Ui.In(K.Box("mb-12"), body);

            pending = Ui.In(K.Box(), body);
            pendingText = Ui.In(K.Text("", "t-16", "c-2", "wrap", "mt-8", "mb-4"), pending);
            pendingCountdown = Ui.In(K.Text("", "t-30", "t-light", "mb-12"), pending);
            rangeHint = Ui.In(K.Text("", "c-muted", "t-12", "wrap", "mb-12"), body);

            open = Ui.In(K.Box("row-top"), body);
            ownCard = Ui.In(K.Card("d-col"), open);
            var ownHead = Ui.In(K.Box("row", "mb-8"), ownCard);
            Ui.In(K.Text(I18n.T("trade.yourOffer"), "t-16", "t-medium", "grow", "nowrap"), ownHead);
            ownBadge = Ui.In(K.Box(), ownHead);

            ownList = OfferList(ownCard);
            Ui.In(K.Divider(), ownCard);

            var moneyRow = Ui.In(K.Box("row-end"), ownCard);
            // Pressing Enter in the field and pressing the button both run OfferMoney.
            moneyInput = Ui.In(Ui.Cls(K.Input(I18n.T("trade.money"), false, 15)
                    .Small().Placeholder("0").OnSubmit(OfferMoney),
                "grow"), moneyRow);
            Ui.In(Ui.Cls(K.Button(I18n.T("trade.addMoneyButton"), OfferMoney,
                K.Tone.Secondary, K.Size.S), "ml-8", "mb-12"), moneyRow);

            // Changing tab clears the pick. AddPicked files the picked id under the current tab's
            // list, so a pick left over from another tab would land in the wrong list.
            categories = Ui.In(
                Ui.Cls(new KTabs(id => { category = id; pickedId = ""; RebuildHoldings(); }, true), "mb-8"),
                ownCard);
            categories
                .Add("resources", I18n.T("trade.resourcesTitle"))
                .Add("ammo", I18n.T("trade.ammoTitle"))
                .Add("modules", I18n.T("trade.modulesTitle"));

            // The holdings list has a fixed height of 132 and does not grow, so the card keeps its
            // size whatever the player holds.
            var scroll = Ui.In(K.Scroll(), ownCard);
            scroll.style.flexGrow = 0;
            scroll.style.height = 132;
            holdings = scroll.contentContainer;

            var pickRow = Ui.In(K.Box("row-end", "mt-8"), ownCard);
            amountInput = Ui.In(Ui.Cls(K.Input(I18n.T("trade.amountPlaceholder"), false, 15)
                    .Small().OnSubmit(AddPicked),
                "grow"), pickRow);
            Ui.In(Ui.Cls(K.Button(I18n.T("trade.addButton"), AddPicked,
                K.Tone.Secondary, K.Size.S, "plus"), "ml-8", "mb-12"), pickRow);

            Ui.In(K.Text(I18n.T("ui.trade.tradableHint"), "c-muted", "t-12", "wrap"), ownCard);

            theirCard = Ui.In(K.Card("d-col", "ml-12"), open);
            var theirHead = Ui.In(K.Box("row", "mb-8"), theirCard);
            theirTitle = Ui.In(K.Text("", "t-16", "t-medium", "grow", "nowrap"), theirHead);
            theirBadge = Ui.In(K.Box(), theirHead);
            theirList = OfferList(theirCard);

            footer = Ui.In(K.Box("k-dialog__foot"), dialog);
            footer.style.alignItems = Align.Center;
        }

        // ---- portrait: one full-width surface. `adding` swaps the two offer
        // cards for the holdings picker; the chrome never moves.
        void BuildTouch()
        {
            PageTouch.Mark(Root);
            PageTouch.SafePadding(Root);

            surface = Ui.In(K.Box("mp-surface", PageTouch.Phone ? "mp-surface--full" : "mp-trade--panel"),
                Root);

            var head = Ui.In(K.Box("mp-surface__head"), surface);
            title = Ui.In(K.Text("", "mp-surface__title"), head);
            title.enableRichText = false; // a player name
            Ui.In(K.IconButton("x", Close, I18n.T("trade.cancelButton")), head);

            notice = Ui.In(K.Box("mb-8"), surface);
            notice.style.flexShrink = 0;

            pending = Ui.In(K.Box(), surface);
            pendingText = Ui.In(K.Text("", "t-16", "c-2", "wrap", "mt-8", "mb-4"), pending);
            pendingCountdown = Ui.In(K.Text("", "t-30", "t-light", "mb-12"), pending);
            rangeHint = Ui.In(K.Text("", "c-muted", "t-12", "wrap", "mb-8"), surface);
            rangeHint.style.flexShrink = 0;

            open = Ui.In(K.Box("grow"), surface);

            offersView = Ui.In(K.Box("row", "grow"), open);
            offersView.style.alignItems = Align.Stretch;

            ownCard = Ui.In(K.Card("d-col", "mp-trade__side"), offersView);
            var ownHead = Ui.In(K.Box("row", "mb-4"), ownCard);
            Ui.In(K.Text(I18n.T("trade.yourOffer"), "t-16", "t-medium", "grow", "nowrap"), ownHead);
            ownBadge = Ui.In(K.Box(), ownHead);
            // On touch each offer list grows to fill its card, instead of using the 190 cap from
            // OfferList.
            ownList = Ui.In(K.Scroll("grow"), ownCard).contentContainer;

            theirCard = Ui.In(K.Card("d-col", "ml-12", "mp-trade__side"), offersView);
            var theirHead = Ui.In(K.Box("row", "mb-4"), theirCard);
            theirTitle = Ui.In(K.Text("", "t-16", "t-medium", "grow", "nowrap"), theirHead);
            theirTitle.enableRichText = false;
            theirBadge = Ui.In(K.Box(), theirHead);
            theirList = Ui.In(K.Scroll("grow"), theirCard).contentContainer;

            // addView and offersView sit side by side inside open; Rebuild shows exactly one of
            // them, depending on adding.
            addView = Ui.In(K.Box("grow"), open);

            var moneyRow = Ui.In(K.Row("mb-8"), addView);
            moneyRow.style.flexShrink = 0;
            moneyInput = Ui.In(
                Ui.Cls(PageTouch.Numeric(K.Input(null, false, 15)).Placeholder(I18n.T("trade.money")).OnSubmit(OfferMoney), "grow"),
                moneyRow);
            moneyInput.Field.style.marginBottom = 0;
            Ui.In(Ui.Cls(K.Button(I18n.T("trade.addMoneyButton"), OfferMoney, K.Tone.Secondary, K.Size.M), "ml-8", "no-shrink"), moneyRow);

            amountInput = Ui.In(
                Ui.Cls(PageTouch.Numeric(K.Input(null, false, 15)).Placeholder(I18n.T("trade.amountPlaceholder")).OnSubmit(AddPicked), "grow", "ml-12"),
                moneyRow);
            amountInput.Field.style.marginBottom = 0;
            // Fills the amount field with everything held of the picked item. It does nothing
            // until an item is picked.
            Ui.In(Ui.Cls(K.Button(I18n.T("ui.mp.trade.all"), () =>
            {
                if (pickedId.Length > 0) amountInput.Value = pickedHeld.ToString();
            }, K.Tone.Ghost, K.Size.M), "ml-8", "no-shrink"), moneyRow);
            Ui.In(Ui.Cls(K.Button(I18n.T("trade.addButton"), AddPicked, K.Tone.Secondary, K.Size.M, "plus"), "ml-8", "no-shrink"), moneyRow);

            // the picked line sits here and not under the rows: the keyboard then
            // covers this row, never the list you are choosing from.
            pickedRow = Ui.In(K.Row("mb-8"), addView);
            pickedRow.style.flexShrink = 0;

            categories = Ui.In(
                Ui.Cls(new KTabs(id => { category = id; pickedId = ""; RebuildHoldings(); }, true), "mb-8"),
                addView);
            categories
                .Add("resources", I18n.T("trade.resourcesTitle"))
                .Add("ammo", I18n.T("trade.ammoTitle"))
                .Add("modules", I18n.T("trade.modulesTitle"));
            holdings = Ui.In(K.Scroll("grow"), addView).contentContainer;

            footer = Ui.In(K.Box("mp-surface__foot"), surface);
            TouchText.Guard(surface);
        }

        // One scrollable column of an offer card, capped in height.
        static VisualElement OfferList(VisualElement into)
        {
            // With no grow and a maxHeight of 190, the list takes its content height up to 190 and
            // scrolls beyond that.
            var scroll = Ui.In(K.Scroll(), into);
            scroll.style.flexGrow = 0;
            scroll.style.maxHeight = 190;
            return scroll.contentContainer;
        }

        // The map's interaction menu and the `/trade` console command both call in.
        public void Request(ulong targetEntityId)
        {
            // Resolves the entity to its known name and proposes by name. An unknown id or an
            // empty name only shows the entity_gone toast and sends nothing.
            if (session.Identities.TryGetValue(targetEntityId, out var identity)
                && !string.IsNullOrEmpty(identity.Name))
            {
                Request(identity.Name);
                return;
            }

            session.Notify(ResultMessage("entity_gone"), true);
        }

        public void Request(string name)
        {
            // An empty name is dropped silently. Inside an arena the proposal is refused locally
            // with a toast and never sent.
            if (string.IsNullOrEmpty(name)) return;

            if (ArenaStore.In(session))
            {
                session.Notify(ResultMessage("trade_arena"), true);
                return;
            }

            proposedTo = name;
            // During a session the partner name is kept, but the proposal is still sent and
            // proposedTo is still replaced.
            if (state == null) partnerName = name;

            // A proposal carries only the partner's name. Act, by contrast, always stamps the
            // current sessionId.
            session.Send(new ClientMessage
            {
                TradeAction = new TradeAction { Kind = TradeActionKind.Propose, PartnerName = name },
            });
        }

        public void Close()
        {
            // Close does nothing without a session. Taps within one second of the last Cancel are
            // ignored; after that, another Cancel is sent and both cancel timers start again.
            if (state == null) return;
            if (cancelling && Time.unscaledTime - cancelSentAt < 1f) return;
            cancelling = true;
            cancelAcked = false;
            cancelSentAt = Time.unscaledTime;
            error = "";
            Act(TradeActionKind.Cancel);
            // Redraws at once so the footer switches to the cancelling text with its disabled
            // button.
            Rebuild();
        }

        public void Update()
        {
            // With no session the flag is dropped, so a stale flag does not cause a redraw when
            // the next state arrives.
            if (state == null)
            {
                dirty = false;
                return;
            }
            if (cancelling)
            {
                // Example: an acknowledgement at t=10 hides the window once t passes 13. With no
                // reply by cancelSentAt+5, cancelling ends and the noAnswer error is shown, and
                // the session stays open so Cancel can be tried again.
                if (cancelAcked && Time.unscaledTime - cancelAckedAt > CancelAckedClose)
                {
                    Hide();
                    return;
                }
                if (!cancelAcked && Time.unscaledTime - cancelSentAt > CancelTimeout)
                {
                    cancelling = false;
                    error = I18n.T("ui.trade.noAnswer");
                    dirty = true;
                }
            }
            // Runs on every Update while the trade is settled, outside the dirty check, so the
            // timer ticks without a full redraw.
            if (state.Status != TradeStatus.Open) pendingCountdown.text = Countdown();
            if (!dirty) return;
            dirty = false;
            Rebuild();
        }

        string Countdown()
        {
            // Returns an empty string without a session, for an open trade, or when there is no
            // expiry. Example: an expiry 90,500 ms ahead gives 90.5 seconds; a time already past
            // clamps to 0.
            if (state == null || state.Status == TradeStatus.Open || state.ExpiresAtUnixMs <= 0) return "";
            return Ui.Time(Math.Max(0, (state.ExpiresAtUnixMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000.0));
        }

        // ---- session ----
        void OnMessage(ServerMessage msg)
        {
            switch (msg.PayloadCase)
            {
                case ServerMessage.PayloadOneofCase.TradeState:
                    OnState(msg.TradeState);
                    break;
                case ServerMessage.PayloadOneofCase.TradeEnded:
                    // A sessionId of 0 means no state has been adopted since the last Hide, so any
                    // end message then counts as current. The partner name goes into the message
                    // only for the current session.
                    var current = msg.TradeEnded.SessionId == sessionId || sessionId == 0;
                    var partner = current ? partnerName : "";
                    var reason = msg.TradeEnded.Reason;
                    // For the current session, Hide runs before the toast, so the notice comes after
                    // the window is gone. A reason of "completed" shows as a normal toast, and any
                    // other reason shows as an error.
                    if (current) Hide();
                    session.Notify(EndedMessage(reason, partner), reason != "completed");
                    break;
                case ServerMessage.PayloadOneofCase.TradeActionResult:
                    OnResult(msg.TradeActionResult);
                    break;
            }
        }

        void OnState(TradeState next)
        {
            // A state is fresh when no session is shown or its id differs from the one held.
            // Echoes of the same session skip the reset.
            var fresh = state == null || next.SessionId != sessionId;
            if (fresh)
            {
                // A new session starts clean; a mid-session echo is the truth and
                // wins over the local mirror.
                moneyInput.Value = "";
                amountInput.Value = "";
                pickedId = "";
                adding = false;
                // Called only for a fresh session, never for an echo.
                session.ReleaseAllFiring();
            }
            if (fresh) cancelling = cancelAcked = false;

            // Every state, fresh or echo, clears the error and takes the partner's name from
            // whichever side the player is not on.
            state = next;
            sessionId = next.SessionId;
            partnerName = next.YouAreInitiator ? next.PartnerName : next.InitiatorName;
            error = "";

            SyncDraft();
            Ui.Show(Root, true);
            Rebuild();
        }

        void OnResult(TradeActionResult result)
        {
            // A null or empty reason means the action succeeded.
            var ok = string.IsNullOrEmpty(result.Reason);

            if (result.Kind == TradeActionKind.Propose)
            {
                // The toast needs a recorded name. proposedTo is cleared after any Propose result,
                // whether it succeeded or failed.
                if (ok && proposedTo.Length > 0)
                    session.Notify(I18n.T("trade.proposeSentTo", ("name", proposedTo)), false);
                proposedTo = "";
            }

            // Cancel replies count only while cancelling. Success starts the CancelAckedClose
            // timer. Failure ends cancelling and falls through to the inline error below, so the
            // normal buttons come back.
            if (result.Kind == TradeActionKind.Cancel && cancelling)
            {
                if (ok)
                {
                    cancelAcked = true;
                    cancelAckedAt = Time.unscaledTime;
                }
                else cancelling = false;
            }

            if (ok) return;
            var message = ResultMessage(result.Reason);

            // An open session is painful to lose to a mis-tap, so a failed confirm
            // stays open with an inline note instead of a toast. A failed proposal
            // has no window to go back to.
            if (result.Kind == TradeActionKind.Propose || state == null)
            {
                session.Notify(message, true);
                return;
            }

            error = message;
            // Drops the draft edits the server refused and returns to the own offer from the last
            // state.
            SyncDraft();
            Rebuild();
        }

        static string ResultMessage(string reason)
        {
            // Example: the reason "trade_arena" looks up tradeResult.trade_arena. A reason with no
            // text falls back to the generic unknown error.
            var key = "tradeResult." + reason;
            return I18n.Has(key) ? I18n.T(key) : I18n.T("apiError.UNKNOWN_ERROR");
        }

        static string EndedMessage(string reason, string partner)
        {
            var key = "tradeEndedReason." + reason;
            return I18n.Has(key) ? I18n.T(key, ("name", partner)) : I18n.T("apiError.UNKNOWN_ERROR");
        }

        // ---- actions ----
        void Act(TradeActionKind kind, TradeOffer offer = null)
        {
            var action = new TradeAction { Kind = kind, SessionId = sessionId };
            // A clone is sent, so later edits to the draft cannot change an action already built.
            if (offer != null) action.Offer = offer.Clone();
            session.Send(new ClientMessage { TradeAction = action });
        }

        void Hide()
        {
            // Clears every session field and the draft. The inputs, the pick and adding are left
            // alone; the next fresh state resets them.
            state = null;
            sessionId = 0;
            error = "";
            cancelling = cancelAcked = false;
            draft = new TradeOffer();
            Ui.Show(Root, false);
        }

        // ---- the offer ----
        TradeOffer OwnOffer => state == null ? null
            : (state.YouAreInitiator ? state.InitiatorOffer : state.PartnerOffer);

        TradeOffer TheirOffer => state == null ? null
            : (state.YouAreInitiator ? state.PartnerOffer : state.InitiatorOffer);

        void SyncDraft()
        {
            // Without a session or an own offer, the draft starts empty.
            draft = OwnOffer?.Clone() ?? new TradeOffer();
        }

        void OfferMoney()
        {
            if (state == null || state.Status != TradeStatus.Open) return;
            // Empty text means money 0, which takes money out of the offer. Text that does not
            // parse, or is negative, does nothing. Example: "  250 " sends 250.
            var text = moneyInput.Value.Trim();
            long amount = 0;
            if (text.Length > 0 && (!long.TryParse(text, out amount) || amount < 0)) return;
            draft.Money = amount;
            Act(TradeActionKind.UpdateOffer, draft);
        }

        void AddPicked()
        {
            if (state == null || state.Status != TradeStatus.Open || pickedId.Length == 0) return;
            // The amount must parse and be positive; a zero or empty amount adds nothing.
            if (!long.TryParse(amountInput.Value.Trim(), out var amount) || amount <= 0) return;

            SetItem(DraftList(category), pickedId, amount);
            amountInput.Value = "";
            // Only the pick and the holdings are redrawn here; the offer lists change when the
            // server's echo reaches OnState.
            pickedId = "";
            RebuildHoldings();
        }

        /// <summary>
        /// Any id other than ammo or modules maps to Resources.
        /// </summary>
        RepeatedField<TradeOfferItem> DraftList(string which) => which switch
        {
            "ammo" => draft.Ammo,
            "modules" => draft.Modules,
            _ => draft.Resources,
        };

        // One entry per catalogue id; `0` takes the item out of the offer.
        void SetItem(RepeatedField<TradeOfferItem> list, string id, long amount)
        {
            // Walks backward so RemoveAt does not skip entries, and removes every duplicate of the
            // id. A positive amount is then appended once, so changing an amount moves the item to
            // the end. Every call sends the whole draft.
            for (var i = list.Count - 1; i >= 0; i--)
                if (list[i].ItemId == id) list.RemoveAt(i);
            if (amount > 0) list.Add(new TradeOfferItem { ItemId = id, Amount = amount });
            Act(TradeActionKind.UpdateOffer, draft);
        }

        // ---- rendering ----
        void Rebuild()
        {
            if (state == null) return;

            title.text = I18n.T("trade.withPartner", ("name", partnerName));

            notice.Clear();
            // The notice box is shown only when there is an error, so it takes no space otherwise.
            Ui.Show(notice, error.Length > 0);
            if (error.Length > 0) Ui.In(K.Notice(K.NoticeTone.Danger, error), notice);

            footer.Clear();

            // Any status other than Open counts as settled: the request is waiting to be answered,
            // so the pending view replaces the offers.
            var settled = state.Status != TradeStatus.Open;
            Ui.Show(pending, settled);
            Ui.Show(open, !settled);
            if (surface != null)
            {
                // A decision, not a menu: keep the surface compact.
                surface.EnableInClassList("mp-surface--compact", settled);
                if (settled || cancelling) adding = false;
                Ui.Show(offersView, !adding);
                Ui.Show(addView, adding);
            }

            // The cap on both sides of the range check. Hidden until the catalogue
            // has arrived with it; the server is what actually enforces it.
            var units = session.Catalogue?.TradeRangeUnits ?? 0;
            // Example: 12.6 units is rounded to 13 before it is formatted.
            rangeHint.text = units > 0 ? I18n.T("ui.trade.rangeHint",
                ("range", I18n.Number((long)Math.Round(units)))) : "";
            Ui.Show(rangeHint, units > 0);

            // While cancelling, the footer holds only the cancelling text and a disabled button. A
            // settled trade returns here after its pending text is updated. An open trade still
            // draws both offers but stops before adding the action buttons.
            if (cancelling)
            {
                Ui.In(K.Text(I18n.T("ui.trade.cancelling"), "c-2", "mr-8"), footer);
                Ui.In(K.Button(I18n.T("trade.cancelButton"), Close, K.Tone.Danger), footer)
                    .SetEnabled(false);
                if (settled)
                {
                    pendingText.text = I18n.T(state.YouAreInitiator ? "trade.statusPending" : "trade.incomingTitle",
                        ("name", partnerName));
                    pendingCountdown.text = Countdown();
                    return;
                }
            }

            if (settled)
            {
                // The time left to decide is shown.
                pendingCountdown.text = Countdown();
                // The countdown is hidden when the state has no expiry.
                Ui.Show(pendingCountdown, state.ExpiresAtUnixMs > 0);

                // The initiator can only withdraw. The receiver gets Decline, which runs Close and
                // so sends a Cancel, and Accept.
                if (state.YouAreInitiator)
                {
                    pendingText.text = I18n.T("trade.statusPending", ("name", partnerName));
                    Ui.In(K.Button(I18n.T("trade.cancelButton"), Close, K.Tone.Danger), footer);
                }
                else
                {
                    pendingText.text = I18n.T("trade.incomingTitle", ("name", partnerName));
                    Ui.In(K.Button(I18n.T("trade.declineButton"), Close, K.Tone.Danger), footer);
                    Ui.In(K.Button(I18n.T("trade.acceptButton"), () => Act(TradeActionKind.Accept),
                        K.Tone.Primary), footer);
                }
                return;
            }

            // Each side's confirmed flag is read from the side the player is actually on.
            var ownConfirmed = state.YouAreInitiator ? state.InitiatorConfirmed : state.PartnerConfirmed;
            var theirConfirmed = state.YouAreInitiator ? state.PartnerConfirmed : state.InitiatorConfirmed;

            theirTitle.text = I18n.T("trade.theirOffer", ("name", partnerName));
            Confirmation(ownCard, ownBadge, ownConfirmed);
            Confirmation(theirCard, theirBadge, theirConfirmed);
            Offer(ownList, OwnOffer, true);
            Offer(theirList, TheirOffer, false);
            // The holdings are redrawn on every Rebuild, so counts follow the latest player state
            // after a PlayerStateChanged event.
            RebuildHoldings();

            if (cancelling) return;

            if (surface != null)
            {
                // Status on the left, the actions on the right. DONE swaps in
                // place of ADD and CONFIRM while the picker is shown.
                Ui.In(K.Text(ownConfirmed
                        ? I18n.T("trade.waitingForPartner", ("name", partnerName))
                        : theirConfirmed
                            ? I18n.T("ui.trade.partnerConfirmed", ("name", partnerName))
                            : adding ? I18n.T("ui.trade.tradableHint") : "",
                    "c-2", "t-12", "wrap", "grow", "mr-8"), footer);
                Ui.In(Ui.Cls(
                    K.Button(I18n.T("trade.cancelButton"), Close, K.Tone.Danger, K.Size.M), "no-shrink"),
                    footer);
                // DONE leaves the picker. Otherwise ADD opens it, and CONFIRM appears only while
                // the own side has not confirmed.
                if (adding)
                    Ui.In(Ui.Cls(K.Button(I18n.T("ui.mp.done"),
                        () => { adding = false; Rebuild(); },
                        K.Tone.Primary, K.Size.M, "check"), "no-shrink"), footer);
                else
                {
                    Ui.In(Ui.Cls(K.Button(I18n.T("trade.addButton"),
                        () => { adding = true; Rebuild(); },
                        K.Tone.Secondary, K.Size.M, "plus"), "no-shrink"), footer);
                    if (!ownConfirmed)
                        Ui.In(Ui.Cls(K.Button(I18n.T("trade.confirmButton"),
                            () => Act(TradeActionKind.Confirm), K.Tone.Primary, K.Size.M, "check"), "no-shrink"), footer);
                }
                return;
            }

            // On desktop a line of status text comes before the buttons: our own confirmation is
            // shown first, then the partner's.
            if (ownConfirmed)
                Ui.In(K.Text(I18n.T("trade.waitingForPartner", ("name", partnerName)), "c-2", "mr-8"), footer);
            else if (theirConfirmed)
                Ui.In(K.Text(I18n.T("ui.trade.partnerConfirmed", ("name", partnerName)), "c-2", "mr-8"), footer);

            Ui.In(K.Button(I18n.T("trade.cancelButton"), Close, K.Tone.Danger), footer);
            // Confirmed once, stays confirmed until the offer changes.
            if (!ownConfirmed)
                Ui.In(K.Button(I18n.T("trade.confirmButton"),
                    () => Act(TradeActionKind.Confirm), K.Tone.Primary, K.Size.M, "check"), footer);
        }

        /// <summary>
        /// Sets the badge's text and tone, and tints all four card borders in the success colour.
        /// StyleKeyword.Null clears the inline colour so the stylesheet's border applies again.
        /// </summary>
        static void Confirmation(VisualElement card, VisualElement badge, bool confirmed)
        {
            badge.Clear();
            Ui.In(K.Badge(I18n.T(confirmed ? "trade.confirmed" : "trade.notConfirmed"),
                confirmed ? K.BadgeTone.Success : K.BadgeTone.Neutral), badge);
            var edge = confirmed ? new StyleColor(Theme.Success) : new StyleColor(StyleKeyword.Null);
            card.style.borderTopColor = card.style.borderBottomColor =
                card.style.borderLeftColor = card.style.borderRightColor = edge;
        }

        void Offer(VisualElement into, TradeOffer offer, bool own)
        {
            into.Clear();
            // An offer with zero money and empty lists shows the empty text instead of rows.
            if (offer == null || (offer.Money == 0 && offer.Resources.Count == 0
                && offer.Ammo.Count == 0 && offer.Modules.Count == 0))
            {
                Ui.In(K.Text(I18n.T("trade.empty"), "c-muted", "t-16"), into);
                return;
            }

            if (offer.Money > 0)
            {
                var row = Ui.In(K.Box("k-rowitem"), into);
                Ui.In(K.Text(I18n.T("trade.money"), "t-14", "grow"), row);
                Ui.In(K.Price(offer.Money, Currency.Money, true), row);
                // Removing the money sets the draft's money to 0, clears the field and sends the
                // whole draft.
                if (own)
                    Ui.In(Ui.Cls(K.IconButton("x", () =>
                    {
                        draft.Money = 0;
                        moneyInput.Value = "";
                        Act(TradeActionKind.UpdateOffer, draft);
                    }, I18n.T("trade.removeItem", ("name", I18n.T("trade.money")))), "ml-8"), row);
            }

            // A null category makes the partner's rows read-only; only the player's own rows get a
            // remove button.
            Items(into, offer.Resources, own ? "resources" : null);
            Items(into, offer.Ammo, own ? "ammo" : null);
            Items(into, offer.Modules, own ? "modules" : null);
        }

        void Items(VisualElement into, RepeatedField<TradeOfferItem> items, string removeFrom)
        {
            // Within each category the rows are sorted by display name, case-insensitive, in the
            // current culture.
            var names = new List<(string Id, string Name, long Amount)>();
            foreach (var item in items) names.Add((item.ItemId, session.NameOf(item.ItemId), item.Amount));
            names.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));

            foreach (var (id, name, amount) in names)
            {
                var row = Ui.In(K.Box("k-rowitem"), into);
                Ui.In(Ui.Cls(ItemArt.Icon(session, id, 28), "mr-8"), row);
                Ui.In(K.Text(name, "t-14", "grow", "nowrap"), row);
                Ui.In(K.Text("× " + I18n.Number(amount), "t-14", "t-medium"), row);
                // Removing an item goes through SetItem with amount 0, which drops the item and
                // sends the draft.
                if (removeFrom != null)
                    Ui.In(Ui.Cls(K.IconButton("x", () => SetItem(DraftList(removeFrom), id, 0),
                        I18n.T("trade.removeItem", ("name", name))), "ml-8"), row);
            }
        }

        void RebuildHoldings()
        {
            holdings.Clear();
            var player = session.Player;
            // With no player the list stays empty: no empty-state text is shown and the pick is
            // not touched.
            if (player == null) return;

            var rows = new List<(string ItemId, long Amount)>();
            if (category == "resources")
            {
                // Resources come from cargo, and only stacks with a positive count are listed.
                foreach (var h in player.Cargo) if (h.Count > 0) rows.Add((h.ResourceId, h.Count));
            }
            else if (category == "ammo")
            {
                foreach (var h in player.Ammo)
                {
                    var info = session.Ammo(h.ItemId);
                    // Ammo is listed when the count is positive and it is not marked infinite;
                    // ammo with no known info is still listed.
                    if (h.Count > 0 && (info == null || !info.Infinite)) rows.Add((h.ItemId, h.Count));
                }
            }
            else
            {
                // Loose modules not fitted in any slot. The same item can be both
                // owned and fitted, so the fitted copies are taken off the count.
                var fitted = new Dictionary<string, long>();
                // Fitted counts are summed per module id. Example: 3 owned and 2 fitted lists 1
                // spare; 2 owned and 2 fitted lists nothing.
                foreach (var f in player.FittedModules)
                    fitted[f.ModuleId] = (fitted.TryGetValue(f.ModuleId, out var n) ? n : 0) + f.Count;
                foreach (var m in player.OwnedModules)
                {
                    var spare = m.Count - (fitted.TryGetValue(m.ModuleId, out var used) ? used : 0);
                    if (spare > 0) rows.Add((m.ModuleId, spare));
                }
            }

            rows.Sort((a, b) => string.Compare(session.NameOf(a.ItemId), session.NameOf(b.ItemId),
                StringComparison.CurrentCultureIgnoreCase));

            var selected = false;
            foreach (var (itemId, held) in rows)
            {
                var row = Ui.In(K.Box("k-rowitem", "k-rowitem--click"), holdings);
                // Only a pick that still appears among the rows counts as selected.
                if (itemId == pickedId) { row.AddToClassList("k-rowitem--selected"); selected = true; }
                Ui.In(Ui.Cls(ItemArt.Icon(session, itemId, 28), "mr-8"), row);
                Ui.In(K.Text(session.NameOf(itemId), "t-14", "grow", "nowrap"), row);
                Ui.In(K.Text(I18n.Number(held), "t-14", "c-2"), row);
                // A tap opens the amount field rather than firing something on the
                // server, so this stays a plain per-row tap.
                Ui.OnTap(row, () =>
                {
                    pickedId = itemId;
                    RebuildHoldings();
                    // The amount field gets focus only on desktop, so on touch a tap does not open
                    // the keyboard.
                    if (!SelbevanApp.Touch) amountInput.Field.Focus();
                });
            }
            // A pick the player no longer holds, or one left from another tab, is cleared here.
            if (!selected) pickedId = "";

            if (rows.Count == 0)
                Ui.In(K.Text(I18n.T("ui.trade.nothingHeld"), "c-muted", "wrap", "mt-8"), holdings);

            // pickedRow exists only on touch, so desktop stops here.
            if (pickedRow == null) return;
            pickedRow.Clear();
            pickedHeld = 0;
            if (pickedId.Length == 0)
            {
                Ui.In(K.Text(I18n.T("ui.mp.trade.pickHint"), "c-muted", "t-12", "wrap", "grow"), pickedRow);
                return;
            }
            // pickedHeld comes from the current rows. Example: picking an item with 40 in cargo
            // shows 40, and "all" copies 40 into the field.
            foreach (var (itemId, held) in rows)
                if (itemId == pickedId) pickedHeld = held;
            Ui.In(K.Text(I18n.T("ui.mp.trade.picked",
                ("name", session.NameOf(pickedId)), ("count", I18n.Number(pickedHeld))),
                "t-12", "t-medium", "wrap", "grow"), pickedRow);
        }
    }
}
