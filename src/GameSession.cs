/*
 * Runs one player's connection to the game server and turns its messages into client state, events
 * and outgoing intents. Begin starts Connect, which fetches a ticket, opens a GameConnection and
 * offers the cached catalogue version. Each Update drains queued server messages through Handle
 * into the On* handlers, then acts on a closed socket through HandleClosed. It then samples the
 * snapshot buffer into Frame, corrects the own ship with the predictor and ticks liveness,
 * collecting, targeting and boost. Phase reaches Playing only after both a Welcome and a confirmed
 * catalogue have arrived, in either order. Teardown clears everything tied to the account session,
 * while ResetStream clears only what one server stream produced.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using UnityEngine;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// Session, Welt und Eingabe. Besitzt Socket, Interpolations-Puffer und den
    /// Vorhersager des eigenen Schiffs.
    /// </summary>
    public class GameSession : MonoBehaviour
    {
        /// <summary>
        /// Awake assigns this, so the instance whose Awake ran last is the one returned.
        /// </summary>
        public static GameSession Instance { get; private set; }

        /// <summary>
        /// Set to true only in Finish, just before Application.Quit, and not reset anywhere here.
        /// </summary>
        public static bool QuitAllowed { get; private set; }

        /// <summary>
        /// Radius in world units for CycleTarget; it is compared squared, so a candidate counts
        /// when dx² + dy² ≤ 2,560,000.
        /// </summary>
        private const double TargetCycleRange = 1600;
        /// <summary>
        /// Reconnect backoff starts here and doubles after each scheduled attempt up to
        /// ReconnectDelayMax: 1, 2, 4, 8, 10, 10 seconds. Begin, RetryNow after termination and
        /// every Welcome restore the start value.
        /// </summary>
        private const float ReconnectDelayStart = 1f;
        private const float ReconnectDelayMax = 10f;
        /// <summary>
        /// Target changes closer together than this are merged: SetTarget sets targetSendPending
        /// and TickTarget sends the newest TargetId once the interval has passed.
        /// </summary>
        private const float TargetSendInterval = 0.15f;
        /// <summary>
        /// Minimum spacing between CollectIntent messages; Collect and TickCollect share the
        /// lastCollectAttempt timestamp to keep it.
        /// </summary>
        private const float CollectSendInterval = 0.25f;

        /// <summary>
        /// Null while no socket is open. Update copies it to a local and keeps comparing, so a
        /// handler that replaces or clears it stops the draining of the old socket.
        /// </summary>
        private GameConnection connection;
        private bool connecting;

        /// <summary>
        /// Raised by every Connect and by Teardown. An awaiting Connect compares its captured value
        /// afterwards and drops its result if a newer attempt or a teardown came in between.
        /// </summary>
        private int connectGeneration;

        /// <summary>
        /// Entity id being collected, 0 for none. TickCollect resends the intent until a final
        /// CollectResult arrives, the entity leaves Frame, or a new move, heading or target input
        /// clears it.
        /// </summary>
        private ulong pendingCollect;
        /// <summary>
        /// Both welcomed and catalogueConfirmed must be true before Phase becomes Playing.
        /// OnWelcome and ApplyCatalogue each check the other flag, so either message may come
        /// second.
        /// </summary>
        private bool welcomed;
        private bool catalogueConfirmed;
        /// <summary>
        /// True from Connect until the first Welcome on that socket. It tells a reconnect Welcome
        /// apart from a sector change over the same socket.
        /// </summary>
        private bool freshConnection;
        /// <summary>
        /// The cached catalogue whose version went into the socket URL. A CatalogueUnchanged reply
        /// with the same version applies it without a download.
        /// </summary>
        private Catalogue offeredCatalogue;
        /// <summary>
        /// After a version mismatch, skipCatalogueOffer makes the next Connect offer no version.
        /// catalogueRetryUsed allows that only once per Begin, and a second mismatch terminates.
        /// </summary>
        private bool skipCatalogueOffer;
        private bool catalogueRetryUsed;
        /// <summary>
        /// The last heading and thrust are kept so ResendMovement can replay them after a Welcome
        /// or a respawn. MoveMode.Point is dropped on death and on non-resumed Welcomes.
        /// </summary>
        private MoveMode moveMode;
        private double? heldHeading;
        private double heldThrust;
        private bool targetSendPending;
        /// <summary>
        /// Lets a 401 on the ticket request while reconnecting pass once. A successful ticket
        /// request clears it.
        /// </summary>
        private bool ticketRefusedOnce;

        public ApiClient Api { get; private set; }

        public AccountInfo Account { get; private set; }
        public SessionPhase Phase { get; private set; }
        /// <summary>
        /// Shown while Phase is Terminated. TerminalCanRetry is false for a disabled account and
        /// for an expired demo.
        /// </summary>
        public string TerminalTitle { get; private set; } = "";
        public string TerminalBody { get; private set; } = "";
        public bool TerminalCanRetry { get; private set; } = true;

        public Welcome Welcome { get; private set; }
        public Catalogue Catalogue { get; private set; }
        public PlayerState Player { get; private set; }
        public DailyStatus Daily { get; private set; }
        public StationMarketState Market { get; private set; }
        public WorldEventState WorldEvent { get; private set; }
        /// <summary>
        /// Keyed by event InstanceKey; cleared on each Welcome and on Teardown. endedEvents keeps a
        /// late Active update from bringing back an event that has already ended.
        /// </summary>
        private readonly HashSet<string> announcedEvents = new HashSet<string>();
        private readonly HashSet<string> endedEvents = new HashSet<string>();
        public bool PvpEnabled { get; private set; }
        public GroupState Group { get; private set; }
        public ClanState Clan { get; private set; }
        public FriendState Friends { get; private set; }
        /// <summary>
        /// Capped in AddChat: once it holds more than 1500 lines, the oldest 300 are removed.
        /// </summary>
        public readonly List<ChatLine> Chat = new List<ChatLine>();
        /// <summary>
        /// Raised with null after a ChatHistory replaced a whole channel, in place of one call per
        /// line.
        /// </summary>
        public event Action<ChatLine> ChatLineAdded;
        public event Action SocialChanged;

        public event Action PhaseChanged;
        public event Action WelcomeReceived;
        public event Action CatalogueChanged;
        public event Action PlayerStateChanged;
        public event Action<IList<CombatEvent>> CombatEvents;
        public event Action<LogEntry> LogReceived;
        public event Action<ChatMessage> ChatReceived;
        public event Action<string, bool> Notice;
        public event Action<ShopResult> ShopResultReceived;
        public event Action<long, string> Died;
        public event Action Respawned;
        public event Action<ulong> Collected;
        public event Action AccountChanged;

        public ulong SelfId { get; private set; }
        public bool SelfAlive { get; private set; } = true;
        public ulong TargetId { get; private set; }
        public bool Firing { get; private set; }
        public bool Firing2 { get; private set; }
        public bool Boosting { get; private set; }
        public int PingMs { get; private set; }
        /// <summary>
        /// Number of snapshots received in the last second, recounted every Update from
        /// snapshotTimes.
        /// </summary>
        public float SnapshotRate { get; private set; }
        public int ReconnectInSeconds { get; private set; }
        public int LastCloseCode { get; private set; }
        public string ReconnectNote { get; private set; } = "";
        public string LastDeathCause { get; private set; } = "";
        public string LastCollectReason { get; private set; } = "";

        /// <summary>
        /// Estimated server clock minus local UTC clock in milliseconds, set by OnPong.
        /// ServerNowUnixMs adds it to the local time.
        /// </summary>
        public long ServerClockOffsetMs { get; private set; }
        public long ServerNowUnixMs => System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ServerClockOffsetMs;
        /// <summary>
        /// Shortest round trip seen so far, aged on every pong; long.MaxValue means no measurement
        /// yet. Begin resets it.
        /// </summary>
        private long bestRttMs = long.MaxValue;

        /// <summary>
        /// Delta applies incoming delta snapshots and holds the current entity state. Buffer stores
        /// per-tick copies of it and returns the list that Update samples into Frame. Predictor
        /// corrects the own ship in that list.
        /// </summary>
        public readonly DeltaView Delta = new DeltaView();
        public readonly SnapshotBuffer Buffer = new SnapshotBuffer();
        public readonly ShipPredictor Predictor = new ShipPredictor();
        public readonly EnergyModel Energy = new EnergyModel();
        /// <summary>
        /// Keyed by entity id and filled from Identities messages and deltas. Entries are removed
        /// when a delta lists the entity as left, and the map is cleared on Teardown and on
        /// Welcomes that are not a resume.
        /// </summary>
        public readonly Dictionary<ulong, PlayerIdentity> Identities = new Dictionary<ulong, PlayerIdentity>();
        /// <summary>
        /// Replaced every Update by Buffer.Sample. The own ship's entry may be overwritten with the
        /// predicted pose.
        /// </summary>
        public List<EntityState> Frame { get; private set; } = new List<EntityState>();
        /// <summary>
        /// Refilled from each Welcome. LandmarkActivity messages then update the window fields in
        /// place.
        /// </summary>
        public readonly List<Landmark> Landmarks = new List<Landmark>();
        public readonly HashSet<string> Reported = new HashSet<string>();

        /// <summary>
        /// Recomputed every Update from Frame. When HasSelf is false, Self still holds the last
        /// seen value.
        /// </summary>
        public bool HasSelf { get; private set; }
        public EntityState Self { get; private set; }

        private float reconnectDelay = ReconnectDelayStart;
        /// <summary>
        /// Unscaled time of the next connect attempt; -1 means none is scheduled.
        /// </summary>
        private float reconnectAt = -1f;

        // Letzte Portal-Anfrage und ihre Wiederholung, solange der Zielraum noch
        // startet; höchstens 45 Sekunden lang.
        private const float PortalRetrySeconds = 2f;
        private const float PortalRetryLimitSeconds = 45f;
        /// <summary>
        /// portalRetryUntil below 0 means no retry is active. portalRetrySector pins the retries to
        /// the sector where they started, so they stop after any sector change.
        /// </summary>
        private string lastPortalId = "";
        private float portalRetryNext;
        private float portalRetryUntil = -1f;
        private string portalRetrySector = "";

        /// <summary>
        /// Time of the last PlayerState, or -1. UpdateMaxSpeed subtracts the time since then from
        /// AbilityEffectRemaining.
        /// </summary>
        private float playerStateAt = -1;

        /// <summary>
        /// Starts at -100 so the first RefreshAccount is not held back by the 5-second throttle.
        /// </summary>
        private float lastAccountRefresh = -100;
        /// <summary>
        /// Unscaled time at which the server's AFK logout is due; 0 means no warning is pending.
        /// Send clears it for any input except ping and ack.
        /// </summary>
        private float afkLogoutAt;
        /// <summary>
        /// When set, Update calls UpdateMaxSpeed at this time so the predictor drops the
        /// speed-ability multiplier.
        /// </summary>
        private float speedBoostEndsAt;
        private string logoutNotice = "";

        /// <summary>
        /// Name shown with Died. It is filled from kill announcements and combat events and cleared
        /// once Died fires.
        /// </summary>
        private string pendingKiller = "";
        private readonly List<float> snapshotTimes = new List<float>();
        /// <summary>
        /// Both start at -10 so the first collect and target sends are not throttled.
        /// </summary>
        private float lastCollectAttempt = -10f;
        private float lastTargetSentAt = -10f;
        /// <summary>
        /// Alive state taken straight from each applied delta. It is used to catch the death moment
        /// early, while SelfAlive follows the delayed, interpolated Frame.
        /// </summary>
        private bool rawAlive = true;

        /// <summary>
        /// Death reporting runs in three steps. OnDelta records the cargo at the moment of death,
        /// OnPlayerState computes deathLoss, and LateUpdate fires Died once the interpolated ship
        /// shows hull 0.
        /// </summary>
        private bool deathPending;
        private bool deathReported;
        private bool deathLossKnown;
        private long cargoAtDeath;
        private long deathLoss;
        private float deathAt;

        /// <summary>
        /// boostPressedAt starts the answer timeout in OnBoostState. boostConfirmed records that
        /// the server reported the boost as active.
        /// </summary>
        private float boostPressedAt;
        private bool boostConfirmed;

        public bool IsDemo => Welcome != null && Welcome.IsDemo;
        /// <summary>
        /// Measured on realtimeSinceStartup and set from Welcome.DemoSecondsLeft.
        /// </summary>
        private float demoEndsAt;
        // Wartezeit auf die Bestätigung des Boosts durch den Server (zuzüglich Ping).
        private const float BoostAnswerSeconds = 0.4f;

        /// <summary>
        /// Rounded up and at least 0; 0 whenever the session is not a demo.
        /// </summary>
        public int DemoSecondsLeft => IsDemo ? Mathf.Max(0, Mathf.CeilToInt(demoEndsAt - Time.realtimeSinceStartup)) : 0;
        /// <summary>
        /// At least 1 while a warning is pending, so the countdown does not show 0 before the
        /// logout: 0.3 s left shows 1.
        /// </summary>
        public int AfkSecondsRemaining => afkLogoutAt > 0
            ? Mathf.Max(1, Mathf.CeilToInt(afkLogoutAt - Time.unscaledTime))
            : 0;

        /// <summary>
        /// The exit the player asked for, kept until the server closes with 4015. leavingVoidAt is
        /// a deadline after which a stale wish is dropped, and 0 means no deadline.
        /// </summary>
        private LeaveGoal leaving;
        private float leavingAskedAt;
        private float leavingVoidAt;
        /// <summary>
        /// This getter has a side effect: once the void deadline has passed and the session is
        /// still Playing, it clears the wish and the deadline before returning.
        /// </summary>
        public LeaveGoal Leaving
        {
            get
            {
                if (leavingVoidAt > 0 && Time.unscaledTime > leavingVoidAt
                    && Phase == SessionPhase.Playing) { leaving = LeaveGoal.None; leavingVoidAt = 0; }
                return leaving;
            }
        }
        /// <summary>
        /// Server logout countdown from the last PlayerState and the time it arrived. logoutSeen
        /// tells whether the previous PlayerState had a countdown running.
        /// </summary>
        private long logoutRemainingMs;
        private float logoutStampedAt;
        private bool logoutSeen;
        /// <summary>
        /// Counts down locally from the stamp: 10000 ms stamped 2.4 s ago gives ceil(7.6) = 8. The
        /// value stays at least 1 while the countdown runs and is 0 outside Playing.
        /// </summary>
        public int LogoutSecondsLeft => logoutRemainingMs > 0 && Phase == SessionPhase.Playing
            ? Mathf.Max(1, Mathf.CeilToInt(logoutRemainingMs / 1000f - (Time.unscaledTime - logoutStampedAt)))
            : 0;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Must run before Begin, which uses Api right away.
        /// </summary>
        public void Configure(ApiClient api)
        {
            Api = api;
            ClientErrorReporter.Install(api);
        }

        // Bittet den Server um einen geordneten Ausstieg; ohne laufende Spielsitzung
        // wird sofort beendet.
        public void LeaveOrderly(LeaveGoal goal)
        {
            if (Phase != SessionPhase.Playing || connection == null || !SelfAlive || IsDemo)
            { Finish(goal); return; }
            _ = Leaving;
            leaving = goal;
            leavingVoidAt = 0;
            leavingAskedAt = Time.unscaledTime;
            Send(new ClientMessage { RequestLogout = new RequestLogout() });
        }

        /// <summary>
        /// Clears the local wish at once even if no message can be sent.
        /// </summary>
        public void CancelLogout()
        {
            leaving = LeaveGoal.None;
            if (Phase == SessionPhase.Playing && connection != null)
                Send(new ClientMessage { CancelLogout = new CancelLogout() });
        }

        /// <summary>
        /// LeaveGoal.None and StartScreen both take the default branch back to the logged-out
        /// phase.
        /// </summary>
        private void Finish(LeaveGoal goal)
        {
            switch (goal)
            {
                case LeaveGoal.SignOut: Logout(); break;
                case LeaveGoal.Quit: Leave(); QuitAllowed = true; Application.Quit(); break;
                default: Leave(); break;
            }
        }

        /// <summary>
        /// Resets the per-account retry state (backoff, catalogue retry, clock estimate) before the
        /// first attempt.
        /// </summary>
        public void Begin(AccountInfo account)
        {
            Account = account;
            reconnectDelay = ReconnectDelayStart;
            catalogueRetryUsed = false;
            skipCatalogueOffer = false;
            logoutNotice = "";
            bestRttMs = long.MaxValue;
            Api.ConsumeUnauthorized(); // Eine alte Sitzung löst keine Sofortkaskade aus.
            SetPhase(SessionPhase.Connecting);
            Connect();
        }

        /// <summary>
        /// Local state is torn down and the phase switched before the server call is awaited, so
        /// the UI changes even if that call is slow or fails.
        /// </summary>
        public async void Logout()
        {
            leaving = LeaveGoal.None;
            Teardown();
            RememberedLogin.ForgetSession();
            SetPhase(SessionPhase.LoggedOut);
            await Api.Logout();
        }

        /// <summary>
        /// Falls back to the current account; with neither, it does nothing. The account is marked
        /// as not a demo before the restart.
        /// </summary>
        public void Rejoin(AccountInfo fresh = null)
        {
            var account = fresh ?? Account;
            if (account == null) return;
            account.is_demo = false;
            Teardown();
            Begin(account);
        }

        public void Leave()
        {
            leaving = LeaveGoal.None;
            Teardown();
            SetPhase(SessionPhase.LoggedOut);
        }

        /// <summary>Die Sitzung ist auf dem Server abgelaufen.</summary>
        private void ExpireSession()
        {
            // Unlike Leave, this also forgets the remembered session and leaves a notice for the
            // login screen.
            Teardown();
            RememberedLogin.ForgetSession();
            logoutNotice = I18n.T("ui.sessionExpired");
            SetPhase(SessionPhase.LoggedOut);
        }

        /// <summary>Ein gelöschter Zugang wird vergessen und der Spieler landet wieder
        /// auf der Anmeldung.</summary>
        public void AccountDeleted()
        {
            // Returns when already logged out, so a second signal does not overwrite the notice.
            if (Phase == SessionPhase.LoggedOut) return;
            Teardown();
            RememberedLogin.ForgetAll();
            logoutNotice = I18n.T("closeReason.account_deleted");
            SetPhase(SessionPhase.LoggedOut);
        }

        /// <summary>Der Hinweis, der die Sitzung beendet hat; wird beim Abholen geleert.</summary>
        public string TakeLogoutNotice()
        {
            // The notice can be read only once; later calls return an empty string until something
            // sets it again.
            var note = logoutNotice;
            logoutNotice = "";
            return note;
        }

        private void Teardown()
        {
            // Raising the generation makes any Connect still awaiting its ticket discard its
            // result.
            connectGeneration++;
            connecting = false;
            connection?.Close();
            connection = null;
            reconnectAt = -1f;
            ResetStream();
            Identities.Clear();

            Chat.Clear();
            Group = null;
            Clan = null;
            Friends = null;
            Daily = null;
            Market = null;
            WorldEvent = null;
            announcedEvents.Clear();
            endedEvents.Clear();
            playerStateAt = -1f;
            TargetId = 0;
            Firing = Firing2 = false;
            DropBoost();
            Energy.Reset();
            targetSendPending = false;
            moveMode = MoveMode.None;
            heldHeading = null;
            heldThrust = 0;
            pendingCollect = 0;
            afkLogoutAt = 0;
            ReconnectNote = "";
            // Any reset that happens after this point also runs through ResetStream below.
            AmmoGained = false;
        }

        /// <summary>Alles, was sich aus dem Protokoll ableitet, gehört zum Server-Raum.</summary>
        private void ResetStream()
        {
            // Called by Connect for each new socket and by OnWelcome on a sector change over the
            // same socket. Chat, social state and identities are left alone here.
            Delta.Clear();
            Buffer.Reset();
            Frame.Clear();
            HasSelf = false;
            Predictor.Reset();
            rawAlive = true;

            logoutRemainingMs = 0;
            logoutSeen = false;
            deathPending = false;
            deathReported = false;
        }

        private async System.Threading.Tasks.Task Connect()
        {
            // Only one attempt runs at a time. Further calls return at once until the finally
            // block of the current attempt or a Teardown clears the flag.
            if (connecting) return;
            connecting = true;
            // Captured before the await; every later step compares it with the field to detect a
            // newer attempt or a teardown.
            var generation = ++connectGeneration;
            try
            {
                var ticket = await Api.RequestWsTicket();
                // Continues on Unity's main thread, since the rest touches scene-bound state.
                await Awaiters.MainThread;
                ticketRefusedOnce = false;
                // A stale attempt or one made after logout or termination returns without opening
                // a socket.
                if (generation != connectGeneration || Phase == SessionPhase.LoggedOut
                    || Phase == SessionPhase.Terminated) return;
                // Closes any previous socket and clears its stream before the new one starts.
                connection?.Close();
                ResetStream();
                welcomed = false;
                catalogueConfirmed = false;
                freshConnection = true;
                // The cached catalogue is offered unless the last attempt found a version
                // mismatch. Its version, or none, is passed into the socket URL.
                offeredCatalogue = skipCatalogueOffer ? null : CatalogueCache.Read();
                skipCatalogueOffer = false;
                connection = new GameConnection(Api.WsUrl(ticket, offeredCatalogue?.Version));
            }
            catch (ApiException e)
            {
                await Awaiters.MainThread;
                // A failure from a stale attempt, or one after logout, is dropped.
                if (generation != connectGeneration ||
                    Phase == SessionPhase.LoggedOut) return;
                if (e.Status == 401 && Phase == SessionPhase.Reconnecting && !ticketRefusedOnce)
                {
                    // Genau ein Abklingen; danach gilt 401 als abgelaufene Sitzung.
                    ticketRefusedOnce = true;
                    ScheduleReconnect(2.5f);
                    return;
                }
                // A 401 outside reconnecting, or the second one while reconnecting, ends the
                // session.
                if (e.Status == 401) { ExpireSession(); return; }
                // Plain network errors show no note. Other error codes are translated, and the
                // server's RetryAfterSeconds is used as a lower bound for the wait.
                ReconnectNote = e.Code == "NETWORK_ERROR"
                    ? "" : I18n.ApiError(e.Code);
                ScheduleReconnect(e.RetryAfterSeconds);
            }
            finally { if (generation == connectGeneration) connecting = false; }
        }

        /// <summary>
        /// Waits the larger of the current backoff and the lower bound, then doubles the backoff: a
        /// backoff of 4 and a lower bound of 2.5 waits 4 s and leaves 8 for next time.
        /// </summary>
        private void ScheduleReconnect(float atLeastSeconds = 0f)
        {
            if (Phase == SessionPhase.Terminated ||
                Phase == SessionPhase.LoggedOut) return;
            SetPhase(SessionPhase.Reconnecting);
            reconnectAt = Time.unscaledTime + Mathf.Max(reconnectDelay, atLeastSeconds);
            reconnectDelay = Mathf.Min(ReconnectDelayMax, reconnectDelay * 2f);
        }

        /// <summary>Wiederholt die Verbindung sofort.</summary>
        public void RetryNow()
        {
            if (Phase == SessionPhase.Terminated)
            {
                reconnectDelay = ReconnectDelayStart;
                ReconnectNote = "";
                SetPhase(SessionPhase.Connecting);
                Connect();
            }
            else if (Phase == SessionPhase.Reconnecting)
            {
                reconnectAt = Time.unscaledTime;
            }
        }

        private void SetPhase(SessionPhase phase)
        {
            // PhaseChanged fires only on a real change, so repeated calls with the same phase are
            // silent.
            if (Phase == phase) return;
            Phase = phase;
            PhaseChanged?.Invoke();
        }

        /// <summary>
        /// Called by Update once the socket reports Closed and its queued messages were drained.
        /// Codes in the 4000 range pick termination, logout or a reconnect with a note; any other
        /// code reconnects without one.
        /// </summary>
        private void HandleClosed(int code, string reason)
        {
            connection = null;
            LastCloseCode = code;
            afkLogoutAt = 0;
            targetSendPending = false;
            pendingCollect = 0;
            ReconnectNote = "";

            switch (code)
            {
                case 4003: // gekickt
                    Terminate(I18n.T("closeReason.kickedTitle"), I18n.T("closeReason.kicked"));
                    break;
                case 4004: // Konto gesperrt oder gelöscht
                    // Code 4004 means a deleted account only with that exact reason; otherwise it
                    // is a disabled account, shown without a retry.
                    if (reason == "account_deleted")
                    {
                        AccountDeleted();
                        break;
                    }
                    Terminate(I18n.T("closeReason.disabledTitle"), I18n.T("closeReason.account_disabled"), false);
                    break;
                case 4006: // Wartung
                    Terminate(I18n.T("closeReason.maintenanceFallback"), string.IsNullOrWhiteSpace(reason) ? "" : reason.Trim());
                    break;
                case 4013: // vom Team getrennt
                    Terminate(I18n.T("ui.staffKick.title"), I18n.T("closeReason.staff_kick"));
                    break;
                case 4015: // Abmeldung bestätigt
                    // The server confirmed the logout. Without a stored wish the player ends on
                    // the login screen with a notice, and with one Finish carries it out.
                    var wish = leaving;
                    leavingVoidAt = 0;
                    if (wish == LeaveGoal.None)
                        logoutNotice = I18n.T("closeReason.logout");
                    Finish(wish);
                    break;
                case 4016: // Sitzung widerrufen
                    Teardown();
                    RememberedLogin.ForgetSession();
                    logoutNotice = I18n.T("closeReason.session_revoked");
                    SetPhase(SessionPhase.LoggedOut);
                    break;
                case 4009: // AFK
                    Terminate(I18n.T("closeReason.afkLogoutTitle"), I18n.T("closeReason.afk_logout"));
                    break;
                case 4012: // Demo abgelaufen
                    RememberedLogin.ForgetSession();
                    Terminate(I18n.T("closeReason.demoExpiredTitle"),
                        I18n.T("closeReason.demo_expired"), false);
                    break;
                // These codes reconnect with a translated note; the backoff applies as usual.
                case 4002:
                    Reconnect("closeReason.missing_ticket");
                    break;
                case 4005:
                    Reconnect("closeReason.login_failed");
                    break;
                case 4008:
                    Reconnect("closeReason.sector_full");
                    break;
                case 4010:
                    Reconnect("closeReason.sector_starting");
                    break;
                case 4011:
                    Reconnect("closeReason.outbox_overflow");
                    break;
                default:
                    Reconnect(null);
                    break;
            }
        }

        private void Reconnect(string noteKey)
        {
            // A note is shown only if the key has a translation.
            ReconnectNote = noteKey != null && I18n.Has(noteKey) ? I18n.T(noteKey) : "";
            ScheduleReconnect();
        }

        /// <summary>
        /// Stops all local intents without sending anything, since the socket is already gone or
        /// dropped on this path.
        /// </summary>
        private void Terminate(string title, string body, bool canRetry = true)
        {
            TerminalTitle = title;
            TerminalBody = body;
            TerminalCanRetry = canRetry;
            TargetId = 0;
            Firing = Firing2 = false;
            DropBoost();
            moveMode = MoveMode.None;
            heldHeading = null;
            heldThrust = 0;
            SetPhase(SessionPhase.Terminated);
        }

        private void Update()
        {
            // Times the whole update under the probe name "session".
            using (PerfProbe.Time("session")) UpdateTimed();
        }

        private void UpdateTimed()
        {
            // Checked first each frame: any unauthorized API answer ends the session before
            // messages are drained or a reconnect starts.
            if (Api != null && Api.ConsumeUnauthorized()
                && Phase != SessionPhase.LoggedOut)
            { ExpireSession(); return; } // Abgelaufene Sitzung; sonst endlose Backoff-Schleife

            // Resends the last portal request every PortalRetrySeconds while playing, alive and
            // still in the sector where the retries began, until the limit passes. Leaving any of
            // those conditions stops the retries.
            if (portalRetryUntil > 0 && Time.unscaledTime >= portalRetryNext)
            {
                var here = Welcome != null && Welcome.SectorId == portalRetrySector;
                if (Phase == SessionPhase.Playing && SelfAlive && here
                    && Time.unscaledTime <= portalRetryUntil)
                {
                    portalRetryNext = Time.unscaledTime + PortalRetrySeconds;
                    Send(new ClientMessage { EnterPortal = new EnterPortal { PortalId = lastPortalId } });
                }
                else portalRetryUntil = -1;
            }

            if (Phase == SessionPhase.Reconnecting)
            {
                // Countdown for the UI, rounded up; it is 0 once the attempt is due.
                ReconnectInSeconds = Mathf.Max(0, Mathf.CeilToInt(reconnectAt - Time.unscaledTime));
                if (reconnectAt >= 0f && Time.unscaledTime >= reconnectAt)
                {
                    reconnectAt = -1f;
                    Connect();
                }
            }

            // The loop stops as soon as a handler replaced or cleared the connection, so no
            // further messages from a dropped socket are handled.
            var conn = connection;
            if (conn != null)
            {
                // The closed state is read before draining. A socket that closes during the drain
                // is handled next frame, after its remaining messages.
                var closed = conn.Status == ConnectionStatus.Closed;

                while (connection == conn && conn.TryDequeue(out var message))
                {
                    try
                    {
                        // A failing handler is logged and the loop goes on with the next message.
                        Handle(message);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }

                if (closed && connection == conn) HandleClosed(conn.CloseCode, conn.CloseReason);
            }

            // Sampled on unscaled time, so pausing or time scaling does not stall the world view.
            Frame = Buffer.Sample(Time.unscaledTimeAsDouble);
            HasSelf = false;
            for (int i = 0; i < Frame.Count; i++)
            {
                if (Frame[i].Id != SelfId) continue;
                var self = Frame[i];
                // Only a living own ship is predicted. Reconcile takes the interpolated server
                // pose, then Step advances it by the frame time capped at 0.1 s, and the result is
                // written back into Frame.
                if (Predictor.Enabled && self.Hull > 0)
                {
                    double now = Time.unscaledTimeAsDouble;
                    Predictor.Reconcile(new ShipPredictor.State { X = self.X, Y = self.Y, Vx = self.Vx, Vy = self.Vy, Rotation = self.Rotation }, now);
                    if (Predictor.Step(Math.Min(0.1, Time.unscaledDeltaTime), now, out var predicted))
                    {
                        self.X = predicted.X;
                        self.Y = predicted.Y;
                        self.Vx = predicted.Vx;
                        self.Vy = predicted.Vy;
                        self.Rotation = predicted.Rotation;
                        Frame[i] = self;
                    }
                }
                Self = self;
                HasSelf = true;
                break;
            }

            // The per-frame ticks run only while Playing.
            if (Phase == SessionPhase.Playing)
            {
                TickLiveness();
                TickCollect();
                TickTarget();
                TickBoost();
                if (speedBoostEndsAt > 0 && Time.unscaledTime >= speedBoostEndsAt) UpdateMaxSpeed();
            }
            if (afkLogoutAt > 0 && Time.unscaledTime >= afkLogoutAt) afkLogoutAt = 0;

            // Keeps only receipt times from the last second, so the count equals snapshots per
            // second.
            snapshotTimes.RemoveAll(t => Time.unscaledTime - t > 1f);
            SnapshotRate = snapshotTimes.Count;
        }

        private void OnApplicationFocus(bool focused)
        {
            // Coming back to the window syncs the account, within the 5-second throttle of
            // RefreshAccount.
            if (focused && Account != null && Phase != SessionPhase.LoggedOut) RefreshAccount();
        }

        /// <summary>
        /// Gleicht die lokale Anzeige mit dem Konto auf dem Server ab.
        /// </summary>
        public async System.Threading.Tasks.Task RefreshAccount(bool force = false)
        {
            // Skipped without an API or account, and throttled to once per 5 s unless forced.
            if (Api == null || Account == null) return;
            if (!force && Time.unscaledTime - lastAccountRefresh < 5f) return;
            lastAccountRefresh = Time.unscaledTime;
            // The captured client and the id check drop a reply that arrives after the API changed
            // or another account signed in.
            var api = Api;
            try
            {
                var fresh = await api.Me();
                await Awaiters.MainThread;
                if (fresh == null || Account == null || api != Api || fresh.id != Account.id) return;
                Account.username = fresh.username;
                Account.display_name = fresh.display_name;
                // Local dismissal is kept even if the server still reports false, and the faction
                // is overwritten only by a non-empty value.
                Account.onboarding_dismissed = fresh.onboarding_dismissed || Account.onboarding_dismissed;
                Account.locale = fresh.locale;
                if (!String.IsNullOrEmpty(fresh.faction_id)) Account.faction_id = fresh.faction_id;
                Account.hud_settings = fresh.hud_settings;
                Account.has_email = fresh.has_email;
                Account.email_verified = fresh.email_verified;
                AccountChanged?.Invoke();
            }
            catch (ApiException) { }
        }

        /// <summary>
        /// Follows the interpolated Frame, so SelfAlive flips when the delayed view shows hull 0 or
        /// above. A respawn resets the predictor and replays any held heading.
        /// </summary>
        private void TickLiveness()
        {
            if (!HasSelf) return;
            var hp = Self.Hull > 0;
            if (hp == SelfAlive) return;
            SelfAlive = hp;
            if (!hp) { DropIntentsOnDeath(); return; }
            Predictor.Reset();
            Respawned?.Invoke();
            ResendMovement();
        }

        /// <summary>
        /// The setters send fire and boost releases only if those were on. Point movement is
        /// dropped, while heading movement is kept for ResendMovement after respawn.
        /// </summary>
        private void DropIntentsOnDeath()
        {
            SetFiring(false);
            SetFiring2(false);
            SetBoost(false);
            TargetId = 0;
            targetSendPending = false;
            pendingCollect = 0;
            Predictor.ClearMovement();
            if (moveMode == MoveMode.Point) moveMode = MoveMode.None;
        }

        /// <summary>
        /// First sends any throttled target change that is due. Then it drops a target that has
        /// left Frame or shows hull 0 or less and stops firing.
        /// </summary>
        private void TickTarget()
        {
            if (targetSendPending && Time.unscaledTime - lastTargetSentAt >= TargetSendInterval)
                SendTargetNow();

            if (TargetId == 0 || !HasSelf) return;
            if (!TryGetEntity(TargetId, out var e) || e.Hull <= 0)
            {
                TargetId = 0;
                targetSendPending = false;
                SetFiring(false);
                SetFiring2(false);
            }
        }

        private void TickCollect()
        {
            // Ends the collect quietly once the entity is no longer in Frame.
            if (pendingCollect == 0) return;
            if (!TryGetEntity(pendingCollect, out _))
            {
                pendingCollect = 0;
                return;
            }
            if (Time.unscaledTime - lastCollectAttempt < CollectSendInterval) return;

            lastCollectAttempt = Time.unscaledTime;
            Send(new ClientMessage { CollectIntent = new CollectIntent { EntityId = pendingCollect } });
        }

        /// <summary>
        /// A linear scan over Frame; it returns default when the id is absent.
        /// </summary>
        public bool TryGetEntity(ulong id, out EntityState entity)
        {
            foreach (var candidate in Frame)
            {
                if (candidate.Id == id) { entity = candidate; return true; }
            }

            entity = default;
            return false;
        }

        /// <summary>
        /// Routes each server message to its handler. Every message, including those handled here,
        /// is then passed to MessageReceived.
        /// </summary>
        private void Handle(ServerMessage msg)
        {
            switch (msg.PayloadCase)
            {
                case ServerMessage.PayloadOneofCase.Welcome:
                    // PvP state comes from Welcome and is updated by SectorRules.
                    PvpEnabled = msg.Welcome.PvpEnabled;
                    OnWelcome(msg.Welcome);
                    break;
                case ServerMessage.PayloadOneofCase.SectorRules:
                    PvpEnabled = msg.SectorRules.PvpEnabled;
                    break;

                case ServerMessage.PayloadOneofCase.Delta:
                    OnDelta(msg.Delta);
                    break;

                case ServerMessage.PayloadOneofCase.Catalogue:
                    // The catalogue is cached before it is applied, so the next connection can
                    // offer its version.
                    CatalogueCache.Write(msg.Catalogue);
                    ApplyCatalogue(msg.Catalogue);
                    break;

                case ServerMessage.PayloadOneofCase.CatalogueUnchanged:
                    OnCatalogueUnchanged(msg.CatalogueUnchanged.Version);
                    break;

                case ServerMessage.PayloadOneofCase.PlayerState:
                    OnPlayerState(msg.PlayerState);
                    break;

                case ServerMessage.PayloadOneofCase.Identities:
                    foreach (var identity in msg.Identities.Identities)
                        Identities[identity.EntityId] = identity;
                    break;

                case ServerMessage.PayloadOneofCase.Pong:
                    OnPong(msg.Pong);
                    break;

                case ServerMessage.PayloadOneofCase.Log:
                    foreach (var entry in msg.Log.Entries)
                    {
                        // Eine abgelehnte oder vom Server abgebrochene Abmeldung beendet den Ausstiegswunsch.
                        if (entry.Code == "logout_rejected"
                            || entry.Code == "logout_cancelled" && entry.ItemId != "client")
                            leaving = LeaveGoal.None;
                        LogReceived?.Invoke(entry);
                    }
                    break;

                case ServerMessage.PayloadOneofCase.CollectResult:
                    OnCollectResult(msg.CollectResult);
                    break;

                case ServerMessage.PayloadOneofCase.ShopResult:
                    ShopResultReceived?.Invoke(msg.ShopResult);
                    break;

                case ServerMessage.PayloadOneofCase.EnterPortalResult:
                    OnEnterPortalResult(msg.EnterPortalResult);
                    break;

                case ServerMessage.PayloadOneofCase.KillAnnouncement:
                    // The victim is matched by display name; a match keeps the killer name for the
                    // Died event.
                    if (Account != null && msg.KillAnnouncement.VictimName == Account.display_name)
                        pendingKiller = msg.KillAnnouncement.KillerName;
                    Notice?.Invoke(I18n.T("combat.killAnnouncement", ("killer", msg.KillAnnouncement.KillerName), ("victim", msg.KillAnnouncement.VictimName)), false);
                    break;

                case ServerMessage.PayloadOneofCase.BossAnnouncement:
                {
                    var boss = msg.BossAnnouncement;
                    var bossName = I18n.Def("npcs", boss.NameKey);
                    if (boss.Kind == BossAnnouncementKind.Defeated)
                        Notice?.Invoke(I18n.T("combat.bossDefeated", ("killer", boss.KillerName), ("name", bossName)), false);
                    else if (boss.Kind == BossAnnouncementKind.Spawned)
                        Notice?.Invoke(I18n.T("combat.bossSpawned", ("name", bossName)), false);
                    break;
                }
                case ServerMessage.PayloadOneofCase.EliteAnnouncement:
                {
                    var elite = msg.EliteAnnouncement;
                    var eliteName = I18n.Def("npcs", elite.NameKey);
                    if (elite.Kind == EliteAnnouncementKind.Defeated)
                        Notice?.Invoke(I18n.T("combat.eliteDefeated", ("killer", elite.KillerName), ("name", eliteName)), false);
                    else if (elite.Kind == EliteAnnouncementKind.Spawned)
                        Notice?.Invoke(I18n.T("combat.eliteSpawned", ("name", eliteName)), false);
                    break;
                }
                case ServerMessage.PayloadOneofCase.ChatMessage:
                    AddChat(msg.ChatMessage);
                    ChatReceived?.Invoke(msg.ChatMessage);
                    break;

                case ServerMessage.PayloadOneofCase.ChatHistory:
                    // History replaces the channel's lines. Duplicate ids in it are skipped by
                    // AddChat, and listeners get one null notification.
                    Chat.RemoveAll(l => l.Channel == msg.ChatHistory.Channel);
                    foreach (var chatMessage in msg.ChatHistory.Messages) AddChat(chatMessage, false);
                    ChatLineAdded?.Invoke(null);
                    break;

                case ServerMessage.PayloadOneofCase.GroupState:
                    Group = msg.GroupState;
                    SocialChanged?.Invoke();
                    break;
                case ServerMessage.PayloadOneofCase.ClanState:
                    Clan = msg.ClanState;
                    SocialChanged?.Invoke();
                    break;
                case ServerMessage.PayloadOneofCase.FriendState:
                    Friends = msg.FriendState;
                    SocialChanged?.Invoke();
                    break;

                case ServerMessage.PayloadOneofCase.SendChatMessageResult:
                    OnChatResult(msg.SendChatMessageResult);
                    break;

                case ServerMessage.PayloadOneofCase.AcceptQuestResult:
                    ReportReason("questResult", msg.AcceptQuestResult.Reason);
                    break;
                case ServerMessage.PayloadOneofCase.AbandonQuestResult:
                    ReportReason("questResult", msg.AbandonQuestResult.Reason);
                    break;
                case ServerMessage.PayloadOneofCase.TrackQuestResult:
                    ReportReason("questResult", msg.TrackQuestResult.Reason);
                    break;
                case ServerMessage.PayloadOneofCase.AbilityActivationResult:
                    // Energy refusals for abilities are not shown while Energy.Live is true.
                    if (!Energy.Live || msg.AbilityActivationResult.Reason != "ability_insufficient_energy")
                        ReportReason("abilityResult", msg.AbilityActivationResult.Reason);
                    break;
                case ServerMessage.PayloadOneofCase.EnergyNotice:
                    // The server reports too little energy for the boost, so it is ended here and
                    // the release is sent.
                    if (msg.EnergyNotice.Reason == "boost_insufficient_energy") EndBoost();
                    break;
                case ServerMessage.PayloadOneofCase.DailyStatus:
                    OnDailyStatus(msg.DailyStatus);
                    break;
                case ServerMessage.PayloadOneofCase.StationMarketState:
                    // Accepted before any Welcome, without a sector id, or for the current sector;
                    // reports for other sectors are ignored.
                    if (Welcome == null || string.IsNullOrEmpty(msg.StationMarketState.SectorId)
                        || msg.StationMarketState.SectorId == Welcome.SectorId)
                    { Market = msg.StationMarketState; PlayerStateChanged?.Invoke(); }
                    break;
                case ServerMessage.PayloadOneofCase.WorldEventState:
                    OnWorldEvent(msg.WorldEventState);
                    break;
                case ServerMessage.PayloadOneofCase.LandmarkActivity:
                    // Updates every landmark with that id in place.
                    foreach (var landmark in Landmarks)
                    {
                        if (landmark.Id != msg.LandmarkActivity.LandmarkId) continue;
                        landmark.WindowActive = msg.LandmarkActivity.Active;
                        landmark.WindowClosesAtUnixMs = msg.LandmarkActivity.UntilUnixMs;
                        landmark.WindowAvailable = msg.LandmarkActivity.WindowAvailable;
                    }
                    break;
                case ServerMessage.PayloadOneofCase.SystemMessage:
                    OnSystemMessage(msg.SystemMessage);
                    break;

                // Folgende werden über MessageReceived von ihren Abonnenten behandelt.
                case ServerMessage.PayloadOneofCase.AdminCommandResult:
                    break;
                case ServerMessage.PayloadOneofCase.AccountDeletionState:
                    break;
                case ServerMessage.PayloadOneofCase.InactivityStatus:
                    break;
                case ServerMessage.PayloadOneofCase.ClanActionResult:
                    break;
                case ServerMessage.PayloadOneofCase.LeaderboardResult:
                    break;
                case ServerMessage.PayloadOneofCase.GroupActionResult:
                    break;
                case ServerMessage.PayloadOneofCase.SetActiveTitleResult:
                    break;
                case ServerMessage.PayloadOneofCase.FactionSectorStandings:
                    break;
                case ServerMessage.PayloadOneofCase.FactionWeeklyCloseResult:
                    break;
                case ServerMessage.PayloadOneofCase.TradeActionResult:
                    break;
                case ServerMessage.PayloadOneofCase.TradeState:
                    break;
                case ServerMessage.PayloadOneofCase.TradeEnded:
                    break;
                case ServerMessage.PayloadOneofCase.MapMarkerActionResult:
                    break;
                case ServerMessage.PayloadOneofCase.MapMarkersUpdate:
                    break;
                case ServerMessage.PayloadOneofCase.SharedMapMarker:
                    break;
                case ServerMessage.PayloadOneofCase.SeasonStatus:
                    break;
                case ServerMessage.PayloadOneofCase.FriendActionResult:
                    break;
                case ServerMessage.PayloadOneofCase.StructureLabels:
                    break;
                case ServerMessage.PayloadOneofCase.StructureMarkers:
                    break;
                case ServerMessage.PayloadOneofCase.RemoveStructureResult:
                    break;
                case ServerMessage.PayloadOneofCase.TerritoryControlState:
                    break;
                case ServerMessage.PayloadOneofCase.DroneCommandResult:
                    break;
            }

            // Raised after the specific handling, so subscribers see the state already updated.
            MessageReceived?.Invoke(msg);
        }

        /// <summary>Abonnenten: alle Nachrichten, die kein dediziertes Ereignis haben.</summary>
        public event Action<ServerMessage> MessageReceived;

        private void AddChat(ChatMessage message, bool notify = true)
        {
            // Messages with a non-zero id are deduplicated per channel. Id 0 is never treated as a
            // duplicate.
            if (message.MessageId != 0 && Chat.Exists(l =>
                    l.MessageId == message.MessageId && l.Channel == message.Channel))
                return;
            var line = new ChatLine
            {
                Channel = message.Channel,
                MessageId = message.MessageId,
                Sender = message.Sender != null ? message.Sender.Name : "",
                SenderFaction = message.Sender != null ? message.Sender.FactionId : "",
                SenderLevel = message.Sender != null ? message.Sender.Level : 0,
                SenderStaff = message.Sender != null ? message.Sender.StaffBadge : "",
                Body = message.Body,
                Own = message.Sender != null && Account != null && message.Sender.Name == Account.display_name,
            };
            Chat.Add(line);
            // Trims in one step: 1501 lines become 1201.
            if (Chat.Count > 1500) Chat.RemoveRange(0, 300);
            if (notify)
                ChatLineAdded?.Invoke(line);
        }

        /// <summary>
        /// Local lines get channel Unspecified and no id. They are neither deduplicated nor trimmed
        /// here; trimming happens on the next AddChat.
        /// </summary>
        public void AddSystemLine(string text)
        {
            var line = new ChatLine { Channel = ChatChannel.Unspecified, Body = text };
            Chat.Add(line);
            ChatLineAdded?.Invoke(line);
        }

        public void ReportChat(long messageId)
        {
            // All three reports use the same ReportChatMessage payload and differ only in which
            // field is set.
            Send(new ClientMessage { ReportChatMessage = new ReportChatMessage { MessageId = messageId } });
        }
        public void ReportMail(long mailId)
        {
            Send(new ClientMessage { ReportChatMessage = new ReportChatMessage { MailId = mailId } });
        }
        public void ReportPlayer(string name) { Send(new ClientMessage { ReportChatMessage = new ReportChatMessage { PlayerName = name ?? "" } }); }

        public bool HasBlocked(string name)
        {
            // Names are compared ignoring case; a null or empty name counts as not blocked.
            if (Friends == null || string.IsNullOrEmpty(name)) return false;
            foreach (var e in Friends.Blocked)
                if (string.Equals(e.DisplayName, name, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Eine Serverantwort mit Grundursache meldet der Client als Hinweis.</summary>
        private void ReportReason(string ns, string reason)
        {
            // Empty and "ok" reasons are successes and show nothing.
            if (string.IsNullOrEmpty(reason) || reason == "ok") return;
            Notice?.Invoke(ReasonText(ns, reason), true);
        }

        /// <summary>Übersetzt eine Grundursache; unbekannt heißt unbekannter Fehler, nicht
        /// der rohe Code.</summary>
        public static string ReasonText(string ns, string reason)
        {
            // Builds a key such as questResult.some_reason; codes without a translation show the
            // generic unknown-error text.
            var key = ns + "." + reason;
            return I18n.Has(key) ? I18n.T(key) : I18n.T("apiError.UNKNOWN_ERROR");
        }

        private void OnChatResult(SendChatMessageResult result)
        {
            if (string.IsNullOrEmpty(result.Reason) || result.Reason == "ok") return;
            // A mute with an expiry shows the end as local time in the short "g" pattern, in de-DE
            // or en-US by locale, with "–" when no reason is given.
            if (result.Reason == "chat_muted" && result.MuteExpiresUnixMs > 0)
            {
                var until = System.DateTimeOffset.FromUnixTimeMilliseconds(result.MuteExpiresUnixMs).ToLocalTime()
                    .ToString("g", System.Globalization.CultureInfo.GetCultureInfo(I18n.Locale == "de" ? "de-DE" : "en-US"));
                Notice?.Invoke(I18n.T("chat.mutedUntil",
                    ("time", until), ("reason", string.IsNullOrEmpty(result.MuteReason) ? "–" : result.MuteReason)), true);
                return;
            }
            Notice?.Invoke(ReasonText("chatResult", result.Reason), true);
        }

        private void OnWelcome(Welcome welcome)
        {
            // resumed means same sector and same entity as before; stationRefresh means same
            // sector only. With fresh, these give four cases: fresh and resumed keeps target and
            // fire; fresh alone drops them; resumed on the same socket keeps stream and
            // identities; neither resets stream and identities.
            bool resumed = Welcome != null && Welcome.SectorId == welcome.SectorId && SelfId == welcome.EntityId;
            bool stationRefresh = Welcome != null && Welcome.SectorId == welcome.SectorId;
            bool fresh = freshConnection;
            freshConnection = false;
            Welcome = welcome;
            // The demo end is recomputed from each Welcome.
            demoEndsAt = Time.realtimeSinceStartup + welcome.DemoSecondsLeft;
            SelfId = welcome.EntityId;
            Landmarks.Clear();
            Landmarks.AddRange(welcome.Landmarks);
            // A fresh connection already reset its stream in Connect, so only a sector change on
            // the same socket resets it here.
            if (!fresh && !resumed) ResetStream();
            if (fresh || !resumed)
            {
                Identities.Clear();
                pendingCollect = 0;
            }
            // Interpolation, predictor physics and bounds are configured from the Welcome values
            // before the predictor restarts.
            Buffer.Configure(welcome.TickRateHz, welcome.SnapshotRateHz, welcome.RenderDelayIntervals);
            Predictor.Configure(welcome.Acceleration, welcome.TurnRate, welcome.ArrivalRadius);
            Predictor.ConfigureBounds(welcome.SectorWidth, welcome.SectorHeight);
            Predictor.Reset();
            UpdateMaxSpeed();
            WorldEvent = null;
            announcedEvents.Clear();
            endedEvents.Clear();
            // The market is kept only when the Welcome is for the same sector.
            if (!stationRefresh) Market = null;
            // Nur ein Wiederverbinden in denselben Raum mit demselben Schiff behält Ziel und Feuer.
            bool keepCombat = fresh && resumed;
            if (!keepCombat)
            {
                TargetId = 0;
                Firing = Firing2 = false;
                targetSendPending = false;
                if (moveMode == MoveMode.Point) moveMode = MoveMode.None;
            }
            // The boost is dropped locally on every Welcome, and the backoff, note and AFK warning
            // are reset.
            DropBoost();
            reconnectDelay = ReconnectDelayStart;
            ReconnectNote = "";
            afkLogoutAt = 0;
            SelfAlive = true;
            welcomed = true;
            // Playing waits for the catalogue if it has not been confirmed yet; ApplyCatalogue
            // then switches the phase.
            if (catalogueConfirmed) SetPhase(SessionPhase.Playing);
            WelcomeReceived?.Invoke();
            // Held heading movement is replayed every time; target and fire only on a resumed
            // reconnect.
            ResendMovement();
            if (keepCombat) ResendCombat();
        }

        private void ApplyCatalogue(Catalogue catalogue)
        {
            // The update notice appears only when a catalogue of another version was already
            // loaded, not on the first load.
            var updated = Catalogue != null && Catalogue.Version != catalogue.Version;
            Catalogue = catalogue;
            catalogueConfirmed = true;
            offeredCatalogue = null;
            UpdateMaxSpeed();
            CatalogueChanged?.Invoke();
            if (updated) Notice?.Invoke(I18n.T("definitionsUpdated"), false);
            if (welcomed) SetPhase(SessionPhase.Playing);
        }

        /// <summary>
        /// Der Server bestätigt eine Katalogversion. Passt sie zu keinem bekannten Katalog,
        /// wird der Cache verworfen und einmal ohne Angebot neu verbunden.
        /// </summary>
        private void OnCatalogueUnchanged(string version)
        {
            // First the catalogue offered in the URL, then the one already in memory, may match
            // the confirmed version.
            if (offeredCatalogue != null && offeredCatalogue.Version == version)
            {
                ApplyCatalogue(offeredCatalogue);
                return;
            }
            if (Catalogue != null && Catalogue.Version == version)
            {
                ApplyCatalogue(Catalogue);
                return;
            }

            CatalogueCache.Clear();
            offeredCatalogue = null;
            // The connection is cleared before closing, so Update stops draining it and does not
            // run HandleClosed for it.
            var doomed = connection;
            connection = null;
            doomed?.Close();
            if (catalogueRetryUsed)
                Terminate(I18n.T("closeReason.errorTitle"), I18n.T("ui.net.definitionsUnavailable"));
            else
            {
                catalogueRetryUsed = true;
                skipCatalogueOffer = true;
                SetPhase(SessionPhase.Connecting);
                Connect();
            }
        }

        private void OnDelta(DeltaSnapshot delta)
        {
            // A delta that Delta cannot apply is dropped without an ack. A full snapshot empties
            // the interpolation buffer first.
            if (!Delta.Apply(delta, out var fullSnapshot)) return;
            if (fullSnapshot) Buffer.Reset();
            Buffer.Push(Delta.SnapshotInto(Buffer.Rent()), delta.Tick);
            snapshotTimes.Add(Time.unscaledTime);

            foreach (var identity in delta.Identities) Identities[identity.EntityId] = identity;
            foreach (var left in delta.Left) Identities.Remove(left);

            // Each applied tick is acked straight on the connection, bypassing Send, so the AFK
            // warning stays.
            connection?.Send(new ClientMessage { AckSnapshot = new AckSnapshot { Tick = delta.Tick } });

            foreach (var combat in delta.Events)
            {
                // In a Destroyed event whose source is the own ship, the killer is chosen in
                // order: danger zone gives no name, a cause id gives an NPC name, otherwise a name
                // already known or the identity of the event's target.
                if (combat.Kind == CombatEventKind.Destroyed && combat.SourceEntityId == SelfId)
                {
                    LastDeathCause = combat.CauseId == "danger_zone" ? "danger_zone" : "";
                    if (combat.CauseId == "danger_zone") pendingKiller = "";
                    else if (!string.IsNullOrEmpty(combat.CauseId)) pendingKiller = I18n.Def("npcs", combat.CauseId);
                    else if (pendingKiller.Length == 0 && Identities.TryGetValue(combat.TargetEntityId, out var killer)) pendingKiller = killer.Name;
                }
            }

            if (Delta.TryGet(SelfId, out var own))
            {
                var alive = own.Hull > 0;
                // On the transition to hull 0 the cargo is recorded and intents dropped; reviving
                // clears the pending death and its cause.
                if (rawAlive && !alive)
                {
                    deathPending = true; deathLossKnown = false; deathReported = false;
                    cargoAtDeath = CargoUnits(Player);
                    deathAt = Time.unscaledTime;
                    DropIntentsOnDeath();
                }
                else if (!rawAlive && alive)
                {
                    deathPending = false; LastDeathCause = "";
                }
                rawAlive = alive;
            }

            if (delta.Events.Count > 0)
                CombatEvents?.Invoke(delta.Events);
        }

        private void OnPlayerState(PlayerState state)
        {
            if (Player != null)
            {
                // AmmoGained turns true when any ammo count rises above the previous state's; only
                // Teardown clears it again.
                foreach (var holding in state.Ammo)
                    if (holding.Count > AmmoCount(holding.ItemId)) AmmoGained = true;
            }
            Player = state;
            logoutRemainingMs = state.LogoutRemainingMs;
            logoutStampedAt = Time.unscaledTime;
            // A running countdown removes any void deadline. When a countdown that was seen ends
            // while a wish is held more than 1 s after asking, the wish is voided 3 s later unless
            // the 4015 close comes first.
            if (logoutRemainingMs > 0) leavingVoidAt = 0;
            else if (logoutSeen && leaving != LeaveGoal.None
                     && Time.unscaledTime - leavingAskedAt > 1f)
                leavingVoidAt = Time.unscaledTime + 3f;
            logoutSeen = logoutRemainingMs > 0;
            playerStateAt = Time.unscaledTime;
            if (deathPending && !deathLossKnown)
            {
                // Loss is cargo at death minus cargo now, floored at 0: 40 units at death and 25
                // now gives 15.
                deathLoss = System.Math.Max(0, cargoAtDeath - CargoUnits(state));
                deathLossKnown = true;
            }
            UpdateMaxSpeed();
            OnBoostState(state);
            PlayerStateChanged?.Invoke();
        }

        /// <summary>
        /// Hält den Tod zurück, bis der nachträgliche PlayerState den Frachtverlust kennt.
        /// </summary>
        private void LateUpdate()
        {
            // Waits until the interpolated own ship shows hull 0 during Playing, so the report
            // matches what is on screen.
            if (!deathPending || deathReported) return;
            if (Phase != SessionPhase.Playing) return;
            if (!HasSelf || Self.Hull > 0) return;
            if (!deathLossKnown)
            {
                // Ohne PlayerState wird der Tod spätestens nach einer Sekunde ohne Verlust gemeldet.
                if (Time.unscaledTime - deathAt < 1f) return;

                deathReported = true;
                deathPending = false;
                Died?.Invoke(0, pendingKiller);
                pendingKiller = "";
                return;
            }
            // Reported with the computed loss once the PlayerState after the death has arrived.
            deathReported = true;
            deathPending = false;
            Died?.Invoke(deathLoss, pendingKiller);
            pendingKiller = "";
        }

        private void UpdateMaxSpeed()
        {
            // Returns early without touching the predictor if the catalogue, player or ship speed
            // is unknown. The last catalogue ship with the active id gives the base speed.
            speedBoostEndsAt = 0;
            if (Catalogue == null || Player == null) return;
            double maxSpeed = 0;
            foreach (var type in Catalogue.Ships)
                if (type.Id == Player.ActiveShipId) maxSpeed = type.MaxSpeed;
            if (maxSpeed <= 0) return;
            double multiplier = 1d;
            // Engine bonuses of fitted modules add up: base 200, two engines with bonus 0.1 give a
            // multiplier of 1.2 and 240. An active speed-boost ability multiplies that further and
            // sets speedBoostEndsAt.
            foreach (var fitted in Player.FittedModules)
            {
                if (fitted.ShipTypeId != Player.ActiveShipId) continue;
                foreach (var module in Catalogue.Modules)
                    if (module.Id == fitted.ModuleId && module.Kind == ModuleKind.Engine && EnergyRules.ActsOnOwnStat(module))
                        multiplier += module.Bonus * fitted.Count;
            }
            maxSpeed *= multiplier;
            if (Player.AbilityEffectRemaining > 0 && playerStateAt >= 0f)
            {
                float remaining = (float)Player.AbilityEffectRemaining - (Time.unscaledTime - playerStateAt);
                if (remaining > 0f)
                {
                    foreach (var ability in Catalogue.Abilities)
                    {
                        if (ability.Held || ability.Id != Player.EquippedAbilityId || ability.Kind != "speed_boost" || ability.Magnitude <= 0) continue;
                        maxSpeed *= ability.Magnitude;
                        speedBoostEndsAt = Time.unscaledTime + remaining;
                    }
                }
            }
            Predictor.SetMaxSpeed(maxSpeed);
        }

        /// <summary>Erlösschätzung aus dem vom Server gerechneten Wert. Der Client verifiziert nichts.</summary>
        public long SellEstimate() => Player == null ? 0 : Player.SellEstimate;
        /// <summary>Reparaturkosten für Hülle, Schild oder Energie.</summary>
        public long RepairPrice(ShopActionKind kind)
        {
            // Prices use the interpolated own ship and catalogue prices per point: max hull 500,
            // hull 420 and 3 per point cost 240. Missing energy is rounded up, and energy repair
            // is 0 when free.
            if (Player == null || Catalogue == null || !HasSelf) return 0;
            switch (kind)
            {
                case ShopActionKind.RepairHull: return System.Math.Max(0, Self.MaxHull - Self.Hull) * Catalogue.RepairHullPricePerPoint;
                case ShopActionKind.RepairShield: return System.Math.Max(0, Self.MaxShield - Self.Shield) * Catalogue.RepairShieldPricePerPoint;
                case ShopActionKind.RepairEnergy: return EnergyRules.EnergyRepairFree(Catalogue) ? 0 : (long)System.Math.Ceiling(System.Math.Max(0d, Player.MaxEnergy - Player.Energy)) * Catalogue.RepairEnergyPricePerPoint;
                default: return 0;
            }
        }
        /// <summary>Komplettreparatur inklusive Drohnenersatz.</summary>
        public long OverhaulPrice()
        {
            // The hull, shield and energy costs are multiplied by the discount fraction, or 1 when
            // it is not positive, and floored with a tiny epsilon so 899.9999… counts as 900. The
            // drone rebuild cost is added on top.
            if (Catalogue == null) return 0;
            long basket = RepairPrice(ShopActionKind.RepairHull) + RepairPrice(ShopActionKind.RepairShield) + RepairPrice(ShopActionKind.RepairEnergy);
            double factor = Catalogue.OverhaulDiscountFraction > 0 ? Catalogue.OverhaulDiscountFraction : 1d;
            return (long)System.Math.Floor(basket * factor + 1e-9) + DroneRebuildPrice(out _);
        }

        /// <summary>Geldkosten des Drohnenersatzes laut Serverangebot; 0 ohne verfügbares Angebot.</summary>
        public long DroneRebuildPrice(out int drones)
        {
            // Uses the first available drone_rebuild quote and adds only its Money prices; other
            // currencies are left out.
            drones = 0;
            if (Player == null) return 0;
            foreach (var quote in Player.ServiceQuotes)
            {
                if (quote.Service != "drone_rebuild" || quote.Unavailable) continue;
                drones = quote.Grants;
                long money = 0;
                foreach (var price in quote.Prices)
                    if (price.Currency == Currency.Money) money += price.Amount;
                return money;
            }
            return 0;
        }

        public static long CargoUnits(PlayerState state)
        {
            long holding = 0;
            // Counts units, not stacks; a null state gives 0.
            if (state != null) foreach (var item in state.Cargo) holding += item.Count;
            return holding;
        }

        private void OnCollectResult(CollectResult result)
        {
            LastCollectReason = result.Reason;

            // out_of_range and rate_limited keep the pending collect so TickCollect retries it.
            // Any other result for the pending id ends it, and results for other ids leave it
            // alone.
            var retry = result.Reason == "out_of_range" || result.Reason == "rate_limited";
            if (result.EntityId == pendingCollect && !retry) pendingCollect = 0;
            switch (result.Reason)
            {
                case "":
                case "ok":
                    Collected?.Invoke(result.EntityId);
                    break;
                case "cargo_full":
                    Notice?.Invoke(I18n.T("collect.cargoFull"), true);
                    break;
                case "not_found":
                    Notice?.Invoke(I18n.T("collect.gone"), false);
                    break;
                case "out_of_range":
                case "rate_limited":
                    break;
                default:
                    Notice?.Invoke(I18n.T("collect.failed"), true);
                    break;
            }
        }

        private void OnEnterPortalResult(EnterPortalResult result)
        {
            // Any reason other than sector_starting stops the retry loop.
            if (result.Reason != "sector_starting") portalRetryUntil = -1;
            switch (result.Reason)
            {
                case "ok": case "":
                    return;
                case "not_found": case "too_far":
                    return;
                case "min_level":
                    Notice?.Invoke(I18n.T("portal.minLevel", ("level", result.RequiredLevel)), true);
                    return;
                case "anomaly_group_too_small":
                    Notice?.Invoke(I18n.T("portal.anomalyGroupTooSmall", ("size", result.RequiredLevel)), true);
                    return;
                case "sector_starting":
                    // Anomaly portals only get a notice and are not retried.
                    if (IsAnomalyPortal(lastPortalId))
                    {
                        Notice?.Invoke(I18n.T("portal.anomalyOpening"), false);
                        return;
                    }
                    // The 45-second window starts with the first starting reply and is not
                    // extended. Each further starting reply just schedules the next attempt 2 s
                    // later.
                    if (portalRetryUntil < 0)
                    {
                        // Der Zielraum startet noch: die Anfrage wird begrenzt wiederholt.
                        Notice?.Invoke(I18n.T("closeReason.sector_starting"), false);
                        portalRetryUntil = Time.unscaledTime + PortalRetryLimitSeconds;
                        portalRetrySector = Welcome != null ? Welcome.SectorId : "";
                    }
                    portalRetryNext = Time.unscaledTime + PortalRetrySeconds;
                    return;
                default:
                    Notice?.Invoke(ReasonText("closeReason", result.Reason), true);
                    return;
            }
        }

        private bool IsAnomalyPortal(string portalId)
        {
            foreach (var landmark in Landmarks)
            {
                if (landmark.Id == portalId)
                    return landmark.DestinationSectorId != null && landmark.DestinationSectorId.StartsWith("@anomaly:");
            }
            return false;
        }

        private void OnWorldEvent(WorldEventState state)
        {
            // A state without a sector id, or one before any Welcome, is accepted.
            var foreignSector = Welcome != null && !string.IsNullOrEmpty(state.SectorId) && state.SectorId != Welcome.SectorId;
            // Ereignisse fremder Sektoren werden ignoriert.
            if (foreignSector) return;

            var eventName = I18n.Def("events", state.NameKey);
            if (state.Active)
            {
                // Once an instance has ended, later active states for it are ignored. The start
                // notice appears once per instance.
                if (endedEvents.Contains(state.InstanceKey)) return;
                WorldEvent = state;
                if (announcedEvents.Add(state.InstanceKey))
                    Notice?.Invoke(I18n.T("worldEvent.started", ("name", eventName)), false);
            }
            else
            {
                endedEvents.Add(state.InstanceKey);
                var ended = announcedEvents.Remove(state.InstanceKey);
                // An ending state replaces the shown event only if it is the same instance; the
                // end notice appears only if the start was announced.
                if (WorldEvent != null && WorldEvent.InstanceKey == state.InstanceKey) WorldEvent = state;
                if (ended) Notice?.Invoke(I18n.T("worldEvent.ended", ("name", eventName)), false);
            }
            PlayerStateChanged?.Invoke();
        }

        private void OnDailyStatus(DailyStatus status)
        {
            Daily = status;
            PlayerStateChanged?.Invoke();

            // A reward notice, also written to chat, appears only for messages where the streak
            // applies and today was rewarded; a status alone updates silently.
            if (!status.StreakApplicable || !status.RewardedToday) return;
            var parts = new List<string>();
            if (status.RewardMoney > 0) parts.Add(I18n.T("daily.rewardMoney", ("amount", I18n.Number(status.RewardMoney))));
            if (status.RewardXp > 0) parts.Add(I18n.T("daily.rewardXp", ("amount", I18n.Number(status.RewardXp))));
            if (status.RewardPremium > 0) parts.Add(I18n.T("daily.rewardPremium", ("amount", I18n.Number(status.RewardPremium))));
            var line = I18n.T("daily.streakTitle", ("streak", status.Streak));
            // Joined with separators, for example streak title · money · XP; reward parts of 0 are
            // left out.
            if (parts.Count > 0) line += "  ·  " + string.Join("  ·  ", parts);
            Notice?.Invoke(line, false);
            AddSystemLine(line);
        }

        private void OnSystemMessage(SystemMessage msg)
        {
            switch (msg.Code)
            {
                case SystemMessageCode.Operator:
                    if (!string.IsNullOrEmpty(msg.FreeText)) { Notice?.Invoke(msg.FreeText, false); AddSystemLine(msg.FreeText); }
                    break;
                case SystemMessageCode.StaffWarning:
                    if (!string.IsNullOrEmpty(msg.FreeText))
                    {
                        Notice?.Invoke(I18n.T("staffWarning.title") + ": " + msg.FreeText, true);
                        AddSystemLine(I18n.T("staffWarning.title") + " — " + msg.FreeText);
                    }
                    break;
                case SystemMessageCode.AfkWarning:
                    // The warning is stored as a deadline at least 1 s away, for
                    // AfkSecondsRemaining.
                    afkLogoutAt = Time.unscaledTime + Mathf.Max(1f, msg.SecondsRemaining);
                    AddSystemLine(I18n.T("afkWarning.note", ("seconds", msg.SecondsRemaining)));
                    break;
                case SystemMessageCode.BossSpawned:
                    AddSystemLine(I18n.T("combat.bossSpawned", ("name", I18n.Def("npcs", msg.NameKey))));
                    break;
                case SystemMessageCode.BossDefeated:
                    AddSystemLine(I18n.T("combat.bossDefeated", ("killer", msg.KillerName), ("name", I18n.Def("npcs", msg.NameKey))));
                    break;
                case SystemMessageCode.EliteSpawned:
                    AddSystemLine(I18n.T("combat.eliteSpawned", ("name", I18n.Def("npcs", msg.NameKey))));
                    break;
                case SystemMessageCode.EliteDefeated:
                    AddSystemLine(I18n.T("combat.eliteDefeated", ("killer", msg.KillerName), ("name", I18n.Def("npcs", msg.NameKey))));
                    break;
                case SystemMessageCode.SeasonEndingSoon:
                    AddSystemLine(I18n.T("season.systemEndingSoon", ("name", I18n.Def("seasons", msg.NameKey)), ("time", I18n.Duration(msg.SecondsRemaining))));
                    break;
                case SystemMessageCode.BossPhase:
                    AddSystemLine(I18n.T("combat.bossPhase", ("name", I18n.Def("npcs", msg.NameKey)), ("number", msg.Phase), ("phase", I18n.Def("bosses", msg.DetailKey))));
                    break;
                case SystemMessageCode.BossEnraged:
                    AddSystemLine(I18n.T("combat.bossEnraged", ("name", I18n.Def("npcs", msg.NameKey))));
                    break;
                case SystemMessageCode.BossRespawnSoon:
                    // Minutes are rounded up with a floor of 1: 61 s shows 2, and 0 s shows 1.
                    AddSystemLine(I18n.T("combat.bossRespawnSoon", ("name", I18n.Def("npcs", msg.NameKey)), ("minutes", Mathf.Max(1, Mathf.CeilToInt(msg.SecondsRemaining / 60f)))));
                    break;
                case SystemMessageCode.BossReset:
                    AddSystemLine(I18n.T("combat.bossReset", ("name", I18n.Def("npcs", msg.NameKey))));
                    break;

                case SystemMessageCode.FactionControlChanged:
                case SystemMessageCode.FactionControlDefended:
                case SystemMessageCode.FactionControlNone:
                case SystemMessageCode.SeasonEnded:
                case SystemMessageCode.WorldEventStarted:
                case SystemMessageCode.WorldEventEnded:
                case SystemMessageCode.TerritoryControlChanged:
                    break;
            }
        }

        /// <summary>
        /// Round trip is now minus the echoed client time, floored at 0. The server offset assumes
        /// a symmetric path: sent at 1000, back at 1080, server at 5040 gives 5040 + 40 − 1080 =
        /// 4000.
        /// </summary>
        private void OnPong(Pong pong)
        {
            var now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var rtt = Math.Max(0L, now - pong.ClientTimeUnixMs);
            PingMs = (int)Math.Min(int.MaxValue, rtt);

            if (pong.ServerTimeUnixMs <= 0) return;

            // Die Uhrabweichung übernimmt nur Messungen mit der bisher kürzesten Laufzeit;
            // diese Bestmarke altert je Pong um 5 Prozent (mindestens 1 ms).
            if (bestRttMs != long.MaxValue) bestRttMs += Math.Max(1, bestRttMs / 20);
            if (rtt > bestRttMs) return;
            bestRttMs = rtt;
            ServerClockOffsetMs = pong.ServerTimeUnixMs + rtt / 2 - now;
        }

        /// <summary>Textfassung eines Verlaufseintrags in der aktuellen Sprache.</summary>
        public string LogText(LogEntry e)
        {
            // Amount, ItemId, Secondary, Level, OtherId and PlayerName are read differently per
            // code; unknown codes return the raw code.
            long count = e.Amount;
            var item = NameOf(e.ItemId);
            switch (e.Code)
            {
                case "auction_sold": return I18n.T("log.auctionSold", ("item", item), ("count", count), ("lot", e.Secondary));
                case "auction_won": return I18n.T("log.auctionWon", ("item", item), ("count", count));
                case "auction_outbid": return I18n.T("log.auctionOutbid", ("item", item), ("count", count));
                case "auction_expired": return I18n.T("log.auctionExpired", ("item", item), ("count", count));
                case "auction_cancelled": return I18n.T("log.auctionCancelled", ("item", item), ("count", count));
                case "auction_refunded": return I18n.T("log.auctionRefunded", ("item", item), ("count", count));
                case "craft_delivered": return I18n.T("log.craftDelivered", ("item", item), ("count", count));
                case "season_pass_reward": return I18n.T("log.seasonPassReward", ("level", e.Level), ("count", count), ("xp", e.Secondary));
                case "logout_restarted":
                    return I18n.T("log.logoutRestarted", ("reason", I18n.T("logoutReason." + e.ItemId)));
                case "logout_cancelled": return I18n.T("log.logoutCancelled", ("reason", I18n.T("logoutReason." + e.ItemId)));
                case "logout_rejected": return I18n.T("log.logoutRejected", ("reason", I18n.T("logoutReason." + e.ItemId)));
                case "resource_collected": return I18n.T("log.resourceCollected", ("count", count), ("name", item));
                case "money_collected": return I18n.T("log.moneyCollected", ("count", count));
                case "ammo_collected": return I18n.T("log.ammoCollected", ("count", count), ("name", item));
                case "ammo_empty": return I18n.T("log.ammoEmpty", ("name", item), ("fallback", NameOf(e.OtherId)));
                case "sold": return I18n.T("log.sold", ("count", count), ("proceeds", e.Secondary));
                case "kill": return I18n.T("log.kill", ("count", count));
                case "level_up": return I18n.T("log.levelUp", ("level", e.Level));
                case "died": return I18n.T("log.died", ("count", count));
                case "cargo_full": return I18n.T("log.cargoFull");
                case "danger_zone_entered": return I18n.T("log.dangerZoneEntered");
                case "prestige_gained": return I18n.T("log.prestigeGained", ("count", count));
                case "prestige_lost": return I18n.T("log.prestigeLost", ("count", count));
                case "experience_from_resources": return I18n.T("log.experienceFromResources", ("count", count));
                case "quest_progress": return I18n.T("log.questProgress", ("count", count), ("name", item));
                case "quest_completed": return I18n.T("log.questCompleted", ("name", item));
                case "experience_from_quest": return I18n.T("log.experienceFromQuest", ("count", count));
                case "achievement_completed": return I18n.T("log.achievementCompleted", ("name", item), ("stage", e.Level));
                case "experience_from_achievement": return I18n.T("log.experienceFromAchievement", ("count", count));
                case "friend_online":
                    return I18n.T("log.friendOnline", ("name", e.PlayerName));
                case "premium_purchase_completed":
                    return I18n.T("log.premiumPurchaseCompleted", ("count", count),
                        ("name", I18n.Def("premiumPackages", e.OtherId)));
                case "premium_refunded":
                    return I18n.T("log.premiumRefunded", ("count", count));
                case "premium_dispute_locked":
                    return I18n.T("log.premiumDisputeLocked");
                case "premium_dispute_released":
                    return I18n.T("log.premiumDisputeReleased", ("count", count));
                case "contract_expired": return I18n.T("log.contractExpired", ("name", item));
                case "premium_debt": return I18n.T("log.premiumDebt", ("count", count));
                case "premium_debt_repaid": return I18n.T("log.premiumDebtRepaid", ("count", count));
                case "premium_refund_reversed":
                    return I18n.T("log.premiumRefundReversed", ("count", count));
                case "refined": return I18n.T("log.refined", ("count", count), ("name", item));
                case "world_event_reward": return I18n.T("log.worldEventReward", ("money", count), ("xp", e.Secondary));
                case "world_event_aborted": return I18n.T("log.worldEventAborted");
                case "anomaly_success": return I18n.T("log.anomalySuccess", ("duration", Ui.Time(count)));
                case "anomaly_timeout": return I18n.T("log.anomalyTimeout", ("duration", Ui.Time(count)));
                case "structure_destroyed":
                    return I18n.T(e.Secondary == 1 ? "log.structureDestroyedDecay" : "log.structureDestroyed", ("name", e.PlayerName));
                case "structure_decaying":
                    return I18n.T("log.structureDecaying", ("name", e.PlayerName), ("count", count), ("hull", e.Secondary));
                case "structure_upkeep_paid":
                    return I18n.T("log.structureUpkeepPaid", ("name", e.PlayerName), ("count", count));
                case "structure_collected":
                    return I18n.T("log.structureCollected", ("count", count), ("item", item), ("name", e.PlayerName), ("left", e.Secondary));
                case "structure_ammo_loaded":
                    return I18n.T("log.structureAmmoLoaded", ("count", count), ("item", item),
                        ("name", e.PlayerName), ("left", e.Secondary));
                default: return e.Code;
            }
        }

        public ShipTypeInfo ShipTypeByIndex(uint index)
        {
            // Indices are 1-based and 0 means none: index 1 returns Ships[0], and out-of-range
            // values return null.
            if (Catalogue == null || index < 1 || index > Catalogue.Ships.Count) return null;
            return Catalogue.Ships[(int)index - 1];
        }

        public NPCInfo NpcTypeByIndex(uint index)
        {
            if (Catalogue == null || index < 1 || index > Catalogue.Npcs.Count) return null;
            return Catalogue.Npcs[(int)index - 1];
        }

        public DesignInfo DesignByIndex(uint index)
        {
            if (Catalogue == null || index < 1 || index > Catalogue.Designs.Count) return null;
            return Catalogue.Designs[(int)index - 1];
        }

        public FactionInfo Faction(string id)
        {
            if (Catalogue == null || string.IsNullOrEmpty(id)) return null;
            foreach (var faction in Catalogue.Factions) if (faction.Id == id) return faction;
            return null;
        }

        public AmmoInfo Ammo(string id)
        {
            if (Catalogue == null || string.IsNullOrEmpty(id)) return null;
            foreach (var ammo in Catalogue.Ammo) if (ammo.Id == id) return ammo;
            return null;
        }

        public ResourceInfo Resource(string id)
        {
            if (Catalogue == null) return null;
            foreach (var resource in Catalogue.Resources) if (resource.Id == id) return resource;
            return null;
        }

        public QuestInfo Quest(string id)
        {
            // Catalogue quests are searched first; contract ids then fall back to ContractStore.
            if (Catalogue == null) return null;
            foreach (var quest in Catalogue.Quests) if (quest.Id == id) return quest;
            return ContractStore.IsContract(id) ? ContractStore.For(this).Quest(id) : null;
        }

        public string QuestName(QuestInfo info)
        {
            if (info == null) return "";
            if (ContractStore.IsContract(info.Id)) return ContractStore.For(this).Name(ContractStore.For(this).Contract(info.Id));
            return I18n.Def("quests", info.NameKey);
        }

        public string QuestDescription(QuestInfo info)
        {
            if (info == null) return "";
            if (ContractStore.IsContract(info.Id)) return I18n.Def("contractKindDescriptions", info.DescriptionKey);
            return I18n.Def("questDescriptions", info.DescriptionKey);
        }

        public bool AmmoGained { get; private set; }

        public long AmmoCount(string id)
        {
            if (Player == null) return 0;
            foreach (var held in Player.Ammo) if (held.ItemId == id) return held.Count;
            return 0;
        }

        /// <summary>Anzeigename zu einer Katalog-ID; unbekannte IDs bleiben, wie sie sind.</summary>
        public string NameOf(string id)
        {
            // Lookups run in a fixed order and the first match wins; unknown ids come back
            // unchanged and null becomes an empty string.
            if (string.IsNullOrEmpty(id) || Catalogue == null) return id ?? "";
            foreach (var resource in Catalogue.Resources) if (resource.Id == id) return I18n.Def("resources", resource.NameKey);
            foreach (var ammunition in Catalogue.Ammo) if (ammunition.Id == id) return I18n.Def("ammo", ammunition.NameKey);
            foreach (var quest in Catalogue.Quests) if (quest.Id == id) return I18n.Def("quests", quest.NameKey);
            if (ContractStore.IsContract(id))
            {
                var contract = Quest(id);
                return contract == null ? I18n.T("ui.contracts.one") : QuestName(contract);
            }
            foreach (var m in Catalogue.Modules)
            {
                if (m.Id != id) continue;
                var name = I18n.Def("modules", m.NameKey);
                return string.IsNullOrEmpty(m.VariantNameKey) ? name : I18n.Def("variants", m.VariantNameKey) + " " + name;
            }
            foreach (var ship in Catalogue.Ships) if (ship.Id == id) return I18n.Def("ships", ship.NameKey);
            foreach (var achievement in Catalogue.Achievements) if (achievement.Id == id) return I18n.Def("achievements", achievement.NameKey);
            foreach (var npc in Catalogue.Npcs) if (npc.Id == id) return I18n.Def("npcs", npc.NameKey);
            foreach (var recipe in Catalogue.Recipes) if (recipe.Id == id) return I18n.Def("recipes", recipe.NameKey);
            foreach (var drone in Catalogue.Drones) if (drone.Id == id) return I18n.Def("drones", drone.NameKey);
            foreach (var ability in Catalogue.Abilities) if (ability.Id == id) return I18n.Def("abilities", ability.NameKey);
            foreach (var design in Catalogue.Designs) if (design.Id == id) return I18n.Def("designs", design.NameKey);
            foreach (var structure in Catalogue.Structures) if (structure.Id == id) return I18n.Def("structures", structure.NameKey);
            return id;
        }

        public string OwnFactionId
        {
            get
            {
                // The faction from the own identity wins over the account's, and an empty identity
                // faction falls back to the account.
                return Identities.TryGetValue(SelfId, out var identity) && !string.IsNullOrEmpty(identity.FactionId)
                    ? identity.FactionId
                    : (Account?.faction_id ?? "");
            }
        }

        public bool IsHostile(in EntityState e)
        {
            // The own ship and wrecks are not hostile, and every NPC is. A ship is friendly only
            // if it shares a non-empty faction. A drone is friendly if it is the player's own or
            // its owner's faction matches.
            if (e.Id == SelfId || e.Hull <= 0) return false;
            switch (e.Kind)
            {
                case EntityKind.Npc: return true;
                case EntityKind.Ship:
                    return Identities.TryGetValue(e.Id, out var identity)
                           && !string.IsNullOrEmpty(identity.FactionId) && identity.FactionId == OwnFactionId ? false : true;
                case EntityKind.Drone:
                    if (e.OwnerEntity == SelfId) return false;
                    if (Identities.TryGetValue(e.OwnerEntity, out var owner) && owner.FactionId == OwnFactionId) return false;
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsCollectable(EntityKind kind)
        {
            switch (kind)
            {
                case EntityKind.Resource:
                case EntityKind.Money:
                case EntityKind.Lootbox: return true;
                default: return false;
            }
        }

        public void Send(ClientMessage message)
        {
            // Without a connection the message is dropped, though the AFK warning is still
            // cleared.
            if (message == null) return;
            // Jede Eingabe außer Ping und Ack hebt die AFK-Warnung auf.
            if (message.PayloadCase != ClientMessage.PayloadOneofCase.Ping
                && message.PayloadCase != ClientMessage.PayloadOneofCase.AckSnapshot) afkLogoutAt = 0;
            connection?.Send(message);
        }

        public void MoveTo(double x, double y)
        {
            // Non-finite coordinates are rejected. The predictor and the server get the same
            // target, and any pending collect ends.
            if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y)) return;
            pendingCollect = 0;
            moveMode = MoveMode.Point;
            heldThrust = 0;
            Predictor.SetTarget(x, y);
            Send(new ClientMessage { MoveIntent = new MoveIntent { TargetX = x, TargetY = y } });
        }

        public void SetHeading(double? heading, double thrust)
        {
            // Thrust is clamped to [0, 1], so 1.7 becomes 1. A null heading keeps the held one but
            // leaves the heading out of the message.
            if (heading.HasValue && (double.IsNaN(heading.Value) || double.IsInfinity(heading.Value))) return;
            if (double.IsNaN(thrust)) return;
            thrust = Math.Max(0, Math.Min(1, thrust));
            pendingCollect = 0;
            moveMode = MoveMode.Heading;
            if (heading.HasValue) heldHeading = heading;
            heldThrust = thrust;
            Predictor.SetHeading(heading, thrust);
            var intent = new HeadingIntent { Thrust = thrust };
            if (heading.HasValue) intent.Heading = heading.Value;
            Send(new ClientMessage { HeadingIntent = intent });
        }

        private void ResendMovement()
        {
            // Only heading mode with positive thrust and a known heading is replayed.
            if (moveMode != MoveMode.Heading || heldThrust <= 0 || !heldHeading.HasValue) return;
            Predictor.SetHeading(heldHeading, heldThrust);
            Send(new ClientMessage { HeadingIntent = new HeadingIntent { Heading = heldHeading.Value, Thrust = heldThrust } });
        }

        private void ResendCombat()
        {
            if (TargetId != 0) SendTargetNow();

            // Without a target the fire flags are cleared locally before the fire intents are
            // resent.
            if (TargetId == 0) Firing = Firing2 = false;
            if (Firing) Send(new ClientMessage { FireIntent = new FireIntent { Firing = true, WeaponGroup2 = false } });
            if (Firing2) Send(new ClientMessage { FireIntent = new FireIntent { Firing = true, WeaponGroup2 = true } });
        }

        public void SetTarget(ulong id)
        {
            pendingCollect = 0;
            TargetId = id;
            if (id == 0) { targetSendPending = false; return; }
            // Sent at once if the interval has passed, otherwise marked for TickTarget: changes at
            // t=0 and t=0.05 send the first at once and the second at t≥0.15.
            if (Time.unscaledTime - lastTargetSentAt >= TargetSendInterval) { SendTargetNow(); return; }
            targetSendPending = true;
        }

        private void SendTargetNow()
        {
            targetSendPending = false;
            if (TargetId == 0) return;
            lastTargetSentAt = Time.unscaledTime;
            Send(new ClientMessage { SetTarget = new SetTarget { TargetEntityId = TargetId } });
        }

        public void Attack(ulong id)
        {
            SetTarget(id);
            SetFiring(true);
        }

        public void ClearTarget()
        {
            SetFiring(false);
            SetFiring2(false);
            SetTarget(0);
        }

        public void SetFiring(bool firing)
        {
            // A message goes out only when the state changes.
            if (Firing == firing) return;
            Firing = firing;
            Send(new ClientMessage { FireIntent = new FireIntent { Firing = firing, WeaponGroup2 = false } });
        }

        public void SetFiring2(bool firing)
        {
            if (Firing2 == firing) return;
            Firing2 = firing;
            Send(new ClientMessage { FireIntent = new FireIntent { Firing = firing, WeaponGroup2 = true } });
        }

        public void ReleaseAllFiring()
        {
            SetFiring(false);
            SetFiring2(false);
        }

        /// <summary>Wählt das nächste feindliche Ziel in Reichweite, nach Entfernung sortiert.</summary>
        public void CycleTarget()
        {
            if (!HasSelf) return;
            var candidates = new List<(double distanceSquared, ulong id)>();
            foreach (var entity in Frame)
            {
                if (!IsHostile(in entity)) continue;
                double dx = entity.X - Self.X;
                double dy = entity.Y - Self.Y;
                if (dx * dx + dy * dy > TargetCycleRange * TargetCycleRange) continue;
                candidates.Add((dx * dx + dy * dy, entity.Id));
            }
            if (candidates.Count == 0) return;
            candidates.Sort((a, b) => a.distanceSquared.CompareTo(b.distanceSquared));
            // With no current target in the list, FindIndex gives -1 and the nearest is chosen.
            // Otherwise the next farther one follows, wrapping: with 3 candidates and index 2,
            // (2+1) % 3 picks the nearest.
            int current = candidates.FindIndex(c => c.id == TargetId);
            SetTarget(candidates[(current + 1) % candidates.Count].id);
        }

        public void Collect(ulong id, double x, double y)
        {
            // Firing is released even when the coordinates are rejected.
            ReleaseAllFiring();
            if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y)) return;
            moveMode = MoveMode.Point;
            heldThrust = 0;
            Predictor.SetTarget(x, y);
            Send(new ClientMessage { MoveIntent = new MoveIntent { TargetX = x, TargetY = y } });
            pendingCollect = id;
            // The move always goes out, but the collect intent is throttled; a throttled one is
            // sent later by TickCollect.
            if (Time.unscaledTime - lastCollectAttempt < CollectSendInterval) return;
            lastCollectAttempt = Time.unscaledTime;
            Send(new ClientMessage { CollectIntent = new CollectIntent { EntityId = id } });
        }

        public void SelectAmmoSlot(int index, bool inventory2)
        {
            Send(new ClientMessage { SelectAmmoSlot = new SelectAmmoSlot { Index = index, Inventory2 = inventory2 } });
        }

        public void EnterPortal(string portalId)
        {
            // A manual request ends any running retry and becomes the request the retry loop
            // resends.
            portalRetryUntil = -1;
            lastPortalId = portalId ?? "";
            Send(new ClientMessage { EnterPortal = new EnterPortal { PortalId = lastPortalId } });
        }

        public void ActivateAbility() { Send(new ClientMessage { ActivateAbilityIntent = new ActivateAbilityIntent() }); }

        public AbilityInfo HoldAbility { get { return EnergyRules.HoldAbility(Catalogue, Player); } }

        public void SetBoost(bool held)
        {
            // Pressing needs a living ship and a hold ability; releasing is always allowed. Each
            // change restarts the confirmation timeout.
            if (held) { if (!SelfAlive || HoldAbility == null) return; }
            if (Boosting == held) return;
            Boosting = held;
            boostConfirmed = false;
            boostPressedAt = Time.unscaledTime;
            EnergyRules.SendBoost(this, held);
            ApplyBoostFactor();
        }

        private void ApplyBoostFactor()
        {
            // Predicted speed uses the boost factor only once the server has confirmed it or while
            // energy is above 0.
            bool fast = Boosting && Player != null && (boostConfirmed || Player.Energy > 0);
            Predictor.SetSpeedFactor(fast ? EnergyRules.BoostSpeedFactor(HoldAbility) : 1d);
        }

        private void OnBoostState(PlayerState state)
        {
            if (!Boosting) return;
            // Without confirmation the boost ends after 0.4 s plus two pings: at 100 ms ping that
            // is 0.6 s. A confirmed boost that the server reports inactive ends at once.
            if (state.BoostActive) boostConfirmed = true;
            // Bleibt die Bestätigung aus oder endet der Boost auf dem Server, endet er auch hier.
            else if (boostConfirmed ||
                     Time.unscaledTime - boostPressedAt > BoostAnswerSeconds + 2f * PingMs / 1000f)
            { EndBoost(); return; }
            ApplyBoostFactor();
        }

        private void EndBoost()
        {
            if (!Boosting) return;
            Boosting = false;
            boostConfirmed = false;
            EnergyRules.SendBoost(this, false);
            Predictor.SetSpeedFactor(1d);
        }

        /// <summary>Setzt den Boost lokal zurück, ohne dem Server etwas zu senden.</summary>
        private void DropBoost()
        {
            Boosting = false;
            boostConfirmed = false;
            Predictor.SetSpeedFactor(1d);
        }

        private void TickBoost()
        {
            // Energy runs first; a boost whose hold ability is gone is released.
            Energy.Tick(this, Time.unscaledDeltaTime);
            if (Boosting && HoldAbility == null) SetBoost(false);
        }

        public void Shop(ShopAction action) { if (action != null) Send(new ClientMessage { ShopAction = action }); }
        public void AcceptQuest(string id) { Send(new ClientMessage { AcceptQuest = new AcceptQuest { QuestId = id } }); }
        public void AbandonQuest(string id) { Send(new ClientMessage { AbandonQuest = new AbandonQuest { QuestId = id } }); }
        public void TrackQuest(string id) { Send(new ClientMessage { TrackQuest = new TrackQuest { QuestId = id } }); }

        public void RequestStationMarket()  { Send(new ClientMessage { RequestStationMarket = new RequestStationMarket() }); }

        public void SendChat(ChatChannel channel, string body, string recipient="")
        {
            Send(new ClientMessage { SendChatMessage=new SendChatMessage { Channel=channel, Body=body, RecipientName=recipient??"" } });
        }

        /// <summary>Zeigt einen Hinweis an.</summary>
        public void Notify(string text, bool isError = false) { Notice?.Invoke(text, isError); }

        private void OnDestroy()
        {
            // Only closes the socket; no other state is reset.
            connection?.Close();
        }

        public class ChatLine
        {
            /// <summary>
            /// System lines use channel Unspecified and id 0.
            /// </summary>
            public ChatChannel Channel;
            public long MessageId;
            public int SenderLevel;
            public bool Own;
            public string Sender = "";
            public string SenderFaction = "";
            public string SenderStaff = "";
            public string Body = "";
        }

        public enum LeaveGoal
        {
            /// <summary>
            /// StartScreen and None both lead back to the logged-out phase in Finish.
            /// </summary>
            None = 0,
            StartScreen = 1,
            SignOut = 2,
            Quit = 3,
        }

        private enum MoveMode
        {
            /// <summary>
            /// Point follows a MoveTo or Collect target; Heading follows SetHeading and is replayed
            /// after Welcome and respawn.
            /// </summary>
            None = 0,
            Point = 1,
            Heading = 2,
        }
    }
}
