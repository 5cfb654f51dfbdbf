/*
 * Keeps the client's view of the clan's shared storage, its log and the clan missions, replacing
 * each one whole whenever the server sends it, and raises Changed after every update. Storage and
 * mission queries are throttled to one every two seconds unless forced. Deposits and withdrawals
 * go out as storage actions and hold Busy until the server's result arrives or six seconds pass.
 * The result posts a notice, and a success forces a fresh storage query. Callers must keep calling
 * Tick so that a notice is cleared six seconds after it was posted.
 */
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>The clan's common cargo — every member can put things in and
    /// take things out.</summary>
    public class ClanStore
    {
        private readonly GameSession session;
        /// <summary>
        /// Unscaled time at which the current notice runs out; Tick compares against it.
        /// </summary>
        private float noticeUntil;
        /// <summary>
        /// Unscaled time until which new storage actions are refused; a storage result sets it to
        /// zero.
        /// </summary>
        private float busyUntil;

        public ClanStorageState Storage { get; private set; }
        public ClanStorageLog Log { get; private set; }
        public ClanMissionsState Missions { get; private set; }
        public bool Busy => UnityEngine.Time.unscaledTime < busyUntil;
        public string Notice { get; private set; } = "";
        public bool NoticeIsError { get; private set; }
        public event System.Action Changed;

        /// <summary>
        /// Starting at -100 means the first query is never throttled, since the current time minus
        /// -100 is always more than two seconds.
        /// </summary>
        private float storageAskedAt = -100f;
        private float missionsAskedAt = -100f;

        public ClanStore(GameSession session)
        {
            this.session = session;
            session.MessageReceived += OnMessage;
            // A new welcome drops storage and log but keeps missions and both query times, and it
            // raises no Changed.
            session.WelcomeReceived += () => { Storage = null; Log = null; };
        }

        public ClanProgressRulesInfo Rules => session.Catalogue?.ClanProgressRules;
        public ClanStanding Standing => session.Clan != null && session.Clan.InClan
            ? session.Clan.Standing : null;
        /// <summary>Whether clan storage can be used — the rules are known and
        /// the pilot is in a clan.</summary>
        public bool Available => Rules != null && Standing != null;

        public void QueryStorage(int logPage = 0, bool force = false)
        {
            // With asked at 10.0, a call at 11.5 returns without sending and a call at 12.0 goes
            // out; force skips only this two-second gap, not the Available check.
            if (!Available || (!force && UnityEngine.Time.unscaledTime - storageAskedAt < 2f)) return;
            storageAskedAt = UnityEngine.Time.unscaledTime;
            session.Send(new ClientMessage
            {
                ClanStorageQuery = new ClanStorageQuery { IncludeLog = true, LogPage = UnityEngine.Mathf.Max(0, logPage) }
            });
        }

        public void QueryMissions(bool force = false)
        {
            if (!Available || (!force && UnityEngine.Time.unscaledTime - missionsAskedAt < 2f)) return;
            missionsAskedAt = UnityEngine.Time.unscaledTime;
            session.Send(new ClientMessage { ClanMissionsQuery = new ClanMissionsQuery() });
        }

        /// <summary>Logged out — nothing carries over.</summary>
        public void Forget()
        {
            Storage = null;
            Log = null;
            // Resetting the query time lets the first query after the next login go out at once;
            // missions and their query time are left as they are.
            storageAskedAt = -100f;
        }

        public void Deposit(AuctionItemKind kind, string itemId, long quantity) => Act(
            ClanStorageActionKind.Deposit, kind, itemId, quantity);
        public void Withdraw(AuctionItemKind kind, string itemId, long quantity) => Act(
            ClanStorageActionKind.Withdraw, kind, itemId, quantity);

        private void Act(ClanStorageActionKind action, AuctionItemKind kind, string itemId, long quantity)
        {
            // A second action while one is pending, or a zero or negative quantity, is dropped
            // without a notice.
            if (Busy || quantity <= 0) return;
            // If no result ever comes, Busy lapses by itself six seconds later.
            busyUntil = UnityEngine.Time.unscaledTime + 6f;
            session.Send(new ClientMessage
            {
                ClanStorageAction = new ClanStorageAction
                {
                    Kind = action, ItemKind = kind, ItemId = itemId, Quantity = quantity
                }
            });
            // Raised straight away so that views can show the busy state before the server
            // answers.
            Changed?.Invoke();
        }

        private void OnMessage(ServerMessage msg)
        {
            switch (msg.PayloadCase)
            {
                case ServerMessage.PayloadOneofCase.ClanStorageState:
                    Storage = msg.ClanStorageState;
                    Changed?.Invoke();
                    break;
                case ServerMessage.PayloadOneofCase.ClanStorageLog:
                    Log = msg.ClanStorageLog;
                    Changed?.Invoke();
                    break;
                case ServerMessage.PayloadOneofCase.ClanMissionsState:
                    Missions = msg.ClanMissionsState;
                    Changed?.Invoke();
                    break;
                case ServerMessage.PayloadOneofCase.ClanStorageResult:
                    ClanStorageResult result = msg.ClanStorageResult;
                    // Any result, success or failure, frees the store for the next action.
                    busyUntil = 0f;
                    // A non-empty Reason marks a failure, shown as an error notice under
                    // "clanStorage." plus the reason.
                    if (!string.IsNullOrEmpty(result.Reason))
                        Say(I18n.T("clanStorage." + result.Reason), true);
                    else
                    {
                        // Any kind other than Withdraw is reported with the deposit text.
                        Say(I18n.T(result.Kind == ClanStorageActionKind.Withdraw
                            ? "ui.clan2.done.withdraw" : "ui.clan2.done.deposit",
                            ("count", I18n.Number(result.Quantity)), ("item", session.NameOf(result.ItemId))), false);
                        // Forced so that the two-second throttle cannot swallow the refresh that
                        // shows the new contents.
                        QueryStorage(force: true);
                    }
                    Changed?.Invoke();
                    break;
            }
        }

        private void Say(string text, bool isError)
        {
            Notice = text;
            NoticeIsError = isError;
            noticeUntil = UnityEngine.Time.unscaledTime + 6f;
        }

        /// <summary>True when the notice has just run out and was cleared.</summary>
        public bool Tick()
        {
            // Returns true only once per notice, on the first call after it expires; an empty
            // notice always gives false.
            if (Notice.Length == 0 || UnityEngine.Time.unscaledTime < noticeUntil) return false;
            Notice = "";
            return true;
        }
    }
}
