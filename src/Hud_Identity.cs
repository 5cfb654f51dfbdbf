/*
 * Refreshes the pilot's name, level, rank, wallet and cargo readouts, rebuilds the objective,
 * onboarding and group tracker, and drives the top pills and the target card. The update methods
 * compare the incoming PlayerState with remembered values (known level, wallet totals, hold
 * counts, a card signature and a tracker hash), so pulses fire only on change and element trees
 * are rebuilt only when their inputs differ. BuildTracker and BuildTop create the containers that
 * UpdateTracker and UpdateTop later fill, so they must run first. UpdateTop finishes by handing
 * off to UpdateTarget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf.Collections;
using Priviria.V1;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    // The in-flight display: vitals, selection card, toasts, and the event pill.
    public partial class Hud
    {
        /// <summary>
        /// The name, faction mark and staff frame are refreshed even when player is null;
        /// everything after the null check needs a PlayerState.
        /// </summary>
        private void UpdateIdentity(PlayerState player)
        {
            var a = session.Account;
            // With no account the label is blank; otherwise the display name wins, and the
            // username is used when the display name is null or empty.
            nameLabel.text = a == null ? "" : string.IsNullOrEmpty(a.display_name) ? a.username : a.display_name;
            var f = session.Faction(session.OwnFactionId);
            // An unknown faction leaves the mark as it was rather than clearing it.
            if (f != null) factionMark.Set(f.Symbol, Theme.Token(f.ColorToken), f.Id);
            // The staff frame is on only when an identity exists for SelfId and StaffFrame.Is
            // accepts it.
            if (idPill != null)
                StaffFrame.Set(
                    idPill,
                    session.Identities.TryGetValue(session.SelfId, out var staffIdentity) && StaffFrame.Is(staffIdentity),
                    true);

            if (player == null) return;
            // Unscaled delta keeps the easing and count rolls moving regardless of Time.timeScale.
            var dt = Time.unscaledDeltaTime;

            // Level and rank are earned standing rather than spendable funds, so the emblem simply steps up.
            var span = player.NextExperience - player.LevelExperience;
            var gained = player.Experience - player.LevelExperience;
            // A maxed level shows a full bar, and a zero span shows an empty one instead of
            // dividing by zero. Example: level experience 1000, next 1500 and current 1200 give
            // 200 / 500 = 0.4.
            float xpShare = player.LevelMax ? 1f : span > 0 ? Mathf.Clamp01((float)gained / span) : 0f;
            if (player.Level != knownLevel)
            {
                levelEmblem.Set(player.Level, Theme.Accent, "");
                // While knownLevel is still 0 the first reading only sets the emblem. A later rise
                // pulses it and drops shownXp to 0 so the bar refills from empty.
                if (knownLevel > 0 && player.Level > knownLevel)
                {
                    HudMotion.Pulse(levelEmblem, "n-pop--big", 140);
                    shownXp = 0f;
                }
                knownLevel = player.Level;
            }
            // A negative shownXp means nothing has been drawn yet, so the bar snaps to the share
            // instead of easing toward it.
            shownXp = shownXp < 0f ? xpShare : HudMotion.Approach(shownXp, xpShare, 8f, dt, 0.001f);
            xpFill.style.width = Length.Percent(Mathf.Clamp01(shownXp) * 100f);

            var ranks = session.Catalogue?.Ranks;
            // Ranks are 1-based indexes into the catalogue list; a missing catalogue or an
            // out-of-range rank gives an empty name and symbol.
            var rankName = ranks != null && player.Rank >= 1 && player.Rank <= ranks.Count ? I18n.Def("ranks", ranks[player.Rank - 1].NameKey) : "";
            var rankSymbol = player.Rank >= 1 && ranks != null && player.Rank <= ranks.Count ? "rank-" + ranks[player.Rank - 1].Symbol : "";
            // The icon is reassigned only when the symbol changes. Missing art falls back to the
            // chevron tinted in the credits colour, while found art is tinted white.
            if (rankIcon != null && rankSymbol != rankIconShown)
            {
                rankIconShown = rankSymbol;
                var art = rankSymbol.Length > 0 ? K.Art(rankSymbol) : null;
                rankIcon.style.backgroundImage = art != null ? art : K.Art("chevron-up");
                K.SetIconTint(rankIcon, art != null ? Color.white : Theme.ValueCredits);
            }
            // Only rank 2 and up with a resolved name shows the PvP rank; otherwise the faction
            // name stands in, or nothing when the faction is unknown.
            rankLabel.text = player.Rank >= 2 && rankName.Length > 0
                ? I18n.T("nameplate.pvpRank", ("name", rankName))
                : f != null ? I18n.Def("factions", f.NameKey) : "";

            // A reward that only hit the wallet would be read as desync, so both totals roll and pulse when funds move.
            if (moneyCount.Step(player.Money, dt, out var creditsNow, 7f))
                moneyLabel.text = Wallet.Figures(I18n.Number(creditsNow));
            // Labels are rewritten only on frames where Step returns true, using the rolled figure
            // it outputs.
            if (premiumCount.Step(player.PremiumCurrency, dt, out var creditsPremium, 7f))
                premiumLabel.text = Wallet.Figures(I18n.Number(creditsPremium));
            // walletKnown keeps the first reading from pulsing. After that, a rise pops and a fall
            // dips each total on its own.
            if (walletKnown)
            {
                if (player.Money != knownMoney) HudMotion.Pulse(moneyLabel, player.Money > knownMoney ? "n-pop" : "n-dip", 110);
                if (player.PremiumCurrency != knownPremium) HudMotion.Pulse(premiumLabel, player.PremiumCurrency > knownPremium ? "n-pop" : "n-dip", 110);
            }
            walletKnown = true;
            knownMoney = player.Money;
            knownPremium = player.PremiumCurrency;

            // A full hold is made unmissable because the pickup response has already produced the loot.
            long hold = GameSession.CargoUnits(player);
            // Room is at least 1 so the division is defined. Example: 45 held in a capacity of 50
            // gives 0.9, accent colour; 50 held is full and shows the warning colour.
            long room = Math.Max(1L, player.CargoCapacity);
            float fill = Mathf.Clamp01((float)hold / room);
            // Full needs a positive capacity, so a ship reporting no capacity is never full, even
            // though any cargo then reads as a fill of 1.
            bool full = player.CargoCapacity > 0 && !(hold < player.CargoCapacity);
            Color warm = full ? Theme.Warning : fill >= 0.8f ? Theme.Accent : Theme.TextSecondary;
            // With motion on, a full hold's alpha swings between 0.4 and 1.0.
            if (full && HudMotion.On) warm.a = 0.7f + 0.3f * Mathf.Sin(Time.unscaledTime * 4f);
            // Text and pulse follow only a change in held units or capacity. A negative holdHeld
            // means nothing was seen yet, and only an increase pops.
            if (hold != holdHeld || player.CargoCapacity != holdRoom)
            {
                if (holdHeld >= 0L && hold > holdHeld) HudMotion.Pulse(holdLabel, "n-pop", 110);
                holdHeld = hold;
                holdRoom = player.CargoCapacity;
                holdLabel.text = player.CargoCapacity <= 0 ? hold.ToString() : hold + " / " + player.CargoCapacity;
            }
            holdLabel.style.color = fill >= 0.8f ? warm : Theme.TextPrimary;
            K.SetIconTint(holdIcon, warm);
            holdFill.style.width = Length.Percent(fill * 100f);
            holdFill.style.backgroundColor = fill >= 0.8f ? warm : Theme.TextPrimary;
            // holdWasFull makes the notice fire once per change from not full to full, not every
            // frame.
            if (full && !holdWasFull) ShowNotice(I18n.T("ui.hold.full"), false);
            holdWasFull = full;

            // The detail card below is only maintained while it is on screen.
            if (!HudMotion.Shown(idCard)) return;
            idXpBar.Set(xpShare, 1d);
            idXpBar.SetText(player.LevelMax ? I18n.T("account.levelMax") : $"{I18n.Number(player.Experience)} / {I18n.Number(player.NextExperience)}");
            // The hint shows the experience still needed for the next level, floored at zero.
            idXpHint.text = player.LevelMax ? "" : $"{I18n.T("account.level")} {player.Level + 1}: {I18n.Number(Math.Max(0L, player.NextExperience - player.Experience))}";
            idRank.text = ranks != null && ranks.Count > 0 ? $"{rankName}  ·  {player.Rank} / {ranks.Count}" : rankName;
            long used = GameSession.CargoUnits(player);
            idCargoBar.Set(used, Math.Max(1L, player.CargoCapacity));
            idCargoBar.SetText($"{used} / {player.CargoCapacity}");
            // The signature covers rank, rank count and every cargo entry. The ladder and cargo
            // list are rebuilt only when it differs, while the bars above update every time.
            var sig = new System.Text.StringBuilder().Append(player.Rank).Append('|').Append(ranks?.Count ?? 0).Append('|');
            foreach (var holding in player.Cargo) sig.Append(holding.ResourceId).Append(holding.Count).Append(',');
            if (sig.ToString() == idCardSignature) return;
            idCardSignature = sig.ToString();
            idLadder.Clear();
            // Steps before the current rank are marked done, the current one is marked now, and
            // later ones stay plain.
            for (int i = 1; i <= (ranks?.Count ?? 0); i++)
            {
                var step = Ui.In(K.Box(), idLadder);
                if (i < player.Rank) step.AddToClassList("h-ladder__done");
                else if (i == player.Rank) step.AddToClassList("h-ladder__now");
            }
            idCargoList.Clear();
            foreach (var h in player.Cargo)
            {
                // Zero or negative entries are left out. If nothing remains, the placeholder below
                // fills the empty list.
                if (h.Count <= 0) continue;
                var res = session.Resource(h.ResourceId);
                var chip = Ui.In(Ui.Layer("row", "mr-8", "mb-4"), idCargoList);
                var pip = Ui.In(K.Box("k-dot"), chip);
                if (res != null) pip.style.backgroundColor = Theme.Token(res.ColorToken);
                Ui.In(K.Text(session.NameOf(h.ResourceId), "c-2"), chip);
                Ui.In(K.Text(I18n.Number(h.Count), "t-medium", "ml-8"), chip);
            }
            if (idCargoList.childCount == 0) Ui.In(K.Text(I18n.T("cargoModule.empty"), "c-muted"), idCargoList);
        }

        // Objectives, onboarding and the group list read as one stack so they cannot collide while travelling.
        private void BuildTracker()
        {
            // questMomentBox is the tracker's first child. UpdateTracker clears from index 1
            // upward, so this box survives every rebuild.
            tracker = Ui.In(Ui.Layer("h-tracker"), Root);
            questMomentBox = Ui.In(Ui.Layer(), tracker);
            questMoments.Clear();
        }

        /// <summary>
        /// The banner is appended to the tracker. A WaitingLevel status shows the required level;
        /// otherwise the localized hint is shown when its key exists, and only the step line when
        /// it doesn't.
        /// </summary>
        private void OnboardingBanner(OnboardingState guide)
        {
            var banner = Ui.In(Ui.Layer("h-guide", "glass"), tracker);
            var step = Ui.In(Ui.Layer("row"), banner);
            Ui.In(K.Icon("compass", 14f, Theme.Accent), step);
            Ui.In(K.Text(I18n.T("onboardingHint.step", ("step", guide.Step), ("total", guide.Total)), "h-guide__step"), step);
            var hintKey = "onboardingHint." + guide.Code;
            var text = guide.Status == OnboardingStatus.WaitingLevel ? I18n.T("onboardingHint.waitingLevel", ("level", guide.MinLevel))
                     : I18n.Has(hintKey) ? I18n.T(hintKey) : "";
            if (text.Length > 0) Ui.In(K.Text(text, "h-guide__text", "wrap"), banner);
        }

        private void UpdateTracker(PlayerState player)
        {
            // The tracker hides while the identity card is open, so the two never show together.
            Ui.Show(tracker, !HudMotion.Shown(idCard));
            if (player == null || session.Catalogue == null) return;
            if (questMoments.Count > 0) TickQuestMoments();

            // The hash folds in quest ids, progress and tracked flags, group names with online and
            // leader flags, and the onboarding code, step, status and locale. Any change to these,
            // or trackerDirty, triggers a rebuild.
            int hash = 17;
            foreach (var q in player.ActiveQuests) hash = (hash * 31 + (q.QuestId ?? "").GetHashCode()) * 31 + q.Progress.GetHashCode() + (q.Tracked ? 1 : 0);
            var group = session.Group;
            if (group != null && group.InGroup)
                foreach (var gm in group.Members) hash = (hash * 31 + (gm.DisplayName ?? "").GetHashCode()) * 31 + (gm.Online ? 2 : 0) + (gm.IsLeader ? 1 : 0);
            var guide = player.Onboarding;
            if (guide != null)
                hash = ((hash * 31 + (guide.Code ?? "").GetHashCode()) * 31 + guide.Step) * 31 + (int)guide.Status + I18n.Locale.GetHashCode();
            if (trackerDirty || hash != trackerHash)
            {
                trackerDirty = false;
                trackerHash = hash;
                // Removing from the end down to index 1 keeps questMomentBox at index 0.
                for (int i = tracker.childCount - 1; i >= 1; i--) tracker.RemoveAt(i);
                mateRows.Clear();

                // Tracked objectives sort first, since those are the ones the player is working on right now.
                var shownQuests = new List<ActiveQuest>(player.ActiveQuests);
                // Descending comparison puts tracked quests (true) ahead of untracked ones.
                shownQuests.Sort((a, b) => b.Tracked.CompareTo(a.Tracked));
                // The cap counts quest moments already showing, so with two moments on a phone no
                // quest cards are added.
                int capIn = phoneHud ? 2 : 3;
                int used = questMoments.Count;
                if (guide != null)
                {
                    OnboardingBanner(guide);
                    // During onboarding only the guide's quest is kept, and capIn allows exactly
                    // one card beyond the moments.
                    shownQuests.RemoveAll(q => q.QuestId != guide.QuestId);
                    capIn = used + 1;
                }
                for (int i = 0; i < shownQuests.Count && used < capIn; i++)
                {
                    var aq = shownQuests[i];
                    var q = session.Quest(aq.QuestId);
                    // Quests missing from the catalogue or currently shown as a moment are skipped
                    // and don't count toward the cap.
                    if (q == null || QuestMomentFor(aq.QuestId)) continue;
                    used++;
                    // Progress is clamped to the condition count. Example: progress 7 of 5 shows 5
                    // / 5 at 100 percent.
                    long got = Math.Min(aq.Progress, q.ConditionCount);
                    var card = Ui.In(Ui.Layer("h-quest"), tracker);
                    var titleLabel = Ui.In(K.Text(session.QuestName(q), "h-quest__name", "shadow", "nowrap"), card);
                    if (aq.Tracked) titleLabel.style.color = Theme.TextPrimary;
                    titleLabel.pickingMode = PickingMode.Position;
                    titleLabel.RegisterCallback<ClickEvent>(evt => { evt.StopPropagation(); app.Shell.Open("missions.quests"); });
                    var track = Ui.In(Ui.Layer("h-quest__track"), card);
                    var fill = Ui.In(Ui.Layer("h-quest__fill"), track);
                    float share = q.ConditionCount > 0 ? 100f * got / q.ConditionCount : 0f;
                    var tally = Ui.In(K.Text($"{got} / {q.ConditionCount}", "h-quest__num", "shadow"), card);
                    // The bar animates only when an earlier value was recorded, progress grew and
                    // motion is on. It starts at the old width and gets the new one 16 ms later.
                    bool bar = questShown.TryGetValue(aq.QuestId, out var was) && got > was && HudMotion.On;
                    questShown[aq.QuestId] = got;
                    if (bar)
                    {
                        fill.style.width = Length.Percent(q.ConditionCount > 0 ? 100f * was / q.ConditionCount : 0f);
                        fill.schedule.Execute(() => fill.style.width = Length.Percent(share)).StartingIn(16);
                        tally.schedule.Execute(() => HudMotion.Pulse(tally, "n-pop", 110)).StartingIn(16);
                    }
                    else fill.style.width = Length.Percent(share);
                }
                if (group != null && group.InGroup)
                    foreach (var m in group.Members)
                    {
                        // The player's own entry is matched by display name and left out.
                        if (session.Account != null && m.DisplayName == session.Account.display_name) continue;
                        var row = Ui.In(Ui.Layer("h-mate"), tracker);
                        Ui.In(K.Icon(m.IsLeader ? "chevron-up" : "users", 12f, m.Online ? Theme.TextSecondary : Theme.TextMuted), row);
                        Ui.In(K.Text(m.Level > 0 ? m.DisplayName + "  " + m.Level : m.DisplayName, "h-mate__name", "shadow", "nowrap"), row);
                        var bars = Ui.In(Ui.Layer("h-mate__bars"), row);
                        var shieldTray = Ui.In(Ui.Layer("h-mate__bar"), bars);
                        var shieldFill = Ui.In(Ui.Layer("h-mate__fill"), shieldTray);
                        shieldFill.style.backgroundColor = Theme.VitalShield;
                        var hullFill = Ui.In(Ui.Layer("h-mate__fill"), Ui.In(Ui.Layer("h-mate__bar"), bars));
                        var range = Ui.In(K.Text("", "h-quest__num", "shadow"), row);
                        // mateRows keeps the new fill and range elements so the loop below can
                        // update them on every call without rebuilding.
                        mateRows.Add((m, shieldFill, hullFill, range));
                    }
            }

            // Frame refreshes patch rows in place because the tracker can outlast several frames.
            foreach (var (info, sh, hp, range) in mateRows)
            {
                // Group data is the fallback. A live frame entity with the same nonzero id
                // overrides position and vitals and sets seen.
                double gx = info.X, gy = info.Y;
                int hull = info.Hull, hullMax = info.MaxHull, shield = info.Shield, shieldMax = info.MaxShield;
                bool seen = false;
                foreach (var f in session.Frame)
                    if (info.EntityId != 0 && f.Id == info.EntityId)
                    {
                        seen = true;
                        gx = f.X; gy = f.Y;
                        hull = f.Hull; hullMax = f.MaxHull;
                        shield = f.Shield; shieldMax = f.MaxShield;
                    }
                float share = hullMax > 0 ? Mathf.Clamp01((float)hull / hullMax) : 0f;
                hp.style.width = Length.Percent(share * 100f);
                hp.style.backgroundColor = Theme.HullColor(share);
                sh.style.width = Length.Percent(shieldMax > 0 ? 100f * shield / shieldMax : 0f);
                if (!info.Online) range.text = I18n.T("group.offline");
                else if (session.HasSelf)
                {
                    double dx = gx - session.Self.X, dy = gy - session.Self.Y;
                    // A distance taken from group data rather than a live entity is prefixed with
                    // an approximation mark. Example: dx 300 and dy 400 give "500 m".
                    range.text = (seen ? "" : "≈ ") + ((int)Math.Sqrt(dx * dx + dy * dy)) + " m";
                }
            }
        }

        // Hazard warnings stack along the top.
        private void BuildTop()
        {
            // On desktop topBox goes straight into Root. On phones the target card is parented to
            // whatever BuildPhoneTop returns.
            topBox = Ui.Layer("h-top");
            var toastParent = Root;
            if (phoneHud) toastParent = BuildPhoneTop();
            else Ui.In(topBox, Root);
            // Pills enter topBox in creation order: event, instance, danger, safe, then sector.
            eventPill = Pill(out eventText, out eventTime, Theme.Accent);
            instancePill = Pill(out instanceText, out _, Theme.Warning);
            dangerPill = Pill(out var danger, out _, Theme.Danger);
            danger.text = I18n.T("dangerZone.warning");
            safePill = Pill(out var safe, out _, Theme.Success);
            sectorPill = Pill(out sectorPillText, out _, Theme.Success);
            safe.text = I18n.T("protectionZone.notice");

            toastBox = Ui.In(Ui.Layer(), topBox);
            toastBox.style.alignItems = Align.Center;

            // The card ignores picking so it never swallows clicks, though its action button is
            // still added inside it.
            targetCard = HudMotion.Reveals(Ui.In(K.Box("h-target", "glass"), toastParent), "m-rev--fade");
            targetCard.pickingMode = PickingMode.Ignore;
            var headRow = Ui.In(K.Box("spread"), targetCard);
            targetName = Ui.In(K.Text("", "h-target__name", "nowrap"), headRow);
            targetDistance = Ui.In(K.Text("", "c-2", "t-12", "ml-8", "no-shrink"), headRow);
            targetRange = Ui.In(K.Text(I18n.T("ui.range.out"), "h-target__out"), targetCard);
            Ui.Show(targetRange, false);
            targetShieldBar = Ui.In(K.Box("h-tl"), targetCard);
            targetShieldFill = Ui.In(K.Box("h-tl__fill"), targetShieldBar);
            targetShieldFill.style.backgroundColor = Theme.VitalShield;
            var hullBar = Ui.In(K.Box("h-tl"), targetCard);
            targetHullFill = Ui.In(K.Box("h-tl__fill"), hullBar);
            targetActions = Ui.In(K.Box("row", "mt-8"), targetCard);
            Ui.In(K.Button(I18n.T("ui.player.title"), () =>
            {
                // The profile opens only if an identity is known for the current target.
                if (session.Identities.TryGetValue(session.TargetId, out var ident)) app.Players.Open(ident.Name);
            }, K.Tone.Secondary, SelbevanApp.Touch ? K.Size.M : K.Size.S, "user-round"), targetActions);
        }

        /// <summary>
        /// Each pill goes into topBox, and its labels and dot colour are recorded in pillParts
        /// under the pill.
        /// </summary>
        private VisualElement Pill(out Label text, out Label time, Color dot)
        {
            var pill = HudMotion.Reveals(Ui.In(K.Box("h-pill", "glass"), topBox), "m-rev--top");
            pill.pickingMode = PickingMode.Ignore;
            Ui.In(K.Box("h-pill__dot"), pill).style.backgroundColor = dot;
            text = Ui.In(K.Text("", "t-13"), pill);
            time = Ui.In(K.Text("", "c-2", "t-13", "ml-12"), pill);
            pillParts[pill] = (text, time, dot);
            return pill;
        }

        private void UpdateTop()
        {
            var ev = session.WorldEvent;
            bool on = ev != null && ev.Active;
            Ui.Show(eventPill, on);
            if (on)
            {
                string prog = ev.TotalCount > 0 ? "  ·  " + I18n.T("worldEvent.progress", ("remaining", ev.RemainingCount), ("total", ev.TotalCount))
                         : !string.IsNullOrEmpty(ev.DestinationNameKey) ? "  ·  " + I18n.T("worldEvent.destination", ("name", I18n.Def("sectors", ev.DestinationNameKey))) : "";
                eventText.text = I18n.Def("events", ev.NameKey) + prog;
                // Remaining time is the end timestamp minus now, in seconds. Example: an end
                // 90,000 ms away gives 90.0.
                eventTime.text = Ui.Time((ev.EndsAtUnixMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000.0);
            }

            var wel = session.Welcome;
            // The instance pill stays hidden inside an arena, even when a closing time is set.
            bool inInstance = wel != null && wel.InstanceClosesAtUnixMs > 0 && !ArenaStore.In(session);
            Ui.Show(instancePill, inInstance);
            if (inInstance)
            {
                double closing = (wel.InstanceClosesAtUnixMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000.0;
                instanceText.text = I18n.T("hudModule.instanceWithName", ("name", SectorName(wel))) + "  ·  " + Ui.Time(closing);
                // The countdown turns to the warning colour under two minutes.
                instanceText.style.color = closing < 120 ? Theme.Warning : Theme.TextPrimary;
            }

            var selfP = session.Player;
            // The notice reads once on arrival; the earned safe zone is announced instead where one covers the ship.
            if (wel != null && wel.SectorId != sectorPillFor)
            {
                // On entering a new sector, a safe sector shows a 9-second notice. Leaving a safe
                // sector for an unsafe one shows a 7-second notice, except on the first sector
                // seen, when sectorPillFor is still empty.
                bool was = sectorPillSafe;
                bool first = sectorPillFor.Length == 0;
                sectorPillFor = wel.SectorId;
                sectorPillSafe = wel.SafeSector;
                if (wel.SafeSector)
                {
                    sectorPillText.text = I18n.T("ui.sector.safe");
                    sectorPillUntil = Time.unscaledTime + 9f;
                }
                else if (was && !first)
                {
                    sectorPillText.text = I18n.T("ui.sector.unsafe");
                    sectorPillUntil = Time.unscaledTime + 7f;
                }
                else sectorPillUntil = 0f;
            }
            // Priority is the danger pill, then an earned event card, then the sector notice, and
            // the protection-zone pill only when none of those apply.
            bool danger = selfP != null && selfP.InDangerZone;
            bool earned = evCardUntil > 0f && Time.unscaledTime < evCardUntil;
            bool showSector = !danger && !earned && Time.unscaledTime < sectorPillUntil;
            HudMotion.Present(dangerPill, danger);
            HudMotion.Present(sectorPill, showSector);
            HudMotion.Present(safePill, !danger && !earned && !showSector && selfP != null && selfP.InProtectionZone);

            // Target card refresh happens after the pills each time the top is updated.
            UpdateTarget();
        }
    }
}
