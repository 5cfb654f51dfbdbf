using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>The server-side delivery box: what the server could not hand over at
    /// the moment it could not hand it over, collectable only while at a station.
    ///
    /// The page is an index, like the wallet: money and items in one list, each line
    /// saying what it is and why it is here. The reason is a server-owned code, one
    /// clause per code, rendered in the caller's language — the typed code is the
    /// truth, the wording is ours to improve.</summary>
    public class MailboxPage : DeckPage
    {
        private readonly AuctionStore store;

        public override string Id => "mailbox";

        public override string Icon => "inbox";

        public MailboxPage(GameSession session, SelbevanApp app, AuctionStore store)
            : base(session, app)
        {
            this.store = store;
            // The store outlives visits to the page, so a change only rebuilds the view when this
            // tab is the one on screen; hidden pages catch up in Show.
            store.Changed += () =>
            {
                if (Showing)
                {
                    Refresh();
                }
            };
            // Entries age toward their deadline while the page is open, so the
            // countdown has to move even when nothing else happens.
            Root.schedule.Execute(() =>
            {
                // Rebuilds only when Tick reports something changed, so the half-second timer
                // costs nothing on an idle list.
                if (Showing && store.Tick())
                {
                    Refresh();
                }
            }).Every(500);
        }

        private bool Showing => App.Shell is { IsOpen: true } && App.Shell.CurrentId == Id;

        public override void Show()
        {
            // The query is asynchronous: this first Refresh draws the cached list, and the Changed
            // handler redraws once the answer lands.
            store.QueryMailbox();
            Refresh();
        }

        public override void Refresh()
        {
            // Every refresh rebuilds the page from scratch, so no element survives between
            // refreshes and none may be kept in a field.
            Root.Clear();
            // No client title: the page is a tab, the tab already says "MAILBOX".
            Header("", Root);

            var player = Session.Player;
            if (player is null)
            {
                // Without a player there is no station state to gate collecting on, so the page
                // stays blank apart from the header.
                return;
            }
            // Collecting needs a station trader, same rule as the market's claims.
            var atStation = player.AtStation;

            var body = K.Scroll("grow").In(Root).contentContainer;

            if (store.Notice.Length > 0)
            {
                K.Notice(store.NoticeIsError ? K.NoticeTone.Danger : K.NoticeTone.Info,
                        store.Notice).Cls("mb-12").In(body);
            }

            if (!atStation)
            {
                var away = K.Box("row", "st-away", "glass", "mb-12").In(body);
                away.style.alignItems = Align.Center;
                K.Icon("anchor", 22f, Theme.TextSecondary).Cls("mr-8").In(away);
                var text = K.Text(I18n.T("ui.mailbox.away"), "c-2", "wrap", "grow").In(away);
                text.style.flexShrink = 1;
                text.style.flexBasis = 0;
                K.Button(I18n.T("ui.nav.station"),
                        () => App.Shell.Open("station"), K.Tone.Secondary, K.Size.M, icon: "anchor")
                    .Cls("ml-12").In(away);
            }

            // The away banner and notice are drawn before this early return, so the way to the
            // station is offered even when the box is empty.
            if (store.Mailbox.Count == 0)
            {
                K.Empty(I18n.T("auctionResult.mailbox_empty")).In(body);
                return;
            }

            var bar = K.Row("mb-8").In(body);
            K.Text(I18n.T("ui.mailbox.count",
                ("count", store.Mailbox.Count)), "c-2", "grow").In(bar);
            var collectAll = K.Button(I18n.T("ui.mailbox.collectAll"),
                () => store.Collect(0), K.Tone.Primary, K.Size.M, icon: "inbox").In(bar);
            // Disabled while a request is in flight, so a second press cannot collect the same
            // entries twice.
            collectAll.SetEnabled(atStation && !store.Busy);

            foreach (var entry in store.Mailbox)
            {
                // Copied into a local so the button's callback holds this entry's id, not the loop
                // variable.
                var id = entry.Id;
                var line = K.Box("d-row", "mb-8").In(body);

                var isMoney = entry.Kind == MailboxEntryKind.Money;
                (isMoney
                    ? K.CurrencyIcon(Currency.Money, 32f)
                    : ItemArt.Icon(Session, entry.ItemId, 32f)).Cls("mr-12").In(line);

                var text = K.Col("grow").In(line);
                text.style.flexShrink = 1;
                text.style.flexBasis = 0;
                K.Text(isMoney
                        ? I18n.T("ui.mailbox.money", ("amount", I18n.Number(entry.Quantity)))
                        : I18n.Number(entry.Quantity) + " × " + Session.NameOf(entry.ItemId),
                    "t-14", "t-medium", "wrap").In(text);
                var why = Why(entry);
                if (why.Length > 0)
                {
                    K.Text(why, "c-muted", "t-12", "wrap").In(text);
                }

                var collect = K.Button(I18n.T("ui.mailbox.collect"),
                        () => store.Collect(id), K.Tone.Secondary, K.Size.S)
                    .Cls("ml-8").In(line);
                collect.SetEnabled(atStation && !store.Busy);
            }
        }

        /// <summary>What happened to this entry, in the caller's language. The code
        /// is the truth; a code without wording yet falls back to nothing rather than
        /// to an invented sentence.</summary>
        private string Why(MailboxEntryInfo entry)
        {
            var key = "ui.mailbox.reason." + entry.Reason;
            if (!I18n.Has(key))
            {
                return "";
            }
            // Only money entries name a lot, the item whose sale or bid the money belongs to; e.g.
            // 3 × Ore appended after the reason clause.
            var lot = entry.Kind == MailboxEntryKind.Money && !string.IsNullOrEmpty(entry.LotItemId)
                ? I18n.Number(entry.LotQuantity) + " × " + Session.NameOf(entry.LotItemId)
                : "";
            return lot.Length > 0 ? I18n.T(key) + "  ·  " + lot : I18n.T(key);
        }
    }
}
