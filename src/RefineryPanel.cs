/*
 * Builds the station's refinery panel into a given UI element: the player's refine-job queue with
 * countdowns and progress bars, an offer to buy another job slot, and a card for each catalogue
 * recipe, split into cargo-bound and mailbox-bound groups. Build clears and refills the live list
 * on every call. Tick then walks that list between rebuilds to move the time labels and bars of
 * jobs that were still running when the cards were built. Buttons send ShopAction messages through
 * the shared StationStore, and each is built disabled while the store reports Busy.
 */
using System.Collections.Generic;
using Google.Protobuf.Collections;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// The refining plant: the player's <b>job queue</b> with its countdown timers, and the recipes that can be
    /// refined at the station.
    ///
    /// <para>An instant recipe finishes at once. A timed one runs as a <see cref="RefineJobInfo"/> of its own, so
    /// the panel leads with the queue - its progress bars and time remaining - and the recipe list beneath it.
    /// The only client clock is the one in <see cref="Tick"/>, which moves the numbers between server syncs
    /// without telling the server anything.</para>
    /// </summary>
    public class RefineryPanel
    {
        private readonly GameSession session;
        private readonly StationStore store;

        /// <summary>
        /// Cards from the most recent Build that Tick keeps counting down; entries point at
        /// elements of that build's tree.
        /// </summary>
        private readonly List<LiveJob> live = new List<LiveJob>();

        /// <summary>
        /// Kept across rebuilds, since Build never resets it; passed with a per-offer key ("slot"
        /// or "finish:" plus the job id) to every PriceUi.ServiceBuy call.
        /// </summary>
        private readonly PriceUi.Choices choices = new PriceUi.Choices();
        /// <summary>
        /// Also survives rebuilds and is shared by every PriceUi.ServiceBuy call this panel makes.
        /// </summary>
        private readonly PriceUi.Arming arming = new PriceUi.Arming();

        public RefineryPanel(GameSession session, StationStore store)
        {
            this.session = session;
            this.store = store;
        }

        public void Build(VisualElement into)
        {
            // Cleared before the early return, so after a build with no player or catalogue, Tick
            // has nothing left to update.
            live.Clear();
            PlayerState player = session.Player;
            Catalogue catalogue = session.Catalogue;
            if (player == null || catalogue == null)
            {
                return;
            }

            // The store's notice appears here only when it is non-empty and flagged for the
            // refinery.
            if (store.NoticeText.Length > 0 && store.NoticeForRefinery)
            {
                K.Notice(store.NoticeTone, store.NoticeText).Cls("mb-12").In(into);
            }

            VisualElement head = K.Box("row", "mb-8").In(into);
            K.Text(I18n.T("stationServices.refineJobsHeading"), "t-18", "t-medium").In(head);
            int ready = store.ReadyJobCount();
            if (ready > 0)
            {
                K.Badge(I18n.T("stationServices.jobsReadyTabValue", ("count", ready)), K.BadgeTone.Success)
                    .Cls("ml-12")
                    .In(head);
            }

            if (store.QueueFull)
            {
                K.Badge(I18n.T("ui.station.queueFull"), K.BadgeTone.Warning).Cls("ml-8").In(head);
            }

            // The "open of limit" counter is shown only for a positive limit; zero or less hides
            // it.
            int limit = store.JobLimit;
            if (limit > 0)
            {
                K.Spacer().In(head);
                K.Text(I18n.T("ui.prices.refine.open", ("open", player.RefineJobs.Count), ("limit", limit)), "c-muted", "t-12", "nowrap")
                    .In(head);
            }

            if (player.RefineJobs.Count == 0)
            {
                K.Text(I18n.T("ui.station.queueEmpty"), "c-2", "wrap", "mb-8").In(into);
            }
            else
            {
                VisualElement queue = K.Box("st-queue").In(into);
                foreach (RefineJobInfo job in player.RefineJobs)
                {
                    JobCard(job, player).In(queue);
                }
                K.Text(I18n.T("ui.station.queueHint"), "c-muted", "t-12", "wrap", "mt-4").In(into);
            }

            SlotOffer(into, player);

            K.Text(I18n.T("ui.station.recipes"), "t-18", "t-medium", "mt-24", "mb-12").In(into);
            if (catalogue.Recipes.Count == 0)
            {
                K.Empty(I18n.T("ui.station.recipesEmpty")).In(into);
                return;
            }

            // The mailbox count decides the layout. If every recipe goes to the mailbox, the
            // refine grid is skipped. The refine subheading appears only when both groups exist.
            // For example, with 5 recipes and 2 to the mailbox, the refine heading and 3 cards
            // come first, then the craft heading with 2 cards.
            int mailboxCount = 0;
            foreach (RecipeInfo r in catalogue.Recipes)
            {
                if (ToMailbox(r))
                {
                    mailboxCount++;
                }
            }

            if (mailboxCount < catalogue.Recipes.Count)
            {
                if (mailboxCount > 0)
                {
                    K.Text(I18n.T("ui.station.group.refine"), "c-2", "t-13", "mb-8").In(into);
                }

                VisualElement grid = K.Box("st-recipes").In(into);
                foreach (RecipeInfo recipe in catalogue.Recipes)
                {
                    if (!ToMailbox(recipe))
                    {
                        RecipeCard(recipe, player).In(grid);
                    }
                }
            }

            if (mailboxCount > 0)
            {
                K.Text(I18n.T("ui.station.group.craft"), "c-2", "t-13", "mt-12", "mb-8").In(into);
                VisualElement craft = K.Box("st-recipes").In(into);
                foreach (RecipeInfo recipe in catalogue.Recipes)
                {
                    if (ToMailbox(recipe))
                    {
                        RecipeCard(recipe, player).In(craft);
                    }
                }
            }
        }

        /// <summary>Whether the recipe's product is delivered to the mailbox instead of the cargo hold.</summary>
        private static bool ToMailbox(RecipeInfo recipe)
        {
            // A null recipe counts as cargo-bound.
            return recipe != null && recipe.Delivery == "mailbox";
        }

        /// <summary>One job: what is being made, the countdown/bar, and a <b>collect</b> once it is ready.</summary>
        private VisualElement JobCard(RefineJobInfo job, PlayerState player)
        {
            // The recipe can be null for an unknown id. The card then shows the unknown-output
            // text, and the duration falls back to 0.
            RecipeInfo recipe = store.Recipe(job.RecipeId);
            bool ready = store.IsReady(job);

            VisualElement card = K.Box("st-job", "glass").Tog("st-job--ready", ready);
            VisualElement row = K.Box("row").In(card);

            VisualElement orb = K.Box("st-orb").In(row);
            K.Icon(ready ? "check" : "flame", 18, ready ? Theme.Success : Theme.TextPrimary).In(orb);

            VisualElement info = K.Col("grow", "ml-12").In(row);
            K.Text(store.RecipeName(job.RecipeId), "t-16", "t-medium").In(info);
            K.Text(recipe != null ? Yield(recipe) : I18n.T("ui.station.outputUnknown"), "c-2", "t-13").In(info);

            Label time = K.Text(ready ? I18n.T("ui.station.ready") : Ui.Time(store.RemainingSeconds(job)), "st-job__time", "t-light").In(row);
            time.Tog("c-success", ready);

            // With a duration of 0 (or no recipe), the bar is drawn full and Tick never moves it.
            double duration = recipe != null ? recipe.DurationSeconds : 0;
            VisualElement bar = K.Box("st-bar", "mt-12").In(card);
            VisualElement fill = K.Box("st-bar__fill").In(bar);
            fill.Tog("st-bar__fill--ready", ready);
            // Fraction done is 1 minus remaining over duration. For example, 150 s left of 600
            // gives 1 - 0.25 = 0.75, a 75% bar.
            SetProgress(fill, ready || duration <= 0 ? 1 : 1 - store.RemainingSeconds(job) / duration);

            // The first matching case wins, so a running job always reads "running" even when the
            // player is away. An empty reason is what enables Collect.
            string reason = "";
            if (!ready)
            {
                reason = I18n.T("ui.station.reason.running");
            }
            else if (!player.AtStation)
            {
                reason = I18n.T("ui.station.reason.notAtStation");
            }
            else if (recipe != null && !ToMailbox(recipe) && recipe.OutputKind == "resource" &&
                player.CargoCapacity > 0 && player.CargoCapacity - GameSession.CargoUnits(player) < recipe.OutputCount)
            {
                reason = I18n.T("ui.station.reason.collectNoRoom");
            }

            VisualElement foot = K.Box("row", "mt-12").In(card);
            // For a collectable mailbox job, the delivery note takes the place of the empty reason
            // text.
            if (reason.Length == 0 && recipe != null && ToMailbox(recipe))
            {
                K.Text(I18n.T("ui.station.toMailbox"), "c-muted", "t-12", "wrap", "grow", "mr-8").In(foot);
            }
            else
            {
                K.Text(reason, ready && reason.Length > 0 ? "c-warning" : "c-muted", "t-12", "wrap", "grow", "mr-8").In(foot);
            }

            // "Working" shows only on the card whose job id matches the pending collect, not on
            // every job card.
            bool pending = store.Busy && store.PendingKind == ShopActionKind.CollectRefine && store.PendingJobId == job.Id;
            // The callback captures this local id rather than the job object.
            long jobId = job.Id;
            K.Button(I18n.T(pending ? "ui.station.working" : "stationServices.collect"), () =>
            {
                store.Send(new ShopAction { Kind = ShopActionKind.CollectRefine, RefineJobId = jobId });
            }, ready ? K.Tone.Primary : K.Tone.Secondary, K.Size.M, "package").In(foot)
                .SetEnabled(reason.Length == 0 && !store.Busy);

            // An offer to finish early is asked for only while the job is still running. It is
            // shown only when it is non-null and usable.
            ServiceOffer finish = ready ? null : PriceRules.RefineryFinish(player, job.Id);
            if (finish != null && finish.Usable)
            {
                K.Divider().Cls("mt-12").In(card);
                PriceUi.ServiceBuy(finish, player, choices, arming, "finish:" + jobId, I18n.T("ui.prices.refine.finishNow"),
                    enabled: !store.Busy, store.Touch, (PriceTag price) =>
                    {
                        ShopAction action = new ShopAction { Kind = ShopActionKind.FinishRefine, RefineJobId = jobId };
                        // A free finish is sent without a chosen price.
                        if (!finish.Free)
                        {
                            PriceRules.Choose(action, price);
                        }
                        store.Send(action);
                    }, K.Size.S, "zap").Cls("mt-8").In(card);
            }

            // Ready is recorded as it was at build time, so Tick skips cards that were already
            // finished then.
            live.Add(new LiveJob { Job = job, Duration = duration, Time = time, Fill = fill, Ready = ready });
            return card;
        }

        private void SlotOffer(VisualElement into, PlayerState player)
        {
            // With no offer returned, the slot box is left out entirely.
            ServiceOffer offer = PriceRules.RefinerySlot(player);
            if (offer == null)
            {
                return;
            }

            VisualElement box = K.Box("pr-offer", "pr-offer--wide", "mt-12").In(into);
            K.Text(I18n.T("premiumService.refine_slot"), "t-14", "t-medium", "wrap").In(box);
            K.Text(I18n.T("ui.prices.refine.slotHint"), "c-2", "t-12", "wrap", "mb-8").In(box);
            PriceUi.ServiceBuy(offer, player, choices, arming, "slot", I18n.T("ui.prices.markers.buy"),
                enabled: !store.Busy, store.Touch, (PriceTag price) =>
                {
                    ShopAction action = new ShopAction { Kind = ShopActionKind.BuyRefineSlot };
                    if (!offer.Free)
                    {
                        // As with finishing, a price is chosen only for a non-free offer.
                        PriceRules.Choose(action, price);
                    }
                    store.Send(action);
                }, K.Size.S, "plus").In(box);
        }

        /// <summary>
        /// Counts the jobs down between server syncs, and reports whether one reached zero - so the caller can fetch
        /// the fresh roster and show that the product is waiting to be collected.
        /// </summary>
        public bool Tick()
        {
            // Only jobs still running at build time are looked at. One that has since become ready
            // sets the flag but keeps its last countdown text until the caller rebuilds. The
            // result is false when the live list is empty.
            bool becameReady = false;
            foreach (LiveJob job in live)
            {
                if (job.Ready)
                {
                    continue;
                }
                if (store.IsReady(job.Job))
                {
                    becameReady = true;
                    continue;
                }

                double remaining = store.RemainingSeconds(job.Job);
                job.Time.text = Ui.Time(remaining);
                // Zero-duration jobs keep the full bar drawn at build time.
                if (job.Duration > 0)
                {
                    SetProgress(job.Fill, 1 - remaining / job.Duration);
                }
            }

            return becameReady;
        }

        private static void SetProgress(VisualElement fill, double fraction)
        {
            // Clamp01 keeps the width between 0% and 100%, even when the remaining time is
            // negative or larger than the duration.
            fill.style.width = Length.Percent(Mathf.Clamp01((float)fraction) * 100f);
        }

        private string Yield(RecipeInfo recipe)
        {
            return I18n.Number(recipe.OutputCount) + " × " + store.OutputName(recipe);
        }

        /// <summary>
        /// Sums every cargo holding with the given id, so split stacks add up. Returns 0 when none
        /// match.
        /// </summary>
        private static long Held(PlayerState player, string resourceId)
        {
            long held = 0;
            foreach (CargoHolding cargo in player.Cargo)
            {
                if (cargo.ResourceId == resourceId)
                {
                    held += cargo.Count;
                }
            }
            return held;
        }

        /// <summary>Why a recipe cannot be started or refined right now.</summary>
        private string Blocked(RecipeInfo recipe, PlayerState player, bool timed)
        {
            // Checks run in a fixed order, and the first failure is the message shown: station,
            // level, queue (timed recipes only), missing inputs, money, then cargo room (instant
            // recipes only). An empty string means the recipe can run.
            if (!player.AtStation)
            {
                return I18n.T("ui.station.reason.notAtStation");
            }
            if (recipe.MinLevel > 0 && player.Level < recipe.MinLevel)
            {
                return I18n.T("stationServices.refineMinLevel", ("level", recipe.MinLevel));
            }
            if (timed && store.QueueFull)
            {
                return I18n.T("shopResult.too_many_refine_jobs");
            }

            string missing = "";
            // The total input units, counted whether or not they are held, for the cargo check
            // below.
            long taken = 0;
            foreach (RecipeInput input in recipe.Inputs)
            {
                taken += input.Count;
                // For example, needing 5 while holding 3 leaves a shortfall of 2, listed as "2 ×
                // name". Fully held inputs add nothing to the list.
                long shortfall = input.Count - Held(player, input.ResourceId);
                if (shortfall <= 0)
                {
                    continue;
                }

                if (missing.Length > 0)
                {
                    missing += ", ";
                }
                // Every short input is gathered into one comma-separated list rather than stopping
                // at the first.
                missing += I18n.Number(shortfall) + " × " + session.NameOf(input.ResourceId);
            }
            if (missing.Length > 0)
            {
                return I18n.T("ui.station.reason.missing", ("list", missing));
            }

            if (recipe.MoneyCost > player.Money)
            {
                return I18n.T("shopResult.insufficient_funds");
            }

            // The inputs leave the cargo at once, so the output has to fit in what they free up.
            if (!timed && recipe.OutputKind == "resource" && player.CargoCapacity > 0 &&
                player.CargoCapacity - GameSession.CargoUnits(player) + taken < recipe.OutputCount)
            {
                // Reached, for example, with capacity 50, 48 units aboard, 6 input units and an
                // output of 10: 50 - 48 + 6 = 8 < 10.
                return I18n.T("shopResult.cargo_full");
            }

            return "";
        }

        private VisualElement RecipeCard(RecipeInfo recipe, PlayerState player)
        {
            // A positive duration makes the recipe a queued job; zero or less refines at once.
            bool timed = recipe.DurationSeconds > 0;
            string reason = Blocked(recipe, player, timed);
            // A level-locked recipe gets the locked style, and its reason is muted rather than
            // shown as a warning.
            bool gated = recipe.MinLevel > 0 && player.Level < recipe.MinLevel;

            VisualElement card = K.Box("st-recipe").Tog("st-recipe--locked", gated);

            VisualElement header = K.Box("row", "mb-12").In(card);
            K.Text(I18n.Def("recipes", recipe.NameKey), "t-16", "t-medium", "grow", "wrap").In(header);
            // The level badge always shows when a minimum exists; only its tone depends on whether
            // the player meets it.
            if (recipe.MinLevel > 0)
            {
                K.Badge(I18n.T("stationServices.refineMinLevel", ("level", recipe.MinLevel)), gated ? K.BadgeTone.Warning : K.BadgeTone.Neutral)
                    .Cls("ml-8")
                    .In(header);
            }

            VisualElement flow = K.Box("st-flow").In(card);

            VisualElement inputs = K.Box("st-flow__in").In(flow);
            foreach (RecipeInput input in recipe.Inputs)
            {
                long held = Held(player, input.ResourceId);
                VisualElement ingredient = K.Box("st-in").In(inputs);
                K.ResourceIcon(input.ResourceId, 28, ingredient);
                K.Text(I18n.Number(input.Count), "t-20", "t-light", "st-in__count").In(ingredient);
                VisualElement names = K.Col("grow", "st-in__label").In(ingredient);
                K.Text(session.NameOf(input.ResourceId), "t-13", "t-medium", "wrap").In(names);
                // The held count turns red when it is below the required amount for that input.
                K.Text(I18n.T("ui.station.held", ("count", I18n.Number(held))), held >= input.Count ? "c-muted" : "c-danger", "t-12", "wrap").In(names);
            }

            VisualElement arrow = K.Box("st-flow__arrow").In(flow);
            K.Icon("chevron-right", 18, Theme.TextMuted).In(arrow);

            VisualElement result = K.Box("st-flow__out").In(flow);
            K.Text(I18n.Number(recipe.OutputCount), "t-40", "t-light").In(result);
            K.Text(store.OutputName(recipe), "t-14", "t-medium", "wrap").In(result);
            K.Text(KindLabel(recipe.OutputKind, ToMailbox(recipe)), "c-muted", "t-12", "wrap").In(result);

            VisualElement foot = K.Box("row", "mt-12").In(card);
            VisualElement meta = K.Box("row", "grow", "mr-8").In(foot);
            K.Icon(timed ? "rotate-cw" : "zap", 14, Theme.TextSecondary).In(meta);
            K.Text(timed ? Ui.Time(recipe.DurationSeconds) : I18n.T("ui.station.instant"), "c-2", "t-13", "ml-8").In(meta);
            if (recipe.MoneyCost > 0)
            {
                // The price is marked affordable only when the player's money covers the cost.
                K.Price(recipe.MoneyCost, Currency.Money, player.Money >= recipe.MoneyCost).Cls("ml-12").In(meta);
            }

            // Any pending refinery action for this recipe id shows "working", whatever its kind.
            bool pending = store.Busy && StationStore.IsRefinery(store.PendingKind) && store.PendingRecipeId == recipe.Id;
            string id = recipe.Id;
            // The kind is fixed here and captured by the callback, so the server receives the
            // start or refine action that matches the recipe's duration at build time.
            ShopActionKind kind = timed ? ShopActionKind.StartRefine : ShopActionKind.Refine;
            K.Button(I18n.T(pending ? "ui.station.working" : timed ? "ui.station.startJob" : "stationServices.refine"), () =>
            {
                store.Send(new ShopAction { Kind = kind, RecipeId = id });
            }, K.Tone.Primary).In(foot).SetEnabled(reason.Length == 0 && !store.Busy);

            if (reason.Length > 0)
            {
                K.Text(reason, gated ? "c-muted" : "c-warning", "t-12", "wrap", "mt-8").In(card);
            }

            return card;
        }

        private static string KindLabel(string kind, bool toMailbox)
        {
            // Mailbox wording exists only for the three known kinds. Any other kind falls through
            // to the switch and ends up with the unknown label.
            if (toMailbox && (kind == "resource" || kind == "ammo" || kind == "module"))
            {
                return I18n.T("ui.station.kindMailbox." + kind);
            }

            switch (kind)
            {
                case "resource":
                    return I18n.T("ui.station.kind.resource");
                case "ammo":
                    return I18n.T("ui.station.kind.ammo");
                case "module":
                    return I18n.T("ui.station.kind.module");
                default:
                    return I18n.T("ui.station.kind.unknown");
            }
        }

        /// <summary>
        /// One job card the panel counts down between rebuilds: the job, its duration, and the label and bar that show it.
        /// </summary>
        private class LiveJob
        {
            /// <summary>
            /// The job as received at build time. Tick asks the store for readiness and remaining
            /// time from it, not from a fresh roster.
            /// </summary>
            public RefineJobInfo Job;
            /// <summary>
            /// The recipe's duration or 0. Tick redraws the bar only when this is positive.
            /// </summary>
            public double Duration;
            /// <summary>
            /// The countdown label Tick rewrites.
            /// </summary>
            public Label Time;
            /// <summary>
            /// The bar fill whose width Tick sets.
            /// </summary>
            public VisualElement Fill;
            /// <summary>
            /// True when the job was ready at build; Tick then skips it.
            /// </summary>
            public bool Ready;
        }
    }
}
