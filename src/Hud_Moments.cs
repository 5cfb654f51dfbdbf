using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// Builds and drives the in game heads up display.
    /// </summary>
    public partial class Hud
    {
        /// <summary>
        /// Fills the modal handbook card and wires its buttons. A task card offers Show me when its
        /// entry has a target or a waypoint, with Later beside it, and Got it otherwise. A level card
        /// lists its entries and offers Got it and Read, which opens the first entry. A release card
        /// lists its lines, each with Show me when it links a known entry, and offers Got it.
        /// </summary>
        private void RenderHandbookCard(HandbookStore.Card card)
        {
            hbBody.Clear();
            var row = Ui.In(Ui.Layer("row"), hbBody);
            if (card.Kind == HandbookStore.CardKind.Task)
            {
                var entry = card.Entries[0];
                Ui.In(K.Icon(K.Art(entry.Icon) != null ? entry.Icon : "book-open", 16, entry.Mandatory ? Theme.Warning : Theme.Accent), row);
                Ui.In(K.Text(HandbookStore.Title(entry), "t-16", "t-medium", "grow", "wrap", "ml-8"), row);
                Ui.In(K.Text(HandbookStore.Body(entry), "c-2", "t-13", "wrap", "mt-8", "hb-text"), hbBody);
                var buttons = Ui.In(Ui.Layer("row", "mt-12"), hbBody);
                Ui.In(K.Spacer(), buttons);
                bool movable = !string.IsNullOrEmpty(entry.Target) || !string.IsNullOrEmpty(entry.WaypointLandmarkKind);
                Ui.In(K.Button(I18n.T(movable ? "ui.handbook.later" : "ui.handbook.gotIt"), () => CloseHandbookCard(false), K.Tone.Secondary, K.Size.S), buttons);
                if (movable)
                {
                    Ui.In(Ui.Cls(K.Button(I18n.T("ui.handbook.showMe"), () =>
                    {
                        // The entry is read before closing the card so the place is shown for the
                        // card that was pressed.
                        var shown = entry;
                        CloseHandbookCard(true);
                        ShowHandbookPlace(shown);
                    }, K.Tone.Primary, K.Size.S), "ml-8"), buttons);
                }
                return;
            }
            if (card.Kind == HandbookStore.CardKind.Level)
            {
                Ui.In(K.Icon("book-open", 16, Theme.Accent), row);
                Ui.In(K.Text(I18n.T("ui.handbook.levelCard", ("level", card.Level)), "t-16", "t-medium", "grow", "wrap", "ml-8"), row);
                foreach (var entry in card.Entries)
                {
                    Ui.In(K.Text("·  " + HandbookStore.Title(entry), "c-2", "t-13", "wrap", "mt-4"), hbBody);
                }
                var buttons = Ui.In(Ui.Layer("row", "mt-12"), hbBody);
                Ui.In(K.Spacer(), buttons);
                Ui.In(K.Button(I18n.T("ui.handbook.gotIt"), () => CloseHandbookCard(false), K.Tone.Secondary, K.Size.S), buttons);
                // A level card is assumed to hold at least one entry; Read opens the first.
                var first = card.Entries[0];
                Ui.In(Ui.Cls(K.Button(I18n.T("ui.handbook.read"), () =>
                {
                    CloseHandbookCard(true);
                    OpenHandbookEntry(first.Id);
                }, K.Tone.Primary, K.Size.S), "ml-8"), buttons);
                return;
            }
            var release = card.Release;
            Ui.In(K.Icon("sparkles", 16, Theme.Accent), row);
            var text = Ui.In(Ui.Layer("grow", "ml-8"), row);
            Ui.In(K.Text(I18n.T("ui.handbook.newVersion"), "t-12", "c-muted"), text);
            Ui.In(K.Text(I18n.Def("handbookReleases", release.NameKey), "t-16", "t-medium", "wrap"), text);
            var lines = ((ScrollView)Ui.In(K.Scroll("hb-lines", "mt-8"), hbBody)).contentContainer;
            foreach (var line in release.Lines)
            {
                var lineRow = Ui.In(Ui.Layer("row", "mt-4"), lines);
                Ui.In(K.Text(I18n.Def("handbookReleases", line.NameKey), "c-2", "t-13", "wrap", "grow"), lineRow);
                // A Show me button appears only when the linked entry exists in the store now; the
                // callback looks it up again by id when pressed.
                if (!string.IsNullOrEmpty(line.EntryId) && app.Handbook.Entry(line.EntryId) != null)
                {
                    var id = line.EntryId;
                    Ui.In(Ui.Cls(K.Button(I18n.T("ui.handbook.showMe"), () =>
                    {
                        CloseHandbookCard(true);
                        app.Handbook.Open(app.Handbook.Entry(id));
                        OpenHandbookEntry(id);
                    }, K.Tone.Secondary, K.Size.S), "ml-8", "no-shrink"), lineRow);
                }
            }
            var buttons2 = Ui.In(Ui.Layer("row", "mt-12"), hbBody);
            Ui.In(K.Spacer(), buttons2);
            Ui.In(K.Button(I18n.T("ui.handbook.gotIt"), () => CloseHandbookCard(false), K.Tone.Primary, K.Size.S), buttons2);
        }

        /// <summary>
        /// Opens one entry on the handbook shell.
        /// </summary>
        private void OpenHandbookEntry(string entryId)
        {
            HandbookPage.Preselect = entryId;
            app.Shell.Open("system.handbook");
        }

        /// <summary>
        /// Shows where an entry's thing is: sets a waypoint to the nearest landmark of the entry's
        /// kind, then opens the entry's target on the shell when the shell knows it, and otherwise
        /// opens the entry itself on the handbook.
        /// </summary>
        public void ShowHandbookPlace(Priviria.V1.HandbookEntryInfo entry)
        {
            // The waypoint part needs a landmark kind and an own ship, since distances are
            // measured from it.
            if (!string.IsNullOrEmpty(entry.WaypointLandmarkKind) && session.HasSelf)
            {
                // No waypoint to a station while already inside one.
                if (entry.WaypointLandmarkKind == "station" && session.Player != null && session.Player.AtStation) { }
                else
                {
                Priviria.V1.Landmark nearest = null;
                double best = double.MaxValue;
                foreach (var lm in session.Landmarks)
                {
                    // Landmark kinds are compared by their enum name, ignoring case, against the
                    // entry's kind string.
                    if (!string.Equals(lm.Kind.ToString(), entry.WaypointLandmarkKind, System.StringComparison.OrdinalIgnoreCase)) continue;
                    var dx = lm.X - session.Self.X;
                    var dy = lm.Y - session.Self.Y;
                    // Squared distance is enough to find the nearest one, so no square root is
                    // taken.
                    var dd = dx * dx + dy * dy;
                    if (dd < best) { best = dd; nearest = lm; }
                }
                if (nearest != null)
                {
                    app.Nav.SetWaypoint(nearest.X, nearest.Y, string.IsNullOrEmpty(nearest.NameKey) ? "" : I18n.Def("sectors", nearest.NameKey));
                    ShowNotice(I18n.T("ui.handbook.waypointSet"), false);
                    // With a station waypoint set, the station target is reached by flying there,
                    // so the shell is not opened. Without a matching landmark the code falls
                    // through to the target or entry.
                    if (entry.Target.StartsWith("station")) return; // the station window is the destination
                }
                }
            }
            // The target is opened only when the shell tree knows it; otherwise the entry itself
            // is shown.
            if (!string.IsNullOrEmpty(entry.Target) && app.Shell.Tree.Find(entry.Target) != null)
            {
                app.Shell.Open(entry.Target);
                return;
            }
            OpenHandbookEntry(entry.Id);
        }

        /// <summary>
        /// A button for a refusal the handbook has a hint for, showing where to go about it. Null when
        /// the store holds no usable hint for the text; the callback runs before the place is shown.
        /// </summary>
        public Button HandbookTipButton(string refusalText, Action before = null)
        {
            if (app.Handbook == null) return null;
            var hint = app.Handbook.HintFor(refusalText);
            if (hint == null || hint.Action == Priviria.V1.HandbookHintAction.None) return null;
            var entry = app.Handbook.Entry(hint.EntryId);
            // Only the station action works without an entry, because it builds its own entry; the
            // other actions need one.
            if (hint.Action != Priviria.V1.HandbookHintAction.WaypointStation && entry == null) return null;
            // Inside a station already, pointing at it is pointless.
            if (hint.Action == Priviria.V1.HandbookHintAction.WaypointStation && session.Player != null && session.Player.AtStation)
                return null;
            return K.Button(
                hint.Action == Priviria.V1.HandbookHintAction.WaypointStation ? I18n.T("ui.handbook.tipStation")
                : hint.Action == Priviria.V1.HandbookHintAction.OpenEntry ? I18n.T("ui.handbook.tipRead")
                : I18n.T("ui.handbook.showMe"),
                () =>
                {
                    before?.Invoke();
                    if (hint.Action == Priviria.V1.HandbookHintAction.WaypointStation)
                    {
                        app.Shell.Close();
                        // The shell is closed first so the waypoint notice is seen; the built
                        // entry points at the nearest station and, on a hit, stops at the
                        // waypoint.
                        ShowHandbookPlace(new Priviria.V1.HandbookEntryInfo { Id = entry != null ? entry.Id : "", WaypointLandmarkKind = "station", Target = "station" });
                    }
                    else if (hint.Action == Priviria.V1.HandbookHintAction.OpenEntry)
                    {
                        app.Handbook.Open(entry);
                        OpenHandbookEntry(entry.Id);
                    }
                    else ShowHandbookPlace(entry);
                }, K.Tone.Secondary, K.Size.S, "book-open");
        }

        /// <summary>
        /// Adds the handbook's tip for a refusal as a toast of its own; the toast leaves when the tip
        /// is used.
        /// </summary>
        private void OfferHandbookTip(string refusalText)
        {
            if (toastBox == null) return;
            VisualElement tip = null;
            // The callback closes over the variable, which is assigned after the button exists, so
            // using the tip removes its own toast.
            var button = HandbookTipButton(refusalText, () => tip?.RemoveFromHierarchy());
            // No usable hint means no toast at all.
            if (button == null) return;
            tip = Ui.In(Ui.Layer("h-toast", "glass", "h-toast--enter", "hb-tip"), toastBox);
            tip.pickingMode = PickingMode.Position;
            Ui.In(button, tip);
            AddToast(tip, 7.0f);
            DevHandbookTips++;
        }
        /// <summary>
        /// Builds the kill cue (an icon, the kill wording and the experience gained) and the note
        /// about firing out of weapon range.
        /// </summary>
        private void BuildMoments()
        {
            killCue = HudMotion.Reveals(Ui.Layer("h-kill", "glass"), "m-rev--fade");
            // On the phone the kill cue sits directly under the target card in the top stack; on
            // the desktop it floats on the root and is placed by translate.
            if (phoneHud) pTop.Insert(pTop.IndexOf(targetCard) + 1, killCue);
            else Ui.In(killCue, Root);
            Ui.In(K.Icon("crosshair", 14, Theme.Success), killCue);
            killName = Ui.In(K.Text("", "h-kill__name", "nowrap"), killCue);
            killGain = Ui.In(K.Text("", "h-kill__gain"), killCue);
            // The note starts with opacity handling left to UpdateMoments, which sets it from
            // rangeNoteOn.
            rangeNote = Ui.In(K.Text(I18n.T("ui.range.fireHint"), "e-note", "r-note"), phoneHud ? Root : tray);
        }
        private void ResetMoments()
        {
            killPendingSince = -1f;
            killPendingXp = killShownXp = 0L;
            killPendingCount = killShownCount = 0;
            killCueUntil = 0f;
            lastTargetId = 0UL;
            lastTargetAt = -10f;
            targetOut = rangeOutFiring = rangeFireWas = rangeNoteOn = false;
            rangeHintUntil = rangeHintNextAt = 0f;
            rangeCatalogue = null;
        }

        /// <summary>
        /// Per frame work for the moments: a pending kill is shown once its target is known to be gone
        /// or the wait is up, the kill cue hides when its time runs out or the ship is lost, and the
        /// range note shows while its warning window is open.
        /// </summary>
        private void UpdateMoments()
        {
            float now = Time.unscaledTime;
            if (killPendingSince >= 0f)
            {
                // A kill counts as named only when the locked target changed away from the
                // remembered one within KillTargetMemory seconds, so a target that simply vanished
                // from the lock is taken as the one killed.
                bool named = lastTargetName.Length > 0 && lastTargetId != 0UL && session.TargetId != lastTargetId && now - lastTargetAt < KillTargetMemory;
                // Without a named target the cue still shows after KillWaitSeconds, so kills are
                // never held back indefinitely.
                if (named || now - killPendingSince >= KillWaitSeconds) ShowKill(named, now);
            }
            if (killCueUntil > 0f && (now >= killCueUntil || !session.SelfAlive))
            {
                killCueUntil = 0f;
                HudMotion.Present(killCue, false);
            }
            // The range note needs all of: the two second window still open, firing out of range
            // now, no energy refusal showing, a live ship and the build view closed.
            bool want = now < rangeHintUntil && rangeOutFiring && now >= energyRefusedUntil && session.SelfAlive && !buildOpen;
            // Opacity is written only on a change, not every frame.
            if (want != rangeNoteOn)
            {
                rangeNoteOn = want;
                rangeNote.style.opacity = want ? 1f : 0f;
            }
        }
        /// <summary>
        /// A kill of yours landed. Kills are counted and their experience summed; the first one starts
        /// the wait before the cue is shown.
        /// </summary>
        private void OnKill(Priviria.V1.LogEntry e)
        {
            // Negative amounts are clamped to zero so they never reduce the pending experience.
            killPendingXp += Math.Max(0L, e.Amount);
            killPendingCount++;
            // Only the first kill of a batch starts the wait; later kills join it without
            // extending the timer.
            if (killPendingSince < 0f) killPendingSince = Time.unscaledTime;
        }
        /// <summary>
        /// Puts the kill notice on screen: pending kills fold into the one already shown, the wording
        /// names the count, the target or neither, and the experience line shows when there is any.
        /// On the desktop a new cue is placed where the target card was, or beside the own ship when
        /// the target is not named.
        /// </summary>
        private void ShowKill(bool named, float now)
        {
            bool live = HudMotion.Shown(killCue);
            // While the cue is still on screen, new kills add to the shown count and experience
            // instead of replacing them, so a burst of kills reads as one growing notice.
            killShownCount = live ? killShownCount + killPendingCount : killPendingCount;
            killShownXp = live ? killShownXp + killPendingXp : killPendingXp;
            // Clearing the pending state here is what stops UpdateMoments from calling ShowKill
            // again on the next frame.
            killPendingSince = -1f;
            killPendingXp = 0L;
            killPendingCount = 0;
            // Forgetting the target time keeps the same remembered target from naming a later,
            // unrelated kill.
            if (named) lastTargetAt = -10f;
            killName.text = killShownCount > 1 ? I18n.T("ui.kill.many", ("count", killShownCount))
                : named ? I18n.T("ui.kill.named", ("name", lastTargetName)) : I18n.T("ui.kill.plain");
            killGain.text = killShownXp > 0 ? I18n.T("log.pickupExperience", ("count", killShownXp)) : "";
            Ui.Show(killGain, killShownXp > 0);
            // A cue that is already live keeps its place; only a fresh cue is moved, so a growing
            // notice never jumps.
            if (!phoneHud && !live)
            {
                var at = lastTargetCardAt;
                if (!named && session.HasSelf)
                {
                    // Offset of 44 right and 64 up from the own ship in HUD space, rounded to
                    // whole pixels, for example a ship at (300.4, 500.6) places the cue at (344,
                    // 437).
                    at = WorldToHud(new Vector2((float)session.Self.X, (float)session.Self.Y)) + new Vector2(44f, -64f);
                    at = new Vector2(Mathf.Round(at.x), Mathf.Round(at.y));
                }
                killCue.style.translate = new Translate(at.x, at.y);
            }
            if (phoneHud && !HudMotion.Shown(targetCard)) HudMotion.Hide(targetCard);
            killCueUntil = now + KillCueSeconds;
            HudMotion.Present(killCue, true);
            // Only a folded kill pulses the experience line, marking that the number grew.
            if (live) HudMotion.Pulse(killGain, "n-pop", 110);
            HudMotion.Pulse(phoneHud ? pAmmo : tray, "m-kill", 140);
        }

        /// <summary>
        /// Whether a completion moment for the quest is already on the tracker.
        /// </summary>
        private bool QuestMomentFor(string questId)
        {
            for (int n = 0; n < questMoments.Count; n++)
                if (questMoments[n].Id == questId) return true;
            return false;
        }

        /// <summary>
        /// A quest was completed: shows the completion banner with its rewards, or the fallback notice
        /// when the quest is unknown. When the quest was shown on the tracker, a done row fills its bar
        /// from the last shown progress, checks itself and stays for the moment's window.
        /// </summary>
        private void OnQuestCompleted(Priviria.V1.LogEntry e, string fallback)
        {
            var quest = session.Quest(e.ItemId);
            if (quest == null)
            {
                ShowNotice(fallback, false);
                return;
            }
            string name = session.QuestName(quest);
            string rewards = string.Join("  ·  ", QuestsPage.RewardLines(session, quest));
            ShowQuestBanner(name, rewards);
            // The done row needs a tracker box, no moment already running for this quest, and a
            // recorded last shown progress; the record is then removed so the row is built only
            // once.
            if (questMomentBox == null || QuestMomentFor(e.ItemId) || !questShown.TryGetValue(e.ItemId, out long last)) return;
            questShown.Remove(e.ItemId);
            // The bar starts at the last shown share, for example 3 of 4 conditions gives 75
            // percent, and zero conditions start it empty.
            float done = quest.ConditionCount > 0 ? Mathf.Clamp01((float)last / quest.ConditionCount) : 0f;
            var row = Ui.In(Ui.Layer("h-quest", "h-quest--done"), questMomentBox);
            ((VisualElement)Ui.In(K.Text(name, "h-quest__name", "shadow", "nowrap"), row)).style.color = Theme.TextPrimary;
            var track = Ui.In(Ui.Layer("h-quest__track"), row);
            var fill = Ui.In(Ui.Layer("h-quest__fill"), track);
            var check = Ui.In(Ui.Cls(K.Icon("check", 14, Theme.Success), "h-quest__check"), row);
            if (HudMotion.On)
            {
                fill.style.width = new Length(done * 100f, LengthUnit.Percent);
                check.AddToClassList("h-quest__check--pre");
                // Setting the full width a frame later lets the width change animate from the
                // starting share instead of jumping.
                fill.schedule.Execute(() => fill.style.width = new Length(100f, LengthUnit.Percent)).StartingIn(16);
                // The check loses its pre state after 190 ms, so it appears once the bar has
                // mostly filled.
                check.schedule.Execute(() => check.RemoveFromClassList("h-quest__check--pre")).StartingIn(190);
            }
            else
            {
                // With motion off the bar is simply full and the check is shown at once.
                fill.style.width = new Length(100f, LengthUnit.Percent);
            }
            questMoments.Add(new QuestMoment { Id = e.ItemId, Row = row, Until = Time.unscaledTime + QuestMomentSeconds });
            trackerDirty = true;
            UpdateTracker(session.Player);
        }

        /// <summary>
        /// Per frame moment work: rows past their time leave the tracker, and rows close to the end of
        /// their window start leaving when motion is on.
        /// </summary>
        private void TickQuestMoments()
        {
            float now = Time.unscaledTime;
            // Walking backwards keeps indexes valid while rows are removed.
            for (int n = questMoments.Count - 1; n >= 0; n--)
            {
                var moment = questMoments[n];
                if (now >= moment.Until)
                {
                    moment.Row.RemoveFromHierarchy();
                    questMoments.RemoveAt(n);
                    trackerDirty = true;
                }
                else if (!moment.Leaving && HudMotion.On && moment.Until - now <= 0.16f)
                {
                    moment.Leaving = true;
                    moment.Row.AddToClassList("h-quest--leave");
                }
            }
        }

        /// <summary>
        /// Puts the quest completion up as a toast, with the rewards line as its detail when it
        /// plausibly fits.
        /// </summary>
        private void ShowQuestBanner(string name, string rewards)
        {
            if (toastBox == null) return;
            var t = Ui.In(Ui.Layer("h-toast", "h-toast--quest", "glass", "h-toast--enter"), toastBox);
            Ui.In(Ui.Cls(K.Icon("check", 18, Theme.Success), "h-toast__check"), t);
            var col = Ui.In(Ui.Layer("h-toast__text"), t);
            Ui.In(K.Text(name, "h-toast__title", "nowrap"), col);
            Ui.In(K.Text(rewards.Length > 0 ? I18n.T("ui.quest.doneWith", ("rewards", rewards)) : I18n.T("ui.quest.done"), "h-toast__sub", "nowrap"), col);
            t.userData = new ToastLine
            {
                Text = I18n.T("ui.quest.doneNamed", ("name", name)),
                Detail = rewards.Length <= 26 ? rewards : "",
                Dot = Theme.Success,
            };
            AddToast(t, 4.5f);
        }
        /// <summary>
        /// The weapon range behind a slot, cached on its ammo so it only recomputes when the ammo in
        /// the active slot changes.
        /// </summary>
        private double ActiveRange(IList<string> slots, int active, ref string cachedAmmo, ref double cached)
        {
            var ammoType = active >= 0 && active < slots.Count ? slots[active] : "";
            // The cache key is the ammo id; an out of range slot index yields the empty id, which
            // caches a range of zero like any other.
            if (ammoType == cachedAmmo) return cached;
            cachedAmmo = ammoType;
            // Zero is cached before the lookup so unknown ammo or a weapon missing from the
            // catalogue stays at zero until the ammo changes.
            cached = 0;
            var ammo = session.Ammo(ammoType);
            if (ammo == null) return 0;
            var weapons = session.Catalogue.Weapons;
            for (int n = 0; n < weapons.Count; n++)
                if (weapons[n].Id == ammo.Weapon || weapons[n].Id == "weapon." + ammo.Weapon) { cached = Math.Max(0d, weapons[n].Range); break; }
            return cached;
        }
        /// <summary>
        /// Weapon range cues for a hostile locked target: the target card's distance takes the out of
        /// range tone when it passes the first weapon's range, and firing either weapon out of its
        /// range opens the warning for two seconds, at most once every six seconds.
        /// </summary>
        private void UpdateRange(in EntityState target, double distance)
        {
            var p = session.Player;
            double r1 = 0, r2 = 0;
            if (p != null && session.Catalogue != null && session.IsHostile(target))
            {
                // A new catalogue object invalidates both cached ammo keys, forcing ranges to be
                // looked up again against it.
                if (!ReferenceEquals(session.Catalogue, rangeCatalogue)) { rangeCatalogue = session.Catalogue; rangeAmmo1 = rangeAmmo2 = null; }
                r1 = ActiveRange(p.AmmoSlots1, p.ActiveAmmoSlot, ref rangeAmmo1, ref range1);
                r2 = ActiveRange(p.AmmoSlots2, p.ActiveAmmoSlot2, ref rangeAmmo2, ref range2);
            }
            // A range of zero means unknown or no hostile target, and never counts as out of
            // range.
            bool out1 = r1 > 0 && distance > r1;
            if (out1 != targetOut)
            {
                targetOut = out1;
                targetDistance.EnableInClassList("h-target__dist--out", out1);
                Ui.Show(targetRange, out1);
            }
            rangeOutFiring = (session.Firing && out1) || (session.Firing2 && r2 > 0 && distance > r2);
            // The warning opens only on the frame firing out of range begins, and only once six
            // seconds have passed since the last one, so holding the trigger does not retrigger
            // it.
            if (rangeOutFiring && !rangeFireWas && Time.unscaledTime >= rangeHintNextAt)
            {
                rangeHintUntil = Time.unscaledTime + 2f;
                rangeHintNextAt = Time.unscaledTime + 6f;
            }
            rangeFireWas = rangeOutFiring;
        }

        // Phone layout.

        private void BuildPhone()
        {
            BuildTracker();
            BuildIdentity();
            BuildTop();
            BuildRadar();
            BuildDock();
            BuildContext();
            BuildPhoneVitals();
            BuildEnergy();
            BuildMoments();
            BuildAbility();
            BuildDrones();
            BuildDroneBar();
            BuildEvents();
            BuildBoss();
            BuildHandbook();
            Ui.In(evPortal, pTop);
            BuildTouchControls();
            BuildChat();
            BuildBuild();
            BuildAmmoSheet();
            // The identity card is raised last so elements built after it do not cover it.
            idCard.BringToFront();
        }

        /// <summary>
        /// The identity pill in the top left: the level emblem with the experience sliver, the money
        /// wallet beside it, and beneath a hold meter. Pressing it opens or closes the identity card,
        /// which holds the name, rank, premium wallet, experience, rank ladder and cargo.
        /// </summary>
        private void BuildPhoneIdentity()
        {
            idPill = Ui.In(K.Box("p-id", "glass"), Root);
            idPill.RegisterCallback<ClickEvent>(_ =>
            {
                // The pill toggles the card; opening it closes the ammo sheet so the two never
                // show together.
                bool open = !HudMotion.Shown(idCard);
                if (open) CloseAmmoSheet();
                HudMotion.Present(idCard, open);
            });
            var level = Ui.In(Ui.Layer("p-lvl"), idPill);
            levelEmblem = Ui.In(new LevelEmblem(34f), level);
            xpFill = Ui.In(Ui.Layer("h-lvl__xpfill"), Ui.In(Ui.Layer("h-lvl__xp"), level));
            var wallet = Ui.In(Ui.Layer("row"), idPill);
            Ui.In(app.Wallet.Amount(Priviria.V1.Currency.Money, 14f, out moneyLabel, "p-id__money"), wallet);
            var hold = Ui.In(Ui.Layer("p-hold"), idPill);
            var holdRow = Ui.In(Ui.Layer("row"), hold);
            holdIcon = Ui.In(K.Icon("package", 14, Theme.TextSecondary), holdRow);
            holdLabel = Ui.In(K.Text("0 / 0", "h-hold__num"), holdRow);
            var holdTrack = Ui.In(Ui.Layer("h-hold__track"), hold);
            holdFill = Ui.In(Ui.Layer("h-hold__fill"), holdTrack);

            idCard = HudMotion.Reveals(Ui.In(K.Box("h-idcard", "glass"), Root), "m-rev--top");
            var head = Ui.In(K.Row(), idCard);
            factionMark = Ui.In(new FactionMark(12f), head);
            nameLabel = Ui.In(K.Text("", "h-name", "grow", "nowrap"), head);
            Ui.In(Ui.Cls(K.IconButton("x", () => HudMotion.Present(idCard, false)), "t-x"), head);
            var scroll = Ui.In(K.Scroll(), idCard);
            var rank = Ui.In(Ui.Layer("row"), scroll);
            rankIcon = Ui.In(K.Icon("chevron-up", 14, Theme.ValueCredits), rank);
            rankLabel = Ui.In(K.Text("", "h-rank"), rank);
            Ui.In(K.Spacer(), rank);
            Ui.In(app.Wallet.Amount(Priviria.V1.Currency.Premium, 14f, out premiumLabel, "p-id__premium"), rank);
            idXpBar = Ui.In(Ui.Cls(new KBar(I18n.T("account.experience"), KBar.Tone.Accent, true, 'm'), "mt-12"), scroll);
            idXpHint = Ui.In(K.Text("", "c-muted", "t-12", "mt-4"), scroll);
            var rankLine = Ui.In(K.Box("spread", "mt-12", "mb-8"), scroll);
            Ui.In(K.Text(I18n.T("account.rank"), "c-2"), rankLine);
            idRank = Ui.In(K.Text("", "t-medium"), rankLine);
            idLadder = Ui.In(K.Box("h-ladder"), scroll);
            Ui.In(K.Divider(), scroll);
            idCargoBar = Ui.In(new KBar(I18n.T("hud.cargo"), KBar.Tone.Cargo, true, 'm'), scroll);
            idCargoList = Ui.In(K.Box("wrap-row", "mt-8"), scroll);
        }

        /// <summary>
        /// The phone top stack with the notice pill (dot, text, detail and time), starting with no
        /// notice shown.
        /// </summary>
        private VisualElement BuildPhoneTop()
        {
            pTop = Ui.In(Ui.Layer("p-top"), Root);
            // The notice starts with the hidden class, so nothing shows until a notice is set.
            pNotice = Ui.In(Ui.Layer("p-notice", "glass", "hud-fade", "hud-hidden"), pTop);
            pNoticeDot = Ui.In(Ui.Layer("h-pill__dot"), pNotice);
            pNoticeText = Ui.In(K.Text("", "t-13", "p-notice__text"), pNotice);
            pNoticeDetail = Ui.In(K.Text("", "t-13", "c-2", "ml-12", "no-shrink"), pNotice);
            pNoticeTime = Ui.In(K.Text("", "t-13", "c-2", "ml-12", "no-shrink"), pNotice);
            // The notice state is cleared along with the rebuild, so no earlier notice refers to
            // the old elements.
            noticeToast = null;
            noticeShown = null;
            noticeIndex = 0;
            return pTop;
        }

        private static bool On(VisualElement element) => HudMotion.Shown(element);
    }
}
