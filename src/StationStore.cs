using System.Collections.Generic;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// The station's state, owned by the game and not by a panel.  This
    /// store listens to the session once, keeps the market in names the
    /// client owns, tracks the outstanding shop request and its notice,
    /// announces finished refine jobs, and raises Changed so every view that
    /// is open reads the same current state instead of a copy it read earlier.
    /// </summary>
    public class StationStore
    {
        public event System.Action Changed;

        public static StationStore Instance { get; private set; }

        readonly GameSession session;
        readonly Dictionary<(string, string), StationMarketEntry> market = new Dictionary<(string, string), StationMarketEntry>();
        readonly List<string> marketStations = new List<string>();
        bool hasMarket;
        bool marketRequested;

        // Clock offset taken from the pong with the lowest round trip among
        // the last eight samples.
        const int ClockSamples = 8;
        readonly List<(long rtt, long offset)> clock = new List<(long, long)>();
        long clockOffsetMs;
        public bool ClockSynced { get; private set; }

        // A request with no reply at all must not keep the station busy
        // forever.
        const float PendingTimeoutSeconds = 6f;
        const float PendingMinAgeSeconds = 1f;
        bool pending;
        float pendingSince;

        public string PendingRecipeId { get; private set; } = "";
        Currency pendingCurrency = Currency.Money;

        readonly HashSet<long> announced = new HashSet<long>();

        /// <summary>
        /// The job count at which the server last refused a start for too
        /// many jobs; used for QueueFull when no job limit is known.
        /// </summary>
        int queueFullAt;

        const float NoticeSeconds = 6f;
        float noticeUntil;

        public string NoticeText { get; private set; } = "";

        public StationStore(GameSession session)
        {
            this.session = session;
            session.MessageReceived += OnMessage;
            // The store constructed last becomes Instance.
            Instance = this;
        }

        void OnMessage(ServerMessage msg)
        {
            switch (msg.PayloadCase)
            {
                case ServerMessage.PayloadOneofCase.Welcome:
                    // Resetting marketRequested lets the next player state at a station ask for
                    // the market again.
                    market.Clear();
                    hasMarket = false;
                    marketRequested = false;
                    // queueFullAt is kept across a new connection.
                    Changed?.Invoke();
                    break;

                case ServerMessage.PayloadOneofCase.StationMarketState:
                    OnMarket(msg.StationMarketState);
                    break;

                case ServerMessage.PayloadOneofCase.Pong:
                    OnPong(msg.Pong);
                    break;

                case ServerMessage.PayloadOneofCase.ShopResult:
                    OnShopResult(msg.ShopResult);
                    break;

                case ServerMessage.PayloadOneofCase.PlayerState:
                    OnPlayerState(msg.PlayerState);
                    break;

                // The catalogue may arrive after the jobs, so the
                // announcement has to run here as well.
                case ServerMessage.PayloadOneofCase.Catalogue:
                case ServerMessage.PayloadOneofCase.CatalogueUnchanged:
                    AnnounceReadyJobs();
                    break;
            }
        }

        public bool HasMarket => hasMarket;
        public IReadOnlyList<string> MarketStations => marketStations;

        void OnMarket(StationMarketState state)
        {
            // Switching sectors mid-flight may still deliver the old
            // sector's snapshot, so it may replace only the sector actually
            // in view.
            string current = session.Welcome != null ? session.Welcome.SectorId : "";
            // With no sector known yet, any snapshot is accepted.
            if (!string.IsNullOrEmpty(current) && state.SectorId != current) return;

            market.Clear();
            marketStations.Clear();
            foreach (StationMarketEntry e in state.Entries)
            {
                // If a station and resource pair repeats, the later entry wins.
                market[(e.StationId, e.ResourceId)] = e;
                // Keeps each station once, in the order first seen.
                if (!marketStations.Contains(e.StationId)) marketStations.Add(e.StationId);
            }
            hasMarket = true;
            Changed?.Invoke();
        }

        public List<StationMarketEntry> EntriesOf(string stationId)
        {
            List<StationMarketEntry> result = new List<StationMarketEntry>();
            foreach (KeyValuePair<(string, string), StationMarketEntry> e in market)
            {
                // Scans every entry. The order follows the dictionary, not the station list.
                if (e.Key.Item1 == stationId) result.Add(e.Value);
            }
            return result;
        }

        public StationMarketEntry Entry(string stationId, string resourceId)
        {
            // Returns null when the pair is not in the current snapshot.
            return market.TryGetValue((stationId, resourceId), out StationMarketEntry e) ? e : null;
        }

        public void RequestMarket()
        {
            marketRequested = true;
            session.RequestStationMarket();
        }

        static long LocalNowMs()
        {
            return System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        public long ServerNowMs()
        {
            // The offset stays zero until the first pong that carries a server time.
            return LocalNowMs() + clockOffsetMs;
        }

        void OnPong(Pong pong)
        {
            if (pong.ServerTimeUnixMs > 0)
            {
                long now = LocalNowMs();
                // A negative difference is clamped to zero.
                long rtt = System.Math.Max(0, now - pong.ClientTimeUnixMs);
                // Offset is the server time moved forward by half the round trip, minus local now.
                // For example, sent at 1000, received at 1100 (rtt 100), server said 5060: offset
                // = 5060 + 50 - 1100 = 4010.
                clock.Add((rtt, pong.ServerTimeUnixMs + rtt / 2 - now));
                // At most eight samples are kept; the oldest is dropped first.
                if (clock.Count > ClockSamples) clock.RemoveAt(0);

                (long rtt, long offset) best = clock[0];
                // The sample with the shortest round trip has the least room for an uneven split
                // between the two directions. On a tie the older sample is kept.
                foreach ((long rtt, long offset) s in clock) if (s.rtt < best.rtt) best = s;
                clockOffsetMs = best.offset;

                bool first = !ClockSynced;
                ClockSynced = true;
                // The first clock may arrive after playerState, which then
                // recalculates nothing.  Without this, a job that already
                // finished would sit silent.
                if (first) Changed?.Invoke();
            }

            // Runs for every pong, including one with no server time, so expiry and announcements
            // keep going.
            AnnounceReadyJobs();
            ExpirePending();
        }

        public double RemainingSeconds(RefineJobInfo job)
        {
            // For example, ready at 10000 ms with server now 7500 ms gives 2.5 seconds. The result
            // is never negative.
            return System.Math.Max(0, (job.ReadyAtUnixMs - ServerNowMs()) / 1000.0);
        }

        /// <summary>Whether a job has finished, decided here alone so every
        /// view agrees on it.</summary>
        public bool IsReady(RefineJobInfo job)
        {
            return ServerNowMs() >= job.ReadyAtUnixMs;
        }

        public int ReadyJobCount()
        {
            int count = 0;
            if (session.Player != null)
                foreach (RefineJobInfo j in session.Player.RefineJobs) if (IsReady(j)) count++;
            return count;
        }

        readonly List<long> scratch = new List<long>();

        /// <summary>
        /// Announces each of the player's jobs once when it becomes ready,
        /// and forgets jobs that are gone.  Reached from playerState, pong
        /// and the catalogue so it runs whether or not the station is
        /// visible.
        /// </summary>
        void AnnounceReadyJobs()
        {
            PlayerState p = session.Player;
            // Without a synced clock, IsReady would compare against the local clock alone. Without
            // the catalogue, the name falls back to the raw recipe id.
            if (p == null || session.Catalogue == null || !ClockSynced) return;

            scratch.Clear();
            // Ids are collected first and removed afterwards, because the set cannot change while
            // it is being enumerated. This keeps the set to jobs that still exist.
            foreach (long id in announced)
            {
                bool live = false;
                foreach (RefineJobInfo j in p.RefineJobs) if (j.Id == id) { live = true; break; }
                if (!live) scratch.Add(id);
            }
            foreach (long id in scratch) announced.Remove(id);

            bool changed = false;
            foreach (RefineJobInfo j in p.RefineJobs)
            {
                if (!IsReady(j)) continue;
                // Add returns false for a job already announced, so each job is announced once.
                if (!announced.Add(j.Id)) continue;
                changed = true;
                session.Notify(I18n.T("stationServices.refineReadyNotice",
                    ("name", RecipeName(j.RecipeId))), false);
            }
            if (changed) Changed?.Invoke();
        }

        public RecipeInfo Recipe(string id)
        {
            if (session.Catalogue == null) return null;
            foreach (RecipeInfo r in session.Catalogue.Recipes) if (r.Id == id) return r;
            return null;
        }

        public string RecipeName(string id)
        {
            RecipeInfo recipe = Recipe(id);
            // Without a catalogue match, the raw id is shown; a null id becomes an empty string.
            if (recipe == null) return id ?? "";
            return I18n.Def("recipes", recipe.NameKey);
        }

        public string OutputName(RecipeInfo recipe)
        {
            Catalogue catalogue = session.Catalogue;
            if (recipe == null || catalogue == null) return "";
            switch (recipe.OutputKind)
            {
                case "resource":
                    foreach (ResourceInfo r in catalogue.Resources)
                        if (r.Id == recipe.OutputId) return I18n.Def("resources", r.NameKey);
                    return recipe.OutputId;
                case "ammo":
                    foreach (AmmoInfo a in catalogue.Ammo)
                        if (a.Id == recipe.OutputId) return I18n.Def("ammo", a.NameKey);
                    return recipe.OutputId;
                case "module":
                    return session.NameOf(recipe.OutputId);
                default:
                    return I18n.T("ui.station.outputUnknown");
            }
        }

        public bool Busy => pending;

        /// <summary>Asks every open view to read the state again.</summary>
        public void Touch() { Changed?.Invoke(); }

        /// <summary>What the outstanding request was, so its reply is
        /// recognised by kind.</summary>
        public ShopActionKind PendingKind { get; private set; }
        public long PendingJobId { get; private set; }

        public bool Send(ShopAction action)
        {
            // Only one request may be outstanding. A second one is refused without being sent.
            if (pending) return false;
            pending = true;
            pendingSince = UnityEngine.Time.unscaledTime;
            PendingKind = action.Kind;
            PendingRecipeId = action.RecipeId ?? "";
            PendingJobId = action.RefineJobId;
            // Any currency other than the premium token is treated as money.
            pendingCurrency = action.Currency == PriceRules.Token(Currency.Premium) ? Currency.Premium : Currency.Money;
            // Clears the previous notice so it is not shown beside the new request.
            ClearNotice();
            session.Shop(action);
            Changed?.Invoke();
            return true;
        }

        void Resolve()
        {
            pending = false;
            PendingRecipeId = "";
            PendingJobId = 0;
        }

        void ExpirePending()
        {
            if (!pending) return;
            // Uses unscaled time, so a changed time scale does not stretch the timeout. For
            // example, sent at 10s, it expires from 16s.
            if (UnityEngine.Time.unscaledTime - pendingSince < PendingTimeoutSeconds) return;
            bool refinery = IsRefinery(PendingKind);
            Resolve();
            SetNotice(K.NoticeTone.Warning, I18n.T("ui.station.noAnswer"), refinery);
            Changed?.Invoke();
        }

        /// <summary>Called every frame whether or not the station panel is
        /// active.</summary>
        public void Tick()
        {
            ExpirePending();
            // A notice lasts NoticeSeconds from when it was set.
            if (NoticeText.Length > 0 && UnityEngine.Time.unscaledTime >= noticeUntil)
            {
                ClearNotice();
                Changed?.Invoke();
            }
        }

        void OnPlayerState(PlayerState player)
        {
            // A player state that arrives less than PendingMinAgeSeconds after sending leaves the
            // request pending. Only a later one resolves it without a shop result.
            if (pending && UnityEngine.Time.unscaledTime - pendingSince >= PendingMinAgeSeconds) Resolve();
            // A successful start carries no reason at all, so the queue being
            // back under the count at which it was refused is the only way
            // the full state is cleared.
            if (queueFullAt > 0 && player.RefineJobs.Count < queueFullAt) queueFullAt = 0;
            // Asks at most once until a snapshot arrives or a new welcome resets the flag.
            if (player.AtStation && !hasMarket && !marketRequested) RequestMarket();
            AnnounceReadyJobs();
        }

        /// <summary>
        /// The job limit from the server's own rules for the current player
        /// (PriceRules.RefineJobLimit).
        /// </summary>
        public int JobLimit { get { return PriceRules.RefineJobLimit(session.Player); } }

        public bool QueueFull
        {
            get
            {
                PlayerState p = session.Player;
                if (p == null) return false;
                int cap = JobLimit;
                // A cap of zero or below means no known limit, so only the remembered refusal
                // count decides.
                if (cap <= 0) return queueFullAt > 0 && p.RefineJobs.Count >= queueFullAt;
                return p.RefineJobs.Count >= cap;
            }
        }

        // --- Notices ------------------------------------------------------

        public K.NoticeTone NoticeTone { get; private set; }
        public bool NoticeForRefinery { get; private set; }

        void SetNotice(K.NoticeTone tone, string text, bool refinery)
        {
            NoticeTone = tone;
            NoticeText = text ?? "";
            NoticeForRefinery = refinery;
            noticeUntil = UnityEngine.Time.unscaledTime + NoticeSeconds;
        }

        void ClearNotice()
        {
            // Only the text is emptied; tone and refinery flag keep their last values. Tick treats
            // an empty text as no notice.
            NoticeText = "";
        }

        public static bool IsRefinery(ShopActionKind kind)
        {
            return kind == ShopActionKind.Refine
                || kind == ShopActionKind.StartRefine
                || kind == ShopActionKind.CollectRefine
                || IsRefineryService(kind);
        }

        public static bool IsRefineryService(ShopActionKind kind)
        {
            return kind == ShopActionKind.BuyRefineSlot || kind == ShopActionKind.FinishRefine;
        }

        static bool IsStationKind(ShopActionKind kind)
        {
            return IsRefinery(kind)
                || kind == ShopActionKind.Sell
                || kind == ShopActionKind.RepairHull
                || kind == ShopActionKind.RepairShield
                || kind == ShopActionKind.RepairEnergy
                || kind == ShopActionKind.RepairOverhaul
                || kind == ShopActionKind.ResupplyAmmo;
        }

        void OnShopResult(ShopResult result)
        {
            // A reply counts as ours only while a request is pending and the kinds match. Refinery
            // replies that are not ours still go on to give a notice; any other reply that is not
            // ours is dropped.
            bool ours = pending && result.Kind == PendingKind;
            if (!ours && !IsRefinery(result.Kind)) return;
            // Read these before Resolve clears them. When the reply is not ours, there is no
            // recipe, job or premium currency to use.
            string sentRecipe = ours ? PendingRecipeId : "";
            long sentJob = ours ? PendingJobId : 0;
            Currency sentCurrency = ours ? pendingCurrency : Currency.Money;
            if (ours) Resolve();

            // Only station kinds produce a notice here.
            if (!IsStationKind(result.Kind)) return;

            bool refinery = IsRefinery(result.Kind);
            // An empty reason counts as success, the same as "ok".
            if (result.Reason == "ok" || string.IsNullOrEmpty(result.Reason))
            {
                if (result.Kind == ShopActionKind.Sell)
                {
                    SetNotice(K.NoticeTone.Success,
                        I18n.T("shopResult.sold", ("units", I18n.Number(result.Units)), ("proceeds", I18n.Number(result.Proceeds))),
                        refinery);
                }
                else if (IsRefineryService(result.Kind))
                {
                    string name = I18n.T(result.Kind == ShopActionKind.BuyRefineSlot ? "premiumService.refine_slot" : "premiumService.refine_finish");
                    SetNotice(K.NoticeTone.Success, PriceRules.Describe(new ShopDesk.Ticket { Name = name, Currency = sentCurrency }, result), refinery);
                }
                else if (refinery)
                {
                    SetNotice(K.NoticeTone.Success, RefineSuccess(result.Kind, sentRecipe, sentJob), refinery);
                }
            }
            else
            {
                if (result.Reason == "too_many_refine_jobs" && session.Player != null)
                    queueFullAt = System.Math.Max(1, session.Player.RefineJobs.Count);
                // Not ready or already ready gives Info. Limits and missing items give Warning.
                // Everything else gives Danger.
                K.NoticeTone tone = result.Reason == "refine_not_ready" || result.Reason == "refine_already_ready"
                    ? K.NoticeTone.Info
                    : result.Reason == "too_many_refine_jobs" || result.Reason == "cargo_full" || result.Reason == "missing_inputs" || result.Reason == "level_too_low" || result.Reason == "service_cap_reached"
                        ? K.NoticeTone.Warning
                        : K.NoticeTone.Danger;
                // Service kinds take their text from PriceRules with the currency that was sent.
                // Other kinds use ReasonText.
                string text = IsRefineryService(result.Kind) ? PriceRules.ReasonText(result.Reason, sentCurrency) : ReasonText(result.Kind, result.Reason);
                SetNotice(tone, text, refinery);
            }
            Changed?.Invoke();
        }

        string RefineSuccess(ShopActionKind kind, string recipeId, long jobId)
        {
            // A collect reply carries no recipe; resolve it from the job.
            if (string.IsNullOrEmpty(recipeId) && jobId != 0 && session.Player != null)
            {
                // If the job is no longer listed, recipeId stays empty and the generic ok text is
                // returned.
                foreach (var job in session.Player.RefineJobs) if (job.Id == jobId) { recipeId = job.RecipeId; break; }
            }
            var recipe = Recipe(recipeId);
            if (recipe == null) return I18n.T("shopResult.ok");
            string name = I18n.Def("recipes", recipe.NameKey);
            if (kind == ShopActionKind.StartRefine)
            {
                return I18n.T("ui.station.jobStarted", ("name", name));
            }
            // Kinds other than StartRefine report the recipe's output count.
            return I18n.T("log.refined", ("count", recipe.OutputCount), ("name", name));
        }

        /// <summary>
        /// Unknown reasons use their shopResult key when one exists and a
        /// generic error otherwise, so a raw reason never reaches the screen.
        /// </summary>
        public static string ReasonText(ShopActionKind kind, string reason)
        {
            switch (reason)
            {
                case "ok":
                case "repair_energy_free":
                case "":
                case null:
                    return I18n.T("shopResult.ok");
                case "missing_inputs":
                case "unknown_recipe":
                case "unknown_entity":
                case "entity_not_alive":
                case "no_cargo":
                case "cargo_full":
                case "level_too_low":
                case "insufficient_funds":
                case "nothing_to_overhaul":
                case "too_many_refine_jobs":
                case "refine_job_not_found":
                case "server_busy":
                    return I18n.T("shopResult." + reason);
                case "not_at_station":
                    // Sell and the other station kinds use different texts for the same reason.
                    return kind == ShopActionKind.Sell ? I18n.T("shopResult.not_at_station") : I18n.T("ui.station.reason.notAtStation");
                case "refine_not_ready":
                    return I18n.T("ui.station.reason.almostReady");
                default:
                {
                    string key = "shopResult." + reason;
                    // Falls back to the generic error when no key exists for the reason.
                    return I18n.Has(key) ? I18n.T(key) : I18n.T("apiError.UNKNOWN_ERROR");
                }
            }
        }
    }
}
