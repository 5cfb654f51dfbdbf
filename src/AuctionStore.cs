/*
 * Keeps a client-side copy of the auction listings and the player's mailbox, fed by a GameSession.
 * The public request methods send a ClientMessage and raise Changed at once, and OnMessage
 * replaces the cached lists and outcome text when the matching ServerMessage arrives. Act and
 * Collect share one busy timer that refuses further sends for six seconds, or until a result reply
 * clears it. Each reply with a result sets a notice that stays up for six seconds, and Tick clears
 * it after that.
 */
using System;
using System.Collections.Generic;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// Holds the auction-house listings, the local player's mailbox and the outcome of
    /// their actions, so the screens display server truth without parsing it themselves.
    /// </summary>
    public class AuctionStore
    {
        readonly GameSession session;

        /// <summary>
        /// Screens repaint on this; it is raised after local request calls as well as after handled
        /// replies, so a screen may see Loading or Busy before the answer lands.
        /// </summary>
        public event Action Changed;

        public AuctionStore(GameSession session)
        {
            this.session = session;
            session.MessageReceived += OnMessage;
            session.LogReceived += OnLog;
            // A fresh session: the listings are dropped and the mailbox is fetched again.
            session.WelcomeReceived += () =>
            {
                Listings.Clear();
                Total = 0;
                // Without published rules the mailbox is not requested at all.
                if (Available) QueryMailbox();
            };
        }

        /// <summary>The market's published tunables; null on a server that serves none.</summary>
        public AuctionRulesInfo Rules => session.Catalogue?.AuctionRules;

        /// <summary>
        /// Gates the mailbox fetches triggered by a welcome or by log events.
        /// </summary>
        public bool Available => Rules != null;

        /// <summary>
        /// Falls back to 20 when the rules are absent or carry a zero or negative page size.
        /// </summary>
        public int PageSize => Rules != null && Rules.PageSize > 0 ? Rules.PageSize : 20;

        public readonly List<AuctionListingInfo> Listings = new List<AuctionListingInfo>();
        public int Total { get; private set; }
        public int Page { get; private set; }
        public AuctionScope Scope { get; private set; } = AuctionScope.Market;
        public AuctionSort Sort { get; private set; } = AuctionSort.EndingSoon;
        public AuctionItemKind Kind { get; private set; }
        public bool Loading { get; private set; }

        /// <summary>
        /// Ceiling division: Total 41 with PageSize 20 gives (41+19)/20 = 3 pages. Total 0 gives 0,
        /// which is raised to 1 so the pager always has a page to show.
        /// </summary>
        public int Pages => Math.Max(1, (Total + PageSize - 1) / PageSize);

        /// <summary>
        /// Only the scope and page change here; the current sort and item-kind filter carry over.
        /// </summary>
        public void Query(AuctionScope scope, int page = 0) { Query(scope, Sort, Kind, page); }

        /// <summary>Run a query.</summary>
        public void Query(AuctionScope scope, AuctionSort sort, AuctionItemKind kind, int page = 0)
        {
            Scope = scope;
            Sort = sort;
            Kind = kind;
            // A negative page is clamped to 0 before the uint cast below, so -1 cannot wrap to a
            // huge page number.
            Page = Math.Max(0, page);
            // Stays true until an AuctionList or AuctionResult reply arrives.
            Loading = true;
            session.Send(new ClientMessage
            {
                AuctionQuery = new AuctionQuery { Scope = scope, Sort = sort, Kind = kind, Page = (uint)Page },
            });
            Changed?.Invoke();
        }

        /// <summary>Re-run the current query (after an action changed the market).</summary>
        public void Reload() => Query(Scope, Sort, Kind, Page);

        /// <summary>
        /// Replaced wholesale by each MailboxState reply, never merged.
        /// </summary>
        public readonly List<MailboxEntryInfo> Mailbox = new List<MailboxEntryInfo>();

        public void QueryMailbox()
        {
            session.Send(new ClientMessage { MailboxQuery = new MailboxQuery() });
        }

        public void Buyout(long listingId) => Act(new AuctionAction
            { Kind = AuctionActionKind.Buyout, ListingId = listingId });

        public void Bid(long listingId, long amount) => Act(new AuctionAction
            { Kind = AuctionActionKind.Bid, ListingId = listingId, BidAmount = amount });

        public void Cancel(long listingId) => Act(new AuctionAction
            { Kind = AuctionActionKind.Cancel, ListingId = listingId });

        public void Create(AuctionItemKind kind, string itemId, long quantity,
                           long buyout, long startBid, int hours)
        {
            Act(new AuctionAction
            {
                Kind = AuctionActionKind.Create,
                ItemKind = kind, ItemId = itemId, Quantity = quantity,
                BuyoutPrice = buyout, StartBid = startBid, DurationHours = hours,
            });
        }

        /// <summary>
        /// Unscaled time until which Act and Collect refuse to send; result replies reset it to 0.
        /// </summary>
        float busyUntil;
        public bool Busy => UnityEngine.Time.unscaledTime < busyUntil;

        /// <summary>Send an action and lock the screen until the server answers it.</summary>
        void Act(AuctionAction action)
        {
            // A request made while locked is dropped, not queued. Query is not gated by this.
            if (Busy) return;
            // The six-second limit unlocks the screen on its own if no answer comes.
            busyUntil = UnityEngine.Time.unscaledTime + 6f;
            session.Send(new ClientMessage { AuctionAction = action });
            Changed?.Invoke();
        }

        public void Collect(long entryId)
        {
            if (Busy) return;
            busyUntil = UnityEngine.Time.unscaledTime + 6f;
            session.Send(new ClientMessage { MailboxCollect = new MailboxCollect { EntryId = entryId } });
            Changed?.Invoke();
        }

        void OnMessage(ServerMessage msg)
        {
            switch (msg.PayloadCase)
            {
                case ServerMessage.PayloadOneofCase.AuctionList:
                    Listings.Clear();
                    Listings.AddRange(msg.AuctionList.Listings);
                    // Total and Page come from the server, so Page can differ from the one
                    // requested.
                    Total = (int)msg.AuctionList.Total;
                    Page = (int)msg.AuctionList.Page;
                    Loading = false;
                    Changed?.Invoke();
                    break;

                case ServerMessage.PayloadOneofCase.AuctionResult:
                    {
                        var r = msg.AuctionResult;
                        busyUntil = 0;       // the server answered: the screen unlocks
                        Loading = false;
                        // A non-empty Reason shows error text keyed by "auctionResult." plus the
                        // reason. Otherwise a success line matching the action kind is shown, and
                        // Unspecified shows nothing. When docked, Reload goes through Query, which
                        // raises Changed itself; otherwise Changed is raised directly.
                        if (!string.IsNullOrEmpty(r.Reason))
                            Say(I18n.T("auctionResult." + r.Reason), true);
                        else if (r.Kind == AuctionActionKind.Create)
                            Say(I18n.T("ui.auction.done.create",
                                ("fee", I18n.Number(r.Money))), false);
                        else if (r.Kind == AuctionActionKind.Buyout)
                            Say(I18n.T("ui.auction.done.buyout"), false);
                        else if (r.Kind == AuctionActionKind.Bid)
                            Say(I18n.T("ui.auction.done.bid"), false);
                        else if (r.Kind == AuctionActionKind.Cancel)
                            Say(I18n.T("ui.auction.done.cancel"), false);
                        // Every action changes the market: re-query at once while docked.
                        if (r.Kind != AuctionActionKind.Unspecified && session.Player != null
                            && session.Player.AtStation) Reload();
                        else Changed?.Invoke();
                        break;
                    }

                case ServerMessage.PayloadOneofCase.MailboxState:
                    Mailbox.Clear();
                    Mailbox.AddRange(msg.MailboxState.Entries);
                    Changed?.Invoke();
                    break;

                case ServerMessage.PayloadOneofCase.MailboxCollectResult:
                    {
                        var r = msg.MailboxCollectResult;
                        busyUntil = 0;
                        // Same reason handling as auction results. A positive EntriesLeft means
                        // only part of the mailbox was collected, and the remaining count is
                        // shown.
                        if (!string.IsNullOrEmpty(r.Reason))
                            Say(I18n.T("auctionResult." + r.Reason), true);
                        else if (r.EntriesLeft > 0)
                            Say(I18n.T("ui.mailbox.collectedSome",
                                ("left", r.EntriesLeft)), false);
                        else Say(I18n.T("ui.mailbox.collected"), false);
                        Changed?.Invoke();
                        break;
                    }
            }
        }

        /// <summary>Mailbox movements: auction, craft delivery and clan storage events.</summary>
        void OnLog(LogEntry entry)
        {
            // Log entries are ignored when the market is absent or the entry carries no code.
            if (!Available || entry.Code == null) return;
            // These events may change the mailbox: fetch it again from the server.
            if (entry.Code.StartsWith("auction_") || entry.Code == "craft_delivered"
                || entry.Code.StartsWith("clan_storage_"))
                QueryMailbox();
        }

        // ----- the outcome line of whichever screen is open ------------------

        public string Notice { get; private set; } = "";
        public bool NoticeIsError { get; private set; }
        /// <summary>
        /// Unscaled time after which Tick drops the notice.
        /// </summary>
        float noticeUntil;

        void Say(string text, bool isError)
        {
            Notice = text;
            NoticeIsError = isError;
            // Each new outcome replaces the previous one and restarts its six-second life.
            noticeUntil = UnityEngine.Time.unscaledTime + 6f;
        }

        /// <summary>Drop an outcome that has stayed up long enough. True only on the
        /// exact frame it disappears — the caller repaints once, not every frame.</summary>
        public bool Tick()
        {
            // With no notice up, this always returns false. Example: Say at time 10 makes the
            // first Tick at time 16 or later clear it and return true, and later calls return
            // false.
            if (Notice.Length == 0 || UnityEngine.Time.unscaledTime < noticeUntil)
                return false;
            Notice = "";
            return true;
        }

        public long SecondsLeft(AuctionListingInfo listing)
        {
            // Measured against the server's clock, not the local one, so both ends agree on
            // expiry.
            var ms = listing.ExpiresAtUnixMs - session.ServerNowUnixMs;
            // Integer division truncates, so 1999 ms left reads as 1 second, and listings already
            // past expiry read as 0, never negative.
            return Math.Max(0, ms / 1000);
        }
    }
}
