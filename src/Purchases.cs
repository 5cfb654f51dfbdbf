using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// Runs gem purchases. One gateway, two channels; the channel decides who asks the
    /// player to pay.
    ///
    /// <c>Web</c> opens a checkout page in the browser. The client does not wait for that page
    /// to say "paid": it watches the player's balance and the server's purchase log until one
    /// of them shows the credit, and remembers the open checkout across launches for a while.
    ///
    /// <c>Store</c> runs the storefront of the installed build. Whatever it does locally is
    /// treated as a request: the receipt is sent and gems are credited only when the server
    /// confirms verification. Sends that fail for a temporary reason are retried at increasing
    /// intervals.
    /// </summary>
    public class Purchases : MonoBehaviour
    {
        /// <summary>
        /// Called once with the provider name on store builds. When it is unset or returns null, a
        /// NoStoreBackend for that provider is used instead, so the Store channel always has a
        /// backend.
        /// </summary>
        public static Func<string, IStoreBackend> StoreBackendFactory;
        private const string PendingKey = "selbevan.premium.pending";
        /// <summary>
        /// A web checkout still unconfirmed after an hour stops being watched. RestoreMarker
        /// discards its saved marker, and Update returns the dialog to Idle.
        /// </summary>
        private const long PendingMaxAgeSeconds = 3600L;
        /// <summary>
        /// Retry waits double from here, one step per attempt: 2, 4, 8, 16, 32, 64 seconds, then
        /// the cap below.
        /// </summary>
        private const float RetryBaseSeconds = 2f;
        private const float RetryMaxSeconds = 120f;
        private readonly List<Job> jobs = new List<Job>();
        /// <summary>
        /// Transaction keys that Enqueue refuses. They are added when the server reports nothing
        /// pending or a send fails for good. Restore(true) empties this set.
        /// </summary>
        private readonly HashSet<string> settled = new HashSet<string>();
        /// <summary>
        /// Comma-joined SKU list of the last successful product load. It is only written on
        /// success, so a failed load is tried again on the next catalogue push.
        /// </summary>
        private string loadedFor = "";
        private GameSession session;
        private PremiumApi api;
        private IStoreBackend store;
        private bool productsLoading;
        private bool restoring;
        /// <summary>
        /// Premium balance when the checkout opened. Only a rise above this counts as the purchase.
        /// </summary>
        private long baseline;
        /// <summary>
        /// Wall-clock seconds rather than Time.unscaledTime, because this value is saved with the
        /// marker and compared again after a relaunch.
        /// </summary>
        private long startedAtUnix;
        /// <summary>
        /// Reset by every Welcome, so the saved marker is checked once per account the session
        /// receives.
        /// </summary>
        private bool markerChecked;
        private bool askingProviders;

        /// <summary>Whether this client buys through a web checkout or the platform store.</summary>
        public PurchaseChannel Channel { get; private set; }
        /// <summary>Where this purchase is right now.</summary>
        public PurchasePhase Phase { get; private set; }
        /// <summary>The package this is about. Empty when nothing is in progress.</summary>
        public string PackageId { get; private set; } = "";
        /// <summary>Client or server error code to show, never raw text from a wire.</summary>
        public string ErrorCode { get; private set; } = "";
        /// <summary>Verification failed in a way that needs support, not a retry.</summary>
        public bool NeedsSupport { get; private set; }
        /// <summary>Gems a purchase credited, zero when it did not report an amount.</summary>
        public long CreditedAmount { get; private set; }
        /// <summary>How many purchases are still being verified or retried.</summary>
        public int OpenReceipts => jobs.Count;

        /// <summary>Seconds until the next verification retry, zero when none is waiting.</summary>
        public float RetryIn
        {
            get
            {
                // Zero doubles as "nothing found yet". Jobs that are being sent or are already due
                // are skipped, so only future waits count.
                float soonest = 0f;
                foreach (Job job in jobs)
                {
                    if (job.Sending || job.NextAt <= Time.unscaledTime) continue;
                    float wait = job.NextAt - Time.unscaledTime;
                    soonest = soonest <= 0f ? wait : Mathf.Min(soonest, wait);
                }
                return soonest;
            }
        }

        /// <summary>Seconds since the open checkout was started, zero when none is waiting.</summary>
        public float WaitingSeconds => Phase != PurchasePhase.AwaitingConfirmation ? 0f
            : Mathf.Max(0f, (float)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - startedAtUnix));

        public event Action Changed;

        /// <summary>
        /// One component per session. Init only runs for the instance created here.
        /// </summary>
        public static Purchases For(GameSession session)
        {
            Purchases shop = session.GetComponent<Purchases>();
            if (shop != null) return shop;
            shop = session.gameObject.AddComponent<Purchases>();
            shop.Init(session);
            return shop;
        }

        private void Init(GameSession owner)
        {
            session = owner;
            api = new PremiumApi(() => session.Api);
            // Only store builds on these three platforms use a store. Every other build, including
            // a store build on another platform, takes the web checkout.
            string provider = !SelbevanApp.StoreBuild ? ""
                : Application.platform == RuntimePlatform.IPhonePlayer ? "apple"
                : Application.platform == RuntimePlatform.Android ? "google"
                : Application.platform == RuntimePlatform.WindowsPlayer ? "microsoft"
                : "";
            Channel = provider.Length > 0 ? PurchaseChannel.Store : PurchaseChannel.Web;
            if (Channel == PurchaseChannel.Store)
            {
                store = StoreBackendFactory != null ? StoreBackendFactory(provider) : null;
                if (store == null) store = new NoStoreBackend(provider);
            }
            if (store is MicrosoftStoreBackend receipts)
            {
                // A failed ticket request reaches the backend as two empty strings.
                receipts.Ticket = done => api.MicrosoftTicket((res, ticket, publisherUserId) =>
                    done(res.Ok ? ticket : "", res.Ok ? publisherUserId : ""));
            }
            session.CatalogueChanged += OnCatalogue;
            session.PlayerStateChanged += OnPlayerState;
            session.LogReceived += OnLog;
            session.WelcomeReceived += OnWelcome;
            // Catches up with state the session already had before this component subscribed.
            if (session.Catalogue != null) OnCatalogue();
            if (session.Player != null) OnPlayerState();
        }

        /// <summary>
        /// Unsubscribes, so the session never calls into a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            if (session == null) return;
            session.CatalogueChanged -= OnCatalogue;
            session.PlayerStateChanged -= OnPlayerState;
            session.LogReceived -= OnLog;
            session.WelcomeReceived -= OnWelcome;
        }

        // ------------------------------------------------------------------ catalogue

        public bool StoreAvailable => store != null && store.Available;

        /// <summary>True once the catalogue has arrived and its products are loaded.</summary>
        public bool ProductsReady { get; private set; }

        /// <summary>Whether the last product load from the store succeeded.</summary>
        public static bool StoreSells { get; private set; }

        /// <summary>The catalogue package with this id.</summary>
        private PremiumPackage Package(string id)
        {
            var catalogue = session.Catalogue;
            if (catalogue == null) return null;
            foreach (PremiumPackage package in catalogue.PremiumPackages)
                if (package.Id == id) return package;
            return null;
        }

        /// <summary>The SKU this platform sells the package under, empty when it is not offered.</summary>
        public string Sku(PremiumPackage package)
        {
            if (package == null || store == null) return "";
            return store.Provider switch
            {
                "apple" => package.AppleProductId,
                "google" => package.GoogleProductId,
                "microsoft" => package.MicrosoftProductId,
                _ => ""
            };
        }

        /// <summary>
        /// Whether the package is offered on this platform at all. On web that is the price the
        /// gateway knows; on a store it is whether this platform has a SKU for it.
        /// </summary>
        public bool Offered(PremiumPackage package)
        {
            if (Channel == PurchaseChannel.Web)
                return package.PriceAmount > 0 && !string.IsNullOrEmpty(package.PriceCurrency);
            return !string.IsNullOrEmpty(Sku(package));
        }

        /// <summary>The price the store itself shows for a package in the player's currency.</summary>
        public string StorePrice(PremiumPackage package)
        {
            if (!StoreAvailable || !ProductsReady) return "";
            return store.LocalizedPrice(Sku(package));
        }

        private void OnCatalogue()
        {
            // A catalogue push that arrives while products are loading is dropped, not queued.
            if (!StoreAvailable || session.Catalogue == null || productsLoading) return;
            // Microsoft sells nothing on a build the server has not named. Without this check
            // a catalogue push at any later moment would ask the store anyway.
            if (store.Provider == "microsoft")
            {
                // Null means the provider list was never fetched. AskProviders fills it in and
                // calls back here.
                if (SelbevanApp.IapProviders == null) { AskProviders(); return; }
                // Not named by the server means nothing is loaded, so ProductsReady stays false
                // and store purchases fail as STORE_UNAVAILABLE.
                if (Array.IndexOf(SelbevanApp.IapProviders, store.Provider) < 0) return;
            }
            var skus = new List<string>();
            foreach (PremiumPackage package in session.Catalogue.PremiumPackages)
            {
                string sku = Sku(package);
                if (!string.IsNullOrEmpty(sku)) skus.Add(sku);
            }
            // The server sends the whole catalogue every time anything in it changes, which
            // includes prices that have nothing to do with this platform. Asking the store
            // again for the identical list gains nothing.
            string key = string.Join(",", skus);
            if (skus.Count == 0 || key == loadedFor) return;
            productsLoading = true;
            store.Load(skus, ok =>
            {
                productsLoading = false;
                ProductsReady = ok;
                // Static, so it holds the result of whichever instance loaded last.
                StoreSells = ok;
                if (ok) loadedFor = key;
                Changed?.Invoke();
                // Unfinished transactions can only be matched to packages once products are
                // loaded.
                if (ok) Restore();
            });
        }

        private async void AskProviders()
        {
            // Only one version request at a time. Calls made meanwhile are absorbed by the single
            // callback to OnCatalogue below.
            if (askingProviders) return;
            askingProviders = true;
            // A failed or empty answer stores an empty list. That is non-null, so it is not asked
            // again, and Microsoft then sells nothing.
            try { SelbevanApp.IapProviders = (await session.Api.Version()).iap_providers ?? new string[0]; }
            catch (Exception) { SelbevanApp.IapProviders = new string[0]; }
            // OnCatalogue reads session and store state, so it runs after Awaiters.MainThread is
            // awaited.
            await Awaiters.MainThread;
            askingProviders = false;
            OnCatalogue();
        }

        // ------------------------------------------------------------------ buying

        /// <summary>True while a purchase is in flight, so a second tap cannot start another.</summary>
        public bool Busy => Phase == PurchasePhase.Starting || Phase == PurchasePhase.StoreDialog
                         || Phase == PurchasePhase.Verifying;

        /// <summary>Starts a purchase of a package on whichever channel this client uses.</summary>
        public void Buy(PremiumPackage package)
        {
            // Busy rejects a second tap. A package this platform does not offer is ignored without
            // any error shown.
            if (package == null || Busy || !Offered(package)) return;
            if (Channel == PurchaseChannel.Web) StartCheckout(package);
            else StartStorePurchase(package);
        }

        /// <summary>Dismisses a finished or failed dialog. A purchase that is still running is never dismissed.</summary>
        public void Dismiss()
        {
            // Verifying can be dismissed. Its jobs keep sending, and a later credit still switches
            // to Credited.
            if (Phase == PurchasePhase.Starting || Phase == PurchasePhase.StoreDialog) return;
            // Dropping the marker stops an abandoned checkout from coming back on the next launch.
            if (Phase == PurchasePhase.AwaitingConfirmation) ClearMarker();
            Set(PurchasePhase.Idle, "");
        }

        private void Set(PurchasePhase phase, string packageId, string error = "", bool support = false)
        {
            Phase = phase;
            PackageId = packageId ?? "";
            ErrorCode = error ?? "";
            NeedsSupport = support;
            // Credit sets the amount after calling this, since Set(Credited) keeps whatever value
            // was there before.
            if (phase != PurchasePhase.Credited) CreditedAmount = 0;
            // OpenedUrl is only kept while a checkout is waiting. A checkout restored from the
            // marker has none, so ReopenBrowser does nothing for it.
            if (phase != PurchasePhase.AwaitingConfirmation) OpenedUrl = "";
            Changed?.Invoke();
        }

        // ------------------------------------------------------------------ web checkout

        /// <summary>The page address of an open checkout, empty when none is waiting.</summary>
        public string OpenedUrl { get; private set; } = "";

        private void StartCheckout(PremiumPackage package)
        {
            Set(PurchasePhase.Starting, package.Id);
            string build = SelbevanApp.Channel;
            // Captured so a late answer can be matched against the purchase that is still showing.
            string packageId = package.Id;
            api.StartCheckout(packageId, build, (res, url) =>
            {
                // The answer arrives some time later and the player may already have gone
                // back to the menu and bought something else.
                if (Phase != PurchasePhase.Starting || PackageId != packageId) return;
                // A non-401 answer passes its code only when it failed. A success without an
                // address becomes CHECKOUT_FAILED in OnCheckoutStarted.
                if (res.Status == 401 && Application.platform != RuntimePlatform.WebGLPlayer)
                    // The web build was already handed a token through the normal api
                    // client; only native clients are still on the old connection.
                    CheckoutThroughApiClient(packageId);
                else OnCheckoutStarted(packageId, res.Ok ? "" : res.Code, url);
            });
        }

        private async void CheckoutThroughApiClient(string id)
        {
            string url = null;
            // Any exception leaves url null, which is reported as NOT_AUTHENTICATED.
            try { url = await session.Api.StartPremiumCheckout(id); }
            catch (Exception) { }
            await Awaiters.MainThread;
            // Same stale-answer check as the first attempt, made after the await.
            if (Phase != PurchasePhase.Starting || PackageId != id) return;
            OnCheckoutStarted(id, url == null ? "NOT_AUTHENTICATED" : "", url);
        }

        private void OnCheckoutStarted(string packageId, string error, string url)
        {
            // An address is required even when no error came back.
            if (error.Length > 0 || string.IsNullOrEmpty(url))
            {
                Set(PurchasePhase.Failed, packageId, error.Length > 0 ? error : "CHECKOUT_FAILED");
                return;
            }
            // What was in the balance before this was opened, so a later rise can be
            // recognised as this purchase.
            baseline = session.Player != null ? session.Player.PremiumCurrency : 0;
            // baseline and startedAtUnix must be set before SaveMarker, which writes both of them.
            startedAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            SaveMarker(packageId);
            Set(PurchasePhase.AwaitingConfirmation, packageId);
            OpenedUrl = url;
            // The state is saved and set before the browser takes focus away from the game.
            Application.OpenURL(url);
        }

        /// <summary>Opens the checkout's own address again, on a build that has one to give.</summary>
        public void ReopenBrowser()
        {
            if (Phase == PurchasePhase.AwaitingConfirmation && OpenedUrl.Length > 0)
                Application.OpenURL(OpenedUrl);
        }

        private void SaveMarker(string packageId)
        {
            // Zero when no account is known. RestoreMarker only accepts a marker whose account
            // matches the current one.
            long account = session.Account != null ? session.Account.id : 0;
            // Fields are package|baseline|started|account, written in invariant culture so they
            // parse back whatever the locale. A package id containing '|' gives more than four
            // parts, and that marker is discarded.
            PlayerPrefs.SetString(PendingKey, string.Join("|", new[]
            {
                packageId,
                baseline.ToString(CultureInfo.InvariantCulture),
                startedAtUnix.ToString(CultureInfo.InvariantCulture),
                account.ToString(CultureInfo.InvariantCulture)
            }));
            // Flushed right away, so the marker survives the game being closed while the browser
            // is open.
            PlayerPrefs.Save();
        }

        private void ClearMarker()
        {
            if (!PlayerPrefs.HasKey(PendingKey)) return;
            PlayerPrefs.DeleteKey(PendingKey);
            PlayerPrefs.Save();
        }

        private void RestoreMarker()
        {
            // Only on web, and never over a purchase that is already showing.
            if (Channel != PurchaseChannel.Web || Phase != PurchasePhase.Idle) return;
            string stored = PlayerPrefs.GetString(PendingKey, "");
            if (stored.Length == 0) return;
            string[] parts = stored.Split('|');
            long account = session.Account != null ? session.Account.id : 0;
            // A marker that is malformed, belongs to another account or is over an hour old is
            // deleted, not restored.
            if (parts.Length != 4 || !long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long balance)
                || !long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out long started)
                || !long.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out long owner)
                || owner != account
                || DateTimeOffset.UtcNow.ToUnixTimeSeconds() - started > PendingMaxAgeSeconds)
            {
                ClearMarker();
                return;
            }
            baseline = balance;
            startedAtUnix = started;
            Set(PurchasePhase.AwaitingConfirmation, parts[0]);
        }

        private void OnWelcome()
        {
            // A reconnect can hand a different account to this game object. A marker made by
            // the previous one is not this account's business.
            markerChecked = false;
        }

        private void OnPlayerState()
        {
            if (session.Player == null) return;
            if (!markerChecked)
            {
                markerChecked = true;
                RestoreMarker();
            }
            if (Phase != PurchasePhase.AwaitingConfirmation) return;
            PremiumPackage package = Package(PackageId);
            // An unknown package, or one with no amount, turns any rise of 1 into a credit.
            // Example: baseline 1200 and a 500-gem package credit once the balance reaches 1700.
            long needed = package != null && package.Amount > 0 ? package.Amount : 1;
            // A rise of at least the package's amount since the checkout opened counts as this purchase.
            if (session.Player.PremiumCurrency - baseline >= needed) Credit(PackageId, 0);
        }

        private void OnLog(LogEntry entry)
        {
            if (entry.Code != "premium_purchase_completed") return;
            // Also credits from Idle and Failed. In Starting, StoreDialog, Verifying or Deferred
            // the entry is ignored.
            if (Phase == PurchasePhase.AwaitingConfirmation || Phase == PurchasePhase.Idle || Phase == PurchasePhase.Failed)
            {
                // The state push may never arrive, for example when this client has gone
                // since and not back. The server's own account of it still counts.
                Credit(entry.ItemId, entry.Amount);
            }
            else if (Phase == PurchasePhase.Credited && CreditedAmount == 0)
            {
                // The balance rise got here first. This fills in the amount it could not know.
                CreditedAmount = entry.Amount;
                Changed?.Invoke();
            }
        }

        private void Credit(string packageId, long amount)
        {
            ClearMarker();
            Set(PurchasePhase.Credited, packageId);
            // Set after Set, because Set(Credited) does not clear an amount left from an earlier
            // credit.
            CreditedAmount = amount;
            Changed?.Invoke();
        }

        // ------------------------------------------------------------------ store checkout

        private void StartStorePurchase(PremiumPackage package)
        {
            string packageId = package.Id;
            string sku = Sku(package);
            // A store purchase needs loaded products. Without them it fails at once as
            // STORE_UNAVAILABLE.
            if (!StoreAvailable || !ProductsReady)
            {
                Set(PurchasePhase.Failed, packageId, "STORE_UNAVAILABLE");
                return;
            }
            Set(PurchasePhase.StoreDialog, packageId);
            store.Purchase(sku, outcome =>
            {
                // A store answer for a purchase that is no longer showing is ignored.
                if (Phase != PurchasePhase.StoreDialog || PackageId != packageId) return;
                switch (outcome?.Kind ?? StoreOutcomeKind.Error)
                {
                    case StoreOutcomeKind.Purchased:
                        // A purchase without a receipt is reported as failed and is never queued.
                        if (outcome.Transaction != null && !string.IsNullOrEmpty(outcome.Transaction.Receipt))
                        {
                            // Queued before the phase changes, so the dialog already has a job
                            // behind it. Update sends it on the next frame.
                            Enqueue(packageId, outcome.Transaction);
                            Set(PurchasePhase.Verifying, packageId);
                        }
                        else Set(PurchasePhase.Failed, packageId, "STORE_FAILED");
                        break;
                    case StoreOutcomeKind.Cancelled:
                        // A cancel returns to Idle with no error.
                        Set(PurchasePhase.Idle, "");
                        break;
                    case StoreOutcomeKind.Deferred:
                        // Deferred is not Busy, so another purchase can be started while it waits.
                        Set(PurchasePhase.Deferred, packageId);
                        break;
                    default:
                        Set(PurchasePhase.Failed, packageId, "STORE_FAILED");
                        break;
                }
            });
        }

        /// <summary>
        /// Reads whatever the store still holds unfinished and queues each transaction that
        /// belongs to a catalogue package for verification. Runs once products are loaded and
        /// when the player asks for it; <paramref name="forgetSettled"/> lets receipts already
        /// settled in this session be sent again.
        /// </summary>
        public void Restore(bool forgetSettled = false)
        {
            // One unfinished-transaction query at a time.
            if (!StoreAvailable || restoring) return;
            if (forgetSettled) settled.Clear();
            restoring = true;
            store.Unfinished(list =>
            {
                restoring = false;
                // A null list leaves the queue as it was.
                if (list == null) return;
                foreach (StoreTransaction transaction in list)
                {
                    if (transaction == null || string.IsNullOrEmpty(transaction.Receipt)) continue;
                    string packageId = "";
                    // An empty ProductId never matches. When several packages share a SKU, the
                    // last one wins.
                    if (session.Catalogue != null)
                        foreach (PremiumPackage package in session.Catalogue.PremiumPackages)
                            if (Sku(package) == transaction.ProductId && transaction.ProductId.Length > 0)
                                packageId = package.Id;
                    // A transaction matching no catalogue package is neither queued nor finished,
                    // so it stays with the store.
                    if (packageId.Length == 0) continue;
                    Enqueue(packageId, transaction);
                }
                // Only takes over the dialog from Idle. Otherwise listeners are just told that the
                // count may have changed.
                if (jobs.Count > 0 && Phase == PurchasePhase.Idle)
                    Set(PurchasePhase.Verifying, jobs[0].PackageId);
                else Changed?.Invoke();
            });
        }

        // ------------------------------------------------------------------ verification retries

        private static string KeyOf(StoreTransaction t)
            => !string.IsNullOrEmpty(t.TransactionId) ? t.TransactionId : t.Receipt;

        private void Enqueue(string packageId, StoreTransaction transaction)
        {
            // The key is the transaction id, or the whole receipt when there is no id. A duplicate
            // of either a settled or a queued transaction is dropped.
            string key = KeyOf(transaction);
            if (settled.Contains(key)) return;
            foreach (Job existing in jobs) if (KeyOf(existing.Transaction) == key) return;
            jobs.Add(new Job { PackageId = packageId, Transaction = transaction, NextAt = Time.unscaledTime });
        }

        private void Update()
        {
            // The checkout has been waiting over an hour: stop watching it and forget its marker.
            if (Phase == PurchasePhase.AwaitingConfirmation
                && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - startedAtUnix > PendingMaxAgeSeconds)
            {
                ClearMarker();
                Set(PurchasePhase.Idle, "");
            }
            if (jobs.Count == 0 || store == null) return;
            // Only the head of the queue is sent. Later jobs wait behind it even when they are
            // due.
            Job job = jobs[0];
            if (job.Sending || Time.unscaledTime < job.NextAt) return;
            // Marked before the call, so Update cannot send it twice while the answer is pending.
            // Attempts counts sends, which drives the backoff.
            job.Sending = true;
            job.Attempts++;
            api.Verify(store.Provider, job.PackageId, job.Transaction.Receipt, (res, result) => OnVerified(job, res, result));
            Changed?.Invoke();
        }

        private void OnVerified(Job job, PremiumResponse res, PremiumApi.VerifyResult result)
        {
            job.Sending = false;
            // A job that has already left the queue is ignored.
            if (!jobs.Contains(job)) return;
            // The server had nothing to credit. The transaction is finished and settled, and no
            // gems are shown.
            if (res.Ok && result != null && result.Status == "nothing_pending")
            {
                jobs.Remove(job);
                settled.Add(KeyOf(job.Transaction));
                store.Finish(job.Transaction);
                // The dialog only moves on if it was showing this job's package.
                if (Phase == PurchasePhase.Verifying && PackageId == job.PackageId)
                {
                    if (jobs.Count > 0)
                    {
                        Set(PurchasePhase.Verifying, jobs[0].PackageId);
                    }
                    else
                        Set(PurchasePhase.Idle, "");
                }
                else Changed?.Invoke();
                return;
            }
            // Both answers finish the transaction with the store. Credited is shown whatever the
            // dialog showed before.
            if (res.Ok && result != null && (result.Status == "credited" || result.Status == "already_credited"))
            {
                jobs.Remove(job);
                store.Finish(job.Transaction);
                Set(PurchasePhase.Credited, job.PackageId);
                CreditedAmount = result.Amount;
                Changed?.Invoke();
                return;
            }
            // Status 0 (no response), 429, or a 5xx other than IAP_NOT_CONFIGURED keeps the job
            // queued.
            bool retriable = res.Status == 0 || res.Status == 429
                          || (res.Status >= 500 && res.Code != "IAP_NOT_CONFIGURED");
            if (retriable)
            {
                // Example: attempt 3 waits 2·2² = 8 s, and attempt 7 would wait 128 s but is
                // capped at 120. A longer Retry-After wins.
                float backoff = Mathf.Min(RetryMaxSeconds, RetryBaseSeconds * Mathf.Pow(2f, Mathf.Min(job.Attempts - 1, 8)));
                job.NextAt = Time.unscaledTime + Mathf.Max(backoff, res.RetryAfter);
                // The error is shown but the phase stays Verifying.
                if (Phase == PurchasePhase.Verifying) ErrorCode = res.Code;
                Changed?.Invoke();
                return;
            }
            // Permanent failure: the job is settled but not finished with the store, so only
            // Restore(true) sends it again.
            jobs.Remove(job);
            settled.Add(KeyOf(job.Transaction));
            bool support = res.Code == "IAP_INVALID_RECEIPT" || res.Code == "IAP_PRODUCT_MISMATCH"
                        || res.Code == "IAP_ENVIRONMENT_MISMATCH";
            // An OK answer with an unrecognised status is reported as UNKNOWN_ERROR.
            string error = res.Ok ? "UNKNOWN_ERROR" : (res.Code.Length > 0 ? res.Code : "UNKNOWN_ERROR");
            Set(PurchasePhase.Failed, job.PackageId, error, support);
        }

        /// <summary>
        /// One queued receipt. NextAt is in Time.unscaledTime seconds.
        /// </summary>
        private class Job
        {
            public string PackageId;
            public StoreTransaction Transaction;
            public int Attempts;
            public float NextAt;
            public bool Sending;
        }
    }
}
