/*
 * Drives the part of the in-world HUD that shows the ship's energy line, running sector events,
 * the instance card, the anomaly portal prompt and handbook cards. BuildEvents creates the event
 * elements and subscribes to the event store and the session welcome. UpdateEvents is then polled:
 * it attaches those elements, expires the transient card every frame, and refreshes banners,
 * instance card and portal card at most every quarter second unless a callback clears
 * eventsRefreshAt. Store callbacks fill in the start and end card and drive a portal retry loop,
 * whose fields (retryPortalId, retryCount, retryAt, retryGaveUp) are shared with UpdatePortalRetry
 * and the portal card's status line. The handbook part polls twice a second for a card and holds
 * it back while other screens are up.
 */
using System.Collections.Generic;
using Google.Protobuf.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>In-world HUD: energy line, sector events, anomaly portals and the handbook card, painted over the scene.</summary>
    public partial class Hud
    {
        private void UpdateEnergy(PlayerState player)
        {
            // The other energy elements are used without their own null checks, so they must be
            // built together with energyLine.
            if (player == null || energyLine == null) { return; }

            EnergyModel info = session.Energy;
            // The root class is toggled only when the live flag flips, not on every frame.
            if (info.Live != energyLive)
            {
                energyLive = info.Live;
                Root.EnableInClassList("e-live", energyLive);
            }
            // Clamped because the value drives a horizontal scale and a percent position.
            float value = Mathf.Clamp01(info.Fraction);
            // A negative energyShown means nothing has been drawn yet, so the first frame snaps to
            // the value instead of easing in; after that it eases toward the target on unscaled
            // time, so the time scale does not slow it.
            float shown = energyShown < 0f ? value : HudMotion.Approach(
                energyShown, value, 14f, Time.unscaledDeltaTime, 0.002f);
            // The scale style is written only when the eased value actually moved.
            if (!Mathf.Approximately(shown, energyShown))
            {
                energyShown = shown;
                energyFill.style.scale = new StyleScale(new Scale(new Vector3(shown, 1f, 1f)));
            }
            // Passive display: the line appears only when the ship is below 0.985, so 0.99 hides
            // it and 0.98 shows it; the tick and note stay hidden.
            if (!energyLive)
            {
                // The line shows only for a ship that is at all drained.
                bool drained = value < 0.985f;
                energyLine.style.opacity = drained ? 1f : 0f;
                energyFill.style.opacity = 1f;
                energyTick.style.opacity = 0f;
                energyNote.style.opacity = 0f;
                if (energyCap != null)
                {
                    energyCap.style.opacity = drained ? 1f : 0f;
                    // The number is refreshed only while it is visible.
                    if (drained) { SetEnergyCap(Mathf.RoundToInt((float)info.Current)); }
                }
                return;
            }

            float now = Time.unscaledTime;
            bool low = info.Low;
            bool paused = info.RegenPaused;

            energyLine.style.opacity = 1f;
            energyLine.EnableInClassList("e-bar--low", low);
            // When low and motion is on, opacity pulses between 0.4 and 1.0 (0.7 ± 0.3 × sin);
            // without motion it holds at 0.85; a paused regen dims the fill to 0.6.
            energyFill.style.opacity = low
                ? (HudMotion.On ? 0.7f + 0.3f * Mathf.Sin(now * 6f) : 0.85f)
                : (paused ? 0.6f : 1f);
            // The tick moves only on a change of more than 0.002, so a steady value causes no
            // layout writes; a value of 0.5 puts it at 50%.
            if (Mathf.Abs(value - energyTickAt) > 0.002f)
            {
                energyTickAt = value;
                energyTick.style.left = Length.Percent(value * 100f);
            }
            // The tick fades out with the pause: 1.5 s left of a 3 s span gives 0.5. The PauseSpan
            // check keeps the division from running on zero.
            energyTick.style.opacity = paused && info.PauseSpan > 0 ? Mathf.Clamp01((float)(info.PauseLeft / info.PauseSpan)) : 0f;
            if (energyCap != null)
            {
                energyCap.style.opacity = 1f;
                energyCap.EnableInClassList("e-cap--low", low);
                SetEnergyCap(Mathf.RoundToInt((float)info.Current));
            }

            bool refusing = now < energyRefusedUntil;
            // A refusal shows while its deadline is ahead; the low warning yields to the range
            // note; neither shows while dead or with the build panel open.
            bool showNote = (refusing || (low && !rangeNoteOn)) && session.SelfAlive && !buildOpen;
            energyNote.style.opacity = showNote ? 1f : 0f;
            // Text and classes are left untouched while the note is hidden.
            if (!showNote) { return; }
            energyNote.EnableInClassList("e-note--refused", refusing);
            // A refusal outranks the low warning when both apply.
            energyNote.text = refusing ? energyRefusal : I18n.T("ui.energy.low");
        }

        /// <summary>
        /// Caches the last integer so the label string is rebuilt only when the rounded energy
        /// changes.
        /// </summary>
        private void SetEnergyCap(int value)
        {
            if (value == energyCapValue) { return; }
            energyCapValue = value;
            energyCap.text = I18n.T("hud.energy") + "  " + value;
        }

        // --- Sector events and anomaly portals --------------------------------------------

        /// <summary>One running event as it currently stands.</summary>
        private sealed class EventBanner
        {
            /// <summary>
            /// Key is the instance key the banner was built for; the other fields are the elements
            /// BuildBanner creates, which UpdateEventBanners rewrites on each refresh.
            /// </summary>
            public string Key;
            public VisualElement Root;
            public Label Name;
            public Label Detail;
            public VisualElement Track;
            public VisualElement Fill;
            public Label Time;
        }

        /// <summary>
        /// The banners at the top, the instance card, the event end card and the portal
        /// prompt are all entity-less store data, so they only need the store plus the
        /// welcome.
        /// </summary>
        private void BuildEvents()
        {
            // The eventsHooked flag makes a second BuildEvents reuse the existing subscriptions,
            // so handlers never fire twice per event.
            eventStore = EventStore.For(session);
            if (!eventsHooked)
            {
                eventsHooked = true;
                eventStore.EventStarted += OnEventStarted;
                eventStore.EventEnded += OnEventEnded;
                eventStore.EventRewarded += OnEventRewarded;
                eventStore.PortalAnswered += OnPortalAnswered;
                session.WelcomeReceived += OnEventsWelcome;
            }

            // The old banner objects point at elements of the previous tree, so they are dropped;
            // a zero eventsRefreshAt forces a refresh on the next update.
            evBanners.Clear();
            evBannerSignature = "";
            evCardUntil = 0f;
            eventsRefreshAt = 0f;

            // Its own strip, inserted at the head of the top bar once that exists.
            evTop = Ui.Layer("h-ev-top");

            // The instance countdown and its objective.
            evInstance = Ui.In<VisualElement>(
                Ui.Layer("h-ev-inst", "glass"), evTop);
            var instanceRow = Ui.In<VisualElement>(Ui.Layer("row"), evInstance);
            Ui.In<VisualElement>(Ui.Layer("h-pill__dot"), instanceRow).style.backgroundColor = Theme.Warning;
            evInstanceName = Ui.In<Label>(K.Text("", "t-13", "t-medium", "grow", "nowrap"), instanceRow);
            evInstanceTime = Ui.In<Label>(K.Text("", "t-20", "t-light", "ml-12"), instanceRow);
            evObjective = Ui.In<Label>(K.Text("", "t-12", "c-2", "wrap", "mt-4"), evInstance);

            // The boss row is shown only when UpdateInstanceCard finds a living NPC of rank 2 or
            // more.
            evBossRow = Ui.In<VisualElement>(Ui.Layer("mt-8"), evInstance);
            evBossName = Ui.In<Label>(K.Text("", "t-12", "t-medium", "nowrap"), evBossRow);
            var bossTrack = Ui.In<VisualElement>(Ui.Layer("h-tl"), evBossRow);
            evBossFill = Ui.In<VisualElement>(Ui.Layer("h-tl__fill"), bossTrack);
            evBossFill.style.backgroundColor = Theme.EntityHostile;
            // Registers the element with HudMotion so later Present calls reveal and hide it.
            HudMotion.Reveals(evInstance, "m-rev--top");

            // Children of evTop stack in creation order: instance card, banners, then end card.
            evBannerBox = Ui.In<VisualElement>(Ui.Layer("h-ev-list"), evTop);

            // The end card: `X has ended.` with a reward line that fills in once
            // the reward lands.
            evCard = Ui.In<VisualElement>(Ui.Layer("h-ev-card", "glass"), evTop);
            // Title, body and extra line; ShowEventCard hides body and extra when their text is
            // empty.
            evCardTitle = Ui.In<Label>(K.Text("", "t-20", "t-light", "wrap", "center-text"), evCard);
            evCardBody = Ui.In<Label>(K.Text("", "t-13", "c-2", "wrap", "center-text", "mt-4"), evCard);
            evCardExtra = Ui.In<Label>(K.Text("", "t-13", "t-medium", "wrap", "center-text", "mt-8"), evCard);
            HudMotion.Reveals(evCard, "m-rev--top");

            // The portal prompt, anchored by the world objects.
            evPortal = Ui.Layer("h-ev-portal", "glass");
            // UpdatePortalCard gives this element the place banner texture as its background, or
            // hides it.
            evPortalPlace = Ui.In<VisualElement>(Ui.Layer("map-place"), evPortal);
            var portalRow = Ui.In<VisualElement>(Ui.Layer("row"), evPortal);
            evPortalName = Ui.In<Label>(K.Text("", "t-16", "t-medium", "grow", "nowrap"), portalRow);
            // A fixed badge; only the labels around it change per portal.
            Ui.In<Label>(Ui.Cls<Label>(K.Badge(I18n.T("hudModule.instance"), K.BadgeTone.Warning), "ml-8"), portalRow);
            evPortalWindow = Ui.In<Label>(K.Text("", "t-14", "mt-4"), evPortal);
            evPortalLevel = Ui.In<Label>(K.Text("", "t-12", "wrap", "mt-8"), evPortal);
            evPortalSize = Ui.In<Label>(K.Text("", "t-12", "wrap", "mt-4"), evPortal);
            evPortalParty = Ui.In<Label>(K.Text("", "t-12", "c-2", "wrap", "mt-4"), evPortal);
            evPortalStatus = Ui.In<Label>(K.Text("", "t-13", "t-medium", "wrap", "mt-8"), evPortal);
            HudMotion.Reveals(evPortal, null);

            // Cleared here because the wrap, if any, belongs to the previous tree.
            evPortalWrap = null; // attached to the root in AttachEvents when there is no context box
        }

        private void UpdateEvents(PlayerState player)
        {
            // BuildEvents has not run yet.
            if (evTop == null) { return; }
            // Called each update but only acts while an element has no parent.
            AttachEvents();

            // These pills stay hidden on every update while this event strip is in use.
            VisualElement eventTarget = eventPill;
            if (eventTarget != null) { Ui.Show(eventTarget, false); }
            VisualElement instanceTarget = instancePill;
            if (instanceTarget != null) { Ui.Show(instanceTarget, false); }

            float now = Time.unscaledTime;
            // Looked up every frame because the retry timer below needs the current portal.
            Landmark portal = eventStore.PortalInRange();
            UpdatePortalRetry(portal, now);

            // Expiry is checked before the throttle so the card hides on time.
            if (evCardUntil > 0f && now >= evCardUntil)
            {
                evCardUntil = 0f;
                HudMotion.Present(evCard, false);
            }

            // Strings, sorts and portal lookups are not per-frame work: once a
            // quarter second is current enough for clocks and meters.
            if (now < eventsRefreshAt) { return; }
            eventsRefreshAt = now + 0.25f;

            // Server time in milliseconds, so every countdown agrees with the server's deadlines.
            long serverNow = eventStore.ServerNowMs;
            UpdateEventBanners(serverNow);
            UpdateInstanceCard(serverNow);
            UpdatePortalCard(portal, player, serverNow, now);
        }

        private void AttachEvents()
        {
            if (evTop.parent == null)
            {
                // Inserted at index 0 so the strip leads the top bar; without one it sits on the
                // root with its own class.
                if (topBox != null) { topBox.Insert(0, evTop); }
                else { Ui.In<VisualElement>(Ui.Cls<VisualElement>(evTop, "h-ev-top--own"), Root); }
            }
            if (evPortal.parent == null)
            {
                // Same for the portal prompt: head of the context box, or its own wrap on the
                // root.
                if (contextBox != null) { contextBox.Insert(0, evPortal); }
                else
                {
                    evPortalWrap = Ui.In<VisualElement>(Ui.Layer("h-ev-portal-wrap"), Root);
                    Ui.In<VisualElement>(evPortal, evPortalWrap);
                }
            }
        }

        /// <summary>
        /// A fresh welcome is a fresh stage: the end card and every retry belong to
        /// the answer the old one carried.
        /// </summary>
        private void OnEventsWelcome()
        {
            // Resetting the retry fields also clears a gave-up message; the zero refresh time
            // redraws everything on the next update.
            evCardUntil = 0f;
            HudMotion.Present(evCard, false);
            retryPortalId = "";
            retryCount = 0;
            retryGaveUp = false;
            eventsRefreshAt = 0f;
        }

        /// <summary>The stack of running events, capped at three.</summary>
        private void UpdateEventBanners(long serverNow)
        {
            var events = eventStore.Events;
            // Events past the third are not shown at all.
            int shown = Mathf.Min(events.Count, 3);

            // Rebuilt only when the set of running events changes; the countdown is
            // then just text, and the meters are fill styles.
            string signature = "";
            // For keys "a" and "b" the signature is "a|b|"; a change in membership or order
            // rebuilds, while count and time changes only rewrite text.
            for (int index = 0; index < shown; index++) { signature += events[index].InstanceKey + "|"; }
            if (signature != evBannerSignature)
            {
                evBannerSignature = signature;
                // Rebuilt in store order so evBanners[index] always matches events[index] in the
                // loop below.
                evBannerBox.Clear();
                evBanners.Clear();
                for (int index = 0; index < shown; index++)
                {
                    evBanners.Add(BuildBanner(events[index].InstanceKey));
                }
            }

            for (int index = 0; index < shown; index++)
            {
                var state = events[index];
                var banner = evBanners[index];
                string kind = eventStore.KindOf(state);

                banner.Name.text = I18n.Def("events", state.NameKey);

                // The remaining count suits a kill-N event; convoy and meteor field
                // report a destination or a hint instead.
                bool hasProgress = state.TotalCount > 0 && kind != "meteor_field" && kind != "convoy";
                string detail = "";
                if (hasProgress)
                {
                    detail = I18n.T("worldEvent.progress",
                        ("remaining", state.RemainingCount), ("total", state.TotalCount));
                }
                else if (!string.IsNullOrEmpty(state.DestinationNameKey))
                {
                    detail = I18n.T("worldEvent.destination",
                        ("name", I18n.Def("sectors", state.DestinationNameKey)));
                }
                else if (kind == "meteor_field")
                {
                    detail = I18n.T("ui.events.meteorHint");
                }
                banner.Detail.text = detail;
                Ui.Show(banner.Detail, detail.Length > 0);

                Ui.Show(banner.Track, hasProgress);
                // The meter tracks what is left: 3 remaining of 10 fills 0.3, so it shrinks as the
                // event progresses.
                if (hasProgress) { Ui.SetFill(banner.Fill, (float)state.RemainingCount / state.TotalCount); }

                // Clamped at zero so a passed end shows 0 rather than a negative time; 90,500 ms
                // ahead reads as 90.5 s.
                double remaining = System.Math.Max(0L, state.EndsAtUnixMs - serverNow) / 1000.0;
                banner.Time.text = Ui.Time(remaining);
            }
        }

        private EventBanner BuildBanner(string key)
        {
            var banner = new EventBanner { Key = key };
            // Appended to the box, so call order sets the order on screen.
            banner.Root = Ui.In<VisualElement>(Ui.Layer("h-pill", "glass"), evBannerBox);
            Ui.In<VisualElement>(Ui.Layer("h-pill__dot"), banner.Root).style.backgroundColor = Theme.Accent;
            banner.Name = Ui.In<Label>(K.Text("", "t-13", "t-medium"), banner.Root);
            banner.Detail = Ui.In<Label>(K.Text("", "t-13", "c-2", "ml-12"), banner.Root);
            banner.Track = Ui.In<VisualElement>(Ui.Layer("h-ev__track"), banner.Root);
            banner.Fill = Ui.In<VisualElement>(Ui.Layer("h-ev__fill"), banner.Track);
            banner.Time = Ui.In<Label>(K.Text("", "t-13", "c-2", "ml-12"), banner.Root);
            return banner;
        }

        private void OnEventStarted(WorldEventState state)
        {
            if (evCard == null) { return; }

            // Falls back to the name key when no definition is known; the body stays empty unless
            // a localized description exists.
            var definition = eventStore.Definition(state.EventId);
            string descriptionKey = definition != null ? definition.DescriptionKey : state.NameKey;
            string body = I18n.Has("eventDescriptions." + descriptionKey)
                ? I18n.Def("eventDescriptions", descriptionKey)
                : "";

            string hintKey = "ui.events.hint." + (definition != null ? definition.Kind : "");
            // The hint key needs a definition's kind; with none there is no hint.
            string hint = definition != null && I18n.Has(hintKey) ? I18n.T(hintKey) : "";

            // Not an end card, so a reward that arrives during these 7 seconds is not written onto
            // it.
            ShowEventCard(I18n.Def("events", state.NameKey), body, hint, isEnd: false, seconds: 7f);
        }

        private void OnEventEnded(WorldEventState last)
        {
            if (evCard == null) { return; }

            // A reward that arrived shortly before the end goes straight onto the
            // card; otherwise it joins when it lands.
            var reward = eventStore.LastReward;
            // Reward times are compared with unscaled time, so a reward up to 20 seconds old
            // counts as belonging to this end.
            string extra = reward != null && Time.unscaledTime - reward.At < 20f
                ? RewardText(reward)
                : "";
            ShowEventCard(I18n.T("worldEvent.ended", ("name", I18n.Def("events", last.NameKey))),
                          "", extra, isEnd: true, seconds: 8f);
        }

        private void OnEventRewarded(EventStore.EventReward reward)
        {
            // Filling in an end card that is still up.
            if (evCard == null || !evCardIsEnd || evCardUntil <= 0f) { return; }
            evCardExtra.text = RewardText(reward);
            Ui.Show(evCardExtra, true);
            evCardUntil = Time.unscaledTime + 8f;
        }

        private static string RewardText(EventStore.EventReward reward)
        {
            // An aborted event shows the abort line instead of money and experience.
            return reward.Aborted
                ? I18n.T("log.worldEventAborted")
                : I18n.T("log.worldEventReward",
                    ("money", I18n.Number(reward.Money)), ("xp", I18n.Number(reward.Xp)));
        }

        /// <summary>The transient card hides the lines that have nothing to say under its title.</summary>
        private void ShowEventCard(string title, string body, string extra, bool isEnd, float seconds)
        {
            evCardTitle.text = title;
            evCardBody.text = body;
            Ui.Show(evCardBody, body.Length > 0);
            evCardExtra.text = extra;
            Ui.Show(evCardExtra, extra.Length > 0);
            // OnEventRewarded reads this flag to decide whether the card may take a reward line.
            evCardIsEnd = isEnd;
            // UpdateEvents hides the card once unscaled time reaches this deadline.
            evCardUntil = Time.unscaledTime + seconds;

            HudMotion.Present(evCard, true);
        }

        /// <summary>
        /// Inside an instanced sector: the countdown, whether the boss is still up,
        /// and its hull.
        /// </summary>
        private void UpdateInstanceCard(long serverNow)
        {
            Welcome welcome = session.Welcome;
            // Shown only with a known instance close time and outside an arena.
            bool shown = welcome != null && welcome.InstanceClosesAtUnixMs > 0 && !ArenaStore.In(session);

            HudMotion.Present(evInstance, shown);
            if (!shown) { return; }

            evInstanceName.text = I18n.T("hudModule.instanceWithName", ("name", SectorName(welcome)));

            bool hasBoss = false;
            string bossName = "";
            float hullFraction = 0f;
            // The boss is the first living NPC of rank 2 or more in frame order; if there are
            // several, that order decides which.
            foreach (var entity in session.Frame)
            {
                if (entity.Kind == EntityKind.Npc && entity.NpcRank >= 2 && entity.Hull > 0)
                {
                    hasBoss = true;
                    var info = session.NpcTypeByIndex(entity.NpcType);
                    bossName = info != null ? I18n.Def("npcs", info.NameKey) : "";
                    // 300 of 1200 hull gives 0.25; a zero max hull reads as empty rather than
                    // dividing.
                    hullFraction = entity.MaxHull > 0 ? (float)entity.Hull / entity.MaxHull : 0f;
                    break;
                }
            }

            // A defeated boss overrides the countdown even while time remains.
            if (eventStore.BossDefeated)
            {
                // Cleared: say so and take the countdown out of view.
                evInstanceTime.text = "";
                evObjective.text = I18n.T("ui.events.instance.cleared");
                Ui.Show(evBossRow, false);
                return;
            }

            long msLeft = System.Math.Max(0L, welcome.InstanceClosesAtUnixMs - serverNow);
            double secondsLeft = msLeft / 1000.0;
            evInstanceTime.text = Ui.Time(secondsLeft);
            // Under two minutes the countdown turns to the warning colour, so 119.5 s is coloured
            // and 120 s is not.
            evInstanceTime.style.color = secondsLeft < 120 ? Theme.Warning : Theme.TextPrimary;

            // At zero the objective reads as closing; otherwise it names the boss when a name is
            // known.
            evObjective.text = secondsLeft <= 0
                ? I18n.T("ui.events.instance.closing")
                : (hasBoss && bossName.Length > 0
                    ? I18n.T("ui.events.instance.objectiveNamed", ("name", bossName))
                    : I18n.T("ui.events.instance.objective"));

            Ui.Show(evBossRow, hasBoss);
            if (hasBoss)
            {
                evBossName.text = bossName;
                Ui.SetFill(evBossFill, hullFraction);
            }
        }

        private void OnPortalAnswered(EventStore.PortalAttempt attempt)
        {
            Landmark inRange = eventStore.PortalInRange();
            // Retries apply only to a "sector_starting" answer for the anomaly portal still in
            // range.
            bool sectorBuilding = attempt.Reason == "sector_starting"
                                  && inRange != null && inRange.Id == attempt.PortalId
                                  && EventStore.IsAnomalyPortal(inRange);
            // Any answer but a sector still starting ends the request.
            if (!sectorBuilding)
            {
                retryPortalId = "";
                retryCount = 0;
                retryGaveUp = false;
            }
            // The anomaly is still being built: ask again shortly, but give up after
            // a handful of tries and say so.
            else if (retryCount >= PortalMaxRetries)
            {
                retryPortalId = "";
                retryGaveUp = true;
            }
            else
            {
                retryPortalId = inRange.Id;
                // The next attempt goes out 6 seconds after this answer.
                retryAt = Time.unscaledTime + 6f;
                retryCount++;
                retryGaveUp = false;
            }
            // Forces the portal card to show the new state on the next update instead of waiting
            // out the throttle.
            eventsRefreshAt = 0f;
        }

        private void UpdatePortalRetry(Landmark portal, float now)
        {
            // Idle unless a retry is pending or a gave-up message is up.
            if (retryPortalId.Length == 0 && !retryGaveUp) { return; }

            // Leaving range, dying or standing at a different portal cancels the retry and clears
            // any gave-up message.
            if (portal == null || !session.SelfAlive || (retryPortalId.Length > 0 && portal.Id != retryPortalId))
            {
                retryPortalId = "";
                retryCount = 0;
                retryGaveUp = false;
                return;
            }

            // A gave-up state only waits here for that cancel; a pending retry waits for its time.
            if (retryPortalId.Length == 0 || now < retryAt) { return; }

            // Re-armed before the send, so the answer to this attempt writes the new
            // deadline rather than being overwritten afterwards.
            retryAt = now + 12f;
            session.EnterPortal(retryPortalId);
        }

        private void UpdatePortalCard(Landmark portal, PlayerState player, long serverNow, float now)
        {
            bool anomaly = EventStore.IsAnomalyPortal(portal);
            // A return portal in an instance is recognised by the "@origin" destination.
            bool instance = !anomaly && portal != null && eventStore.InInstance && portal.DestinationSectorId == "@origin";
            HudMotion.Present(evPortal, anomaly || instance);
            if (!anomaly && !instance) { return; }

            evPortalName.text = I18n.Def("sectors", portal.NameKey);
            // "@anomaly:x" yields the role "x"; other destinations yield no place banner.
            string appearanceRole = (portal.DestinationSectorId ?? "").StartsWith("@anomaly:")
                ? portal.DestinationSectorId.Substring("@anomaly:".Length)
                : "";
            // Tries "Banners/place-x" first, then "Banners/place-anomaly.x".
            Texture2D placeBanner = appearanceRole.Length == 0 ? null
                : (Resources.Load<Texture2D>("Banners/place-" + appearanceRole)
                   ?? Resources.Load<Texture2D>("Banners/place-anomaly." + appearanceRole));
            Ui.Show(evPortalPlace, placeBanner != null);
            if (placeBanner != null) { evPortalPlace.style.backgroundImage = new StyleBackground(placeBanner); }

            if (instance)
            {
                evPortalWindow.text = I18n.T("ui.events.portal.returnTitle");
                evPortalWindow.style.color = Theme.TextPrimary;
                evPortalParty.text = I18n.T("ui.events.portal.returnNote");
                Ui.Show(evPortalParty, true);
                Ui.Show(evPortalLevel, false);
                Ui.Show(evPortalSize, false);
                Ui.Show(evPortalStatus, false);
                return;
            }

            // The window is a countdown to closing while it is open, and the local
            // opening time while it is closed. An anomaly whose window is not
            // available reads as not available rather than as a window time.
            bool unavailable = (portal.DestinationSectorId ?? "").StartsWith("@anomaly:") && !portal.WindowAvailable;
            // The window line is shown when a window time is set or the anomaly is unavailable.
            bool showWindow = portal.WindowClosesAtUnixMs != 0L || unavailable;
            Ui.Show(evPortalWindow, showWindow);
            if (unavailable)
            {
                evPortalWindow.text = I18n.T("ui.map.portalUnavailable");
                evPortalWindow.style.color = Theme.TextMuted;
            }
            else if (showWindow)
            {
                // An open window counts down to its closing time; a closed one shows the stored
                // time as a local clock time.
                evPortalWindow.text = portal.WindowActive
                    ? I18n.T("portal.anomalyOpen", ("time", Ui.Time(System.Math.Max(0L, portal.WindowClosesAtUnixMs - serverNow) / 1000.0)))
                    : I18n.T("portal.anomalyClosed", ("time", LocalClock(portal.WindowClosesAtUnixMs)));
                evPortalWindow.style.color = portal.WindowActive ? Theme.Success : Theme.TextSecondary;
            }

            // The gates the server will check are repeated in place, rather than
            // leaving the operator to discover a refusal.
            int minLevel = eventStore.KnownMinLevel(portal.Id);
            Ui.Show(evPortalLevel, minLevel > 0);
            if (minLevel > 0)
            {
                evPortalLevel.text = I18n.T("portal.minLevel", ("level", minLevel));
                evPortalLevel.style.color = player != null && player.Level < minLevel ? Theme.Danger : Theme.TextSecondary;
            }

            GroupState group = session.Group;
            // Outside a group the player counts as one, so the solo line shows.
            int members = group != null && group.InGroup ? group.Members.Count : 1;
            int required = eventStore.KnownGroupSize(portal.Id);
            Ui.Show(evPortalSize, required > 0);
            if (required > 0)
            {
                evPortalSize.text = I18n.T("portal.anomalyGroupTooSmall", ("size", required));
                evPortalSize.style.color = members < required ? Theme.Danger : Theme.TextSecondary;
            }

            // How many will be packed in together.
            evPortalParty.text = members > 1
                ? I18n.T("ui.events.portal.party", ("count", members))
                : I18n.T("ui.events.portal.solo");
            Ui.Show(evPortalParty, true);

            string status = "";
            bool statusBad = false;
            // Status precedence: a pending retry, then gave up, then a recent refusal for this
            // portal.
            if (retryPortalId == portal.Id)
            {
                // Seconds are rounded up and capped at 6, at least 1: 4.2 s left shows 5, and the
                // 12-second re-arm after a send still shows 6.
                status = I18n.T("portal.anomalyOpening")
                         + "  ·  " + I18n.T("ui.events.portal.retryIn", ("seconds", System.Math.Max(1, Mathf.CeilToInt(Mathf.Min(retryAt - now, 6f)))));
            }
            else if (retryGaveUp)
            {
                status = I18n.T("ui.events.portal.retryGaveUp");
            }
            else if (eventStore.LastPortalAttempt is { } attempt
                     && attempt.PortalId == portal.Id
                     && now - attempt.At < 12f
                     && attempt.Reason is "anomaly_closed" or "anomaly_busy" or "sector_full")
            {
                status = I18n.T("closeReason." + attempt.Reason);
                statusBad = true;
            }

            evPortalStatus.text = status;
            evPortalStatus.style.color = statusBad ? Theme.Danger : Theme.TextPrimary;
            Ui.Show(evPortalStatus, status.Length > 0);
        }

        private static string LocalClock(long unixMs)
        {
            // Uses the current local offset from UTC, rounded to whole minutes: +120 minutes turns
            // 14:30 UTC into 16:30.
            System.TimeSpan offset = System.TimeSpan.FromMinutes(
                System.Math.Round((System.DateTime.Now - System.DateTime.UtcNow).TotalMinutes));
            return System.DateTimeOffset.FromUnixTimeMilliseconds(unixMs).UtcDateTime.Add(offset).ToString("HH:mm");
        }

        // --- Handbook card ------------------------------------------------------

        // --- Dev proof surface (read by the editor walkthrough) ----------------
        public bool DevHandbookCard => hbShowing != null && hbCard.resolvedStyle.display != DisplayStyle.None;
        public int DevHandbookTips { get; private set; }

        /// <summary>What the showing card teaches, comma-joined.</summary>
        public string DevHandbookCardIds
        {
            get
            {
                // Release cards report their card id; other cards join entry ids, prefixed for
                // level cards, as in "level:5 a,b".
                if (hbShowing == null) { return ""; }
                if (hbShowing.Kind == HandbookStore.CardKind.Release) { return hbShowing.Release.CardId; }
                var ids = new List<string>();
                foreach (var entry in hbShowing.Entries) { ids.Add(entry.Id); }
                return (hbShowing.Kind == HandbookStore.CardKind.Level ? "level:" + hbShowing.Level + " " : "")
                       + string.Join(",", ids);
            }
        }

        public void DevHandbookDismiss() => CloseHandbookCard(false);

        public void DevHandbookGapOver() => app.Handbook.DevGapOver();

        public void DevHandbookShowMe()
        {
            if (hbShowing == null) { return; }
            // Taken before closing, because CloseHandbookCard clears hbShowing.
            var first = hbShowing.Entries.Count > 0 ? hbShowing.Entries[0] : null;
            CloseHandbookCard(true);
            if (first != null) { ShowHandbookPlace(first); }
        }

        private void BuildHandbook()
        {
            // On the phone HUD the card sits in pTop when that exists, otherwise on the root; it
            // starts hidden.
            hbCard = Ui.In<VisualElement>(Ui.Layer("hb-card", "glass"), phoneHud && pTop != null ? pTop : Root);
            hbBody = Ui.In<VisualElement>(Ui.Layer(), hbCard);
            Ui.Show(hbCard, false);
            hbShowing = null;
        }

        private void UpdateHandbook()
        {
            if (hbCard == null || app.Handbook == null) { return; }
            float now = Time.unscaledTime;
            // Polled twice a second, not every frame.
            if (now < hbCheckAt) { return; }
            hbCheckAt = now + 0.5f;

            // It waits out any other screen so it cannot stack with one; a card that
            // is already up steps aside while such a screen is open.
            bool defer = app.Shell.IsOpen || app.BossReport.IsOpen || app.Arena.InArena
                         || app.ArenaView.DialogOpen || BossStore.For(session).Fighting
                         || session.LogoutSecondsLeft > 0 || !session.SelfAlive;
            if (hbShowing != null)
            {
                // A card already up is only hidden and shown again; it is not replaced.
                Ui.Show(hbCard, !defer);
                return;
            }

            // The store gets the defer flag and decides whether to hand out a card.
            var card = app.Handbook.Next(defer);
            if (card == null) { return; }
            hbShowing = card;
            RenderHandbookCard(card);
            Ui.Show(hbCard, true);
            // Reported as shown only after it is rendered and visible.
            app.Handbook.Shown(card);
        }

        private void CloseHandbookCard(bool opened)
        {
            if (hbShowing == null) { return; }
            // The store learns whether the card was opened or dismissed before the field is
            // cleared and the card hidden.
            app.Handbook.Finish(hbShowing, opened);
            hbShowing = null;
            Ui.Show(hbCard, false);
        }
    }
}
