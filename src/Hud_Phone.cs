/*
 * Drives the phone-layout HUD: one rotating notice line, the vitals block, two ammo group chips
 * with their loadout sheet, and the identity pill and card. UpdatePhone calls UpdatePhoneNotice on
 * every call, then moves the top bar clear of the dock, tints the chips by firing state and hides
 * elements while the player is dead or the build view is open. The notice takes the first source
 * present, in this order: toasts, the event card, the sector pill, then a rotating list of pills
 * and event banners. Each chip remembers its last ammo id and count so that a rising count can
 * pop, and the sheet is rebuilt from session player state whenever it renders.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;
using Priviria.V1;

namespace Selbevan.Client
{
    public partial class Hud
    {
        private void UpdatePhoneNotice()
        {
            float now = Time.unscaledTime;
            // The queue head is shown, and its timer restarts whenever the head element changes.
            // The head is dropped only after 1.6 s and only when another toast is waiting, so the
            // last toast is never removed here. For example, with A shown from t=10 and B queued,
            // A is dropped at the first call after t=11.6 and B is timed from then.
            if (toasts.Count > 0)
            {
                if (toasts[0].Item1 != noticeToast)
                {
                    noticeToast = toasts[0].Item1;
                    noticeToastSince = now;
                }
                else if (toasts.Count > 1 && now - noticeToastSince > 1.6f)
                {
                    toasts.RemoveAt(0);
                    noticeToast = toasts[0].Item1;
                    noticeToastSince = now;
                }
                // A toast with ToastLine userData supplies its own dot, text and detail. Any other
                // toast is read from its classes, where the error class gives a danger dot and red
                // text, and a non-Label toast shows empty text.
                if (noticeToast.userData is ToastLine line)
                    SetNotice(line.Dot, line.Text, line.Detail, "", false);
                else
                {
                    bool erroring = noticeToast.ClassListContains("h-toast--error");
                    Color dotColor = erroring ? Theme.Danger : Theme.TextPrimary;
                    SetNotice(dotColor, noticeToast is Label toastLabel ? toastLabel.text : "",
                        "", "", erroring);
                }
                return;
            }
            // Clearing this makes the next toast count as new, so its 1.6 s timer starts fresh.
            noticeToast = null;
            // The event card and then the sector pill each take the whole notice and skip the
            // rotating list.
            if (On(evCard))
            {
                SetNotice(Theme.Accent, evCardTitle.text,
                    On(evCardExtra) ? evCardExtra.text : "", "", false);
                return;
            }
            if (On(sectorPill) && pillParts.TryGetValue(sectorPill, out var sector))
            {
                SetNotice(sector.Color, sector.Name.text, "", "", false);
                return;
            }
            // The list is rebuilt on every call in a fixed order: danger, instance and objective,
            // banners, safe, territory, bonus.
            noticeItems.Clear();
            AddPill(dangerPill);
            if (On(evInstance))
            {
                noticeItems.Add((Theme.Warning, evInstanceName.text, "", evInstanceTime.text));
                if (evObjective.text.Length > 0)
                    noticeItems.Add((Theme.Warning, evObjective.text, "", evInstanceTime.text));
            }
            foreach (var banner in evBanners)
                noticeItems.Add((Theme.Accent, banner.Name.text,
                    On(banner.Detail) ? banner.Detail.text : "", banner.Time.text));
            AddPill(safePill);
            AddPill(territoryPill);
            AddPill(bonusPill);
            // Resetting noticeShown means the next text shown after a hidden spell does not play
            // the swap pulse.
            if (noticeItems.Count == 0)
            {
                pNotice.AddToClassList("hud-hidden");
                noticeShown = null;
                return;
            }
            // The index advances at most once per 3.5 s, and the modulo keeps it in range as the
            // list grows or shrinks. For example, index 7 over 3 items shows item 1.
            if (now >= noticeSwitchAt)
            {
                noticeIndex++;
                noticeSwitchAt = now + 3.5f;
            }
            var current = noticeItems[noticeIndex % noticeItems.Count];
            SetNotice(current.Dot, current.Text, current.Detail, current.Time, false);
        }

        /// <summary>
        /// Skips pills that are hidden or have no entry in pillParts, and uses the pill's Kind text
        /// in the time column.
        /// </summary>
        private void AddPill(VisualElement pill)
        {
            if (!On(pill) || !pillParts.TryGetValue(pill, out var parts)) return;
            noticeItems.Add((parts.Color, parts.Name.text, "", parts.Kind.text));
        }

        /// <summary>Applies one notice line; a different message restarts its settle pulse.</summary>
        private void SetNotice(Color dot, string text, string detail, string time, bool error)
        {
            pNoticeDot.style.backgroundColor = dot;
            pNoticeText.text = text;
            // StyleKeyword.Null removes the inline color, so the stylesheet color applies again
            // for non-error text.
            pNoticeText.style.color = error ? Theme.Danger : new StyleColor(StyleKeyword.Null);
            pNoticeDetail.text = detail;
            Ui.Show(pNoticeDetail, detail.Length > 0);
            pNoticeTime.text = time;
            Ui.Show(pNoticeTime, time.Length > 0);
            // The pulse compares against the previous text only. A repeat of the same text, or the
            // first text after hiding, does not pulse.
            if (noticeShown != null && text != noticeShown)
                HudMotion.Pulse(pNotice, "p-notice--swap", 80);
            noticeShown = text;
            pNotice.RemoveFromClassList("hud-hidden");
        }

        private void BuildPhoneVitals()
        {
            pVitals = Ui.In<VisualElement>(Ui.Layer("p-vitals"), Root);
            hullNum = Ui.In<Label>(K.Text("", "p-vitals__num", "p-vitals__num--hull"), pVitals);
            var arcs = Ui.In<VisualElement>(Ui.Layer("p-vitals__arcs"), pVitals);
            hullGauge = Ui.In(new ArcBar(shield: false) { Color = Theme.VitalHull }, arcs);
            hullGauge.style.marginRight = 8;
            shieldGauge = Ui.In(new ArcBar(shield: true) { Color = Theme.VitalShield }, arcs);
            energyLine = Ui.In<VisualElement>(Ui.Layer("p-energy"), arcs);
            energyFill = Ui.In<VisualElement>(Ui.Layer("h-energy__fill"), energyLine);
            shieldNum = Ui.In<Label>(K.Text("", "p-vitals__num", "c-shield"), pVitals);
            pAmmo = Ui.In<VisualElement>(Ui.Layer("p-ammo"), Root);
            // Slot 0 is group 1 (crosshair) and slot 1 is group 2 (flame). group2 is a fresh local
            // on each pass, so each button's lambda keeps its own value.
            for (int g = 0; g < 2; g++)
            {
                bool group2 = g == 1;
                var chip = new Button(() => ToggleAmmoSheet(group2));
                // Dropping Unity's default button class lets the p-chip styles apply without the
                // stock button look.
                chip.RemoveFromClassList("unity-button");
                Ui.In(Ui.Cls(chip, "p-chip", "glass"), pAmmo);
                chipGlyphs[g] = Ui.In<VisualElement>(
                    K.Icon(group2 ? "flame" : "crosshair", 16, Theme.TextSecondary), chip);
                chipTiers[g] = Ui.In<Label>(K.Text("", "p-chip__tier"), chip);
                var text = Ui.In<VisualElement>(Ui.Layer("p-chip__text"), chip);
                chipNames[g] = Ui.In<Label>(K.Text("", "p-chip__name", "nowrap"), text);
                chipCounts[g] = Ui.In<Label>(K.Text("", "p-chip__count"), text);
                ammoChips[g] = chip;
            }
        }

        /// <summary>Present-time refresh of both group chips; an open picker re-renders in place.</summary>
        private void RenderAmmoChips(PlayerState player)
        {
            RenderAmmoChip(0, player.AmmoSlots1, player.ActiveAmmoSlot);
            RenderAmmoChip(1, player.AmmoSlots2, player.ActiveAmmoSlot2);
            if (On(ammoSheet))
                RenderAmmoSheet();
        }

        private void RenderAmmoChip(int g, IList<string> slots, int active)
        {
            // An active index out of range, a missing catalogue, or an unknown id all lead to the
            // "+" empty state.
            var ammo = active >= 0 && active < slots.Count && session.Catalogue != null
                ? session.Ammo(slots[active]) : null;
            if (ammo == null)
            {
                chipTiers[g].text = "+";
                chipNames[g].text = I18n.T("ui.m.ammoNone");
                chipCounts[g].text = "";
                Ui.Show(chipCounts[g], false);
                ammoChips[g].RemoveFromClassList("p-chip--out");
                // long.MinValue is the "no baseline" marker, so the first real count after this
                // never pops.
                chipShown[g] = long.MinValue;
                return;
            }
            long count = session.AmmoCount(ammo.Id);
            // The pop fires only for the same finite ammo as last time whose count grew, e.g.
            // shown 40, now 60. Switching ammo, or a falling count, shows the new number quietly.
            if (!ammo.Infinite && chipAmmo[g] == ammo.Id && chipShown[g] != long.MinValue && count > chipShown[g])
                HudMotion.Pulse(chipCounts[g], "n-pop", 110);
            chipShown[g] = ammo.Infinite ? long.MinValue : count;
            chipAmmo[g] = ammo.Id;
            chipTiers[g].text = Roman[AmmoTier(ammo)];
            chipNames[g].text = I18n.Def("ammo", ammo.NameKey);
            chipCounts[g].text = ammo.Infinite ? "∞" : I18n.Number(count);
            Ui.Show(chipCounts[g], true);
            // The out style marks finite ammo at zero or below, and infinite ammo never gets it.
            ammoChips[g].EnableInClassList("p-chip--out", !ammo.Infinite && count <= 0);
        }

        /// <summary>
        /// Horizontal scroll strip with both scrollbars hidden, so it scrolls by drag or wheel
        /// alone.
        /// </summary>
        private static ScrollView Strip(params string[] classes) => Ui.Cls(
            new ScrollView(ScrollViewMode.Horizontal)
            {
                verticalScrollerVisibility = ScrollerVisibility.Hidden,
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
            }, classes);

        /// <summary>The quick ammo loadout: the firing group's equipped items and whatever
        /// can be loaded into its empty slots.</summary>
        private void BuildAmmoSheet()
        {
            ammoSheet = HudMotion.Reveals(Ui.In<VisualElement>(
                K.Box("p-sheet", "p-ammosheet", "glass"), Root));
            var head = Ui.In<VisualElement>(K.Row(), ammoSheet);
            ammoSheetGlyph = Ui.In<VisualElement>(K.Icon("crosshair", 18, Theme.TextSecondary), head);
            ammoSheetTitle = Ui.In<Label>(K.Text("", "t-16", "t-medium", "grow", "ml-8"), head);
            Ui.In(Ui.Cls(K.IconButton("x", CloseAmmoSheet), "t-x"), head);
            ammoSheetSlots = Ui.In(Strip("p-ammosheet__strip"), ammoSheet);
            ammoSheetHint = Ui.In<Label>(K.Text("", "t-12", "c-muted", "wrap", "mt-8"), ammoSheet);
            ammoSheetAddTitle = Ui.In<Label>(K.Text("", "t-12", "c-2", "wrap", "mt-8", "mb-4"), ammoSheet);
            ammoSheetAdd = Ui.In(Strip("p-ammosheet__strip"), ammoSheet);
        }

        /// <summary>Opens the picker for a group, or toggles it closed on the same chip.</summary>
        private void ToggleAmmoSheet(bool group2)
        {
            // The same group's chip closes an open sheet, while the other chip switches the open
            // sheet to its group.
            if (On(ammoSheet) && ammoSheetGroup2 == group2)
            {
                CloseAmmoSheet();
                return;
            }
            // Before presenting the sheet, this hides the id card, closes chat, and zeroes
            // structSelected and droneFlyoutUntil.
            HudMotion.Present(idCard, false);
            if (ChatOpen) CloseChat();
            structSelected = 0;
            droneFlyoutUntil = 0;
            ammoSheetGroup2 = group2;
            HudMotion.Present(ammoSheet, true);
            RenderAmmoSheet();
        }

        private void CloseAmmoSheet()
        {
            HudMotion.Present(ammoSheet, false);
        }

        private void RenderAmmoSheet()
        {
            // Both strips are cleared first. If the player or catalogue is missing, the method
            // returns with them empty and the title left unchanged.
            ammoSheetSlots.Clear();
            ammoSheetAdd.Clear();
            var player = session.Player;
            if (player == null || session.Catalogue == null) return;
            bool group2 = ammoSheetGroup2;
            var slots = group2 ? player.AmmoSlots2 : player.AmmoSlots1;
            int active = group2 ? player.ActiveAmmoSlot2 : player.ActiveAmmoSlot;
            ammoSheetTitle.text = I18n.T(group2 ? "ui.m.ammoGroup2" : "ui.m.ammoGroup1");
            ammoSheetGlyph.style.backgroundImage = K.Art(group2 ? "flame" : "crosshair");
            int filled = 0;
            int emptyFirst = -1;
            // Slots that are empty or hold an unknown id get no tile. emptyFirst records only the
            // first truly empty slot, e.g. ["a","","b",""] gives 1, so a slot with an unknown id
            // is never offered as a target.
            for (int i = 0; i < slots.Count; i++)
            {
                var info = session.Ammo(slots[i]);
                if (string.IsNullOrEmpty(slots[i]) || info == null)
                {
                    if (emptyFirst < 0 && string.IsNullOrEmpty(slots[i])) emptyFirst = i;
                    continue;
                }
                filled++;
                int index = i;
                // held is declared before the tile because the click lambda reads it. The lambda
                // ignores the click when held.Consume() returns true, and a 500 ms hold empties
                // the slot instead of selecting it.
                HoldFlag held = null;
                var tile = Ui.In(AmmoTile(info, () =>
                {
                    if (held.Consume()) return;
                    session.SelectAmmoSlot(index, group2);
                    CloseAmmoSheet();
                }), ammoSheetSlots);
                held = Hold(tile, () => AssignSlot(index, "", group2), null, 500);
                if (i == active) tile.AddToClassList("p-tile--on");
            }
            // Show the hint only when something is loaded; otherwise it would repeat the
            // same empty state the picker row below already shows.
            Ui.Show(ammoSheetSlots, filled > 0);
            ammoSheetHint.text = filled > 0 ? I18n.T("ui.m.ammoHint") : "";
            Ui.Show(ammoSheetHint, filled > 0);
            int loadable = 0;
            // Candidates must belong to this group, not already sit in a slot, and be infinite or
            // have a positive count. loadable counts them even when no slot is free, because the
            // title below needs that count.
            foreach (var ammo in session.Catalogue.Ammo)
            {
                if (IsGroup2(ammo) != group2 || slots.Contains(ammo.Id)) continue;
                if (!ammo.Infinite && session.AmmoCount(ammo.Id) <= 0) continue;
                loadable++;
                // Every add tile targets the same first empty slot, and none are built when the
                // group is full.
                if (emptyFirst < 0) continue;
                string id = ammo.Id;
                int target = emptyFirst;
                Ui.In(AmmoTile(ammo, () => AssignSlot(target, id, group2)), ammoSheetAdd);
            }
            Ui.Show(ammoSheetAdd, loadable > 0 && emptyFirst >= 0);
            // Nothing loadable and nothing loaded shows the picker-empty text. Nothing loadable
            // with items loaded leaves the title blank and hidden. Otherwise the title reads "add"
            // when a slot is free and "full" when none is.
            ammoSheetAddTitle.text = loadable == 0
                ? (filled == 0 ? I18n.T("inventory.pickerEmpty") : "")
                : (emptyFirst >= 0 ? I18n.T("ui.m.ammoAdd") : I18n.T("ui.m.ammoFull"));
            Ui.Show(ammoSheetAddTitle, ammoSheetAddTitle.text.Length > 0);
        }

        /// <summary>One loaded-ammo tile: its glyph, name, and the count held here.</summary>
        private Button AmmoTile(AmmoInfo ammo, System.Action onClick)
        {
            var tile = new Button(onClick);
            tile.RemoveFromClassList("unity-button");
            Ui.Cls(tile, "p-tile");
            long count = session.AmmoCount(ammo.Id);
            // The tile shows the definition's icon when one resolves, and falls back to the Roman
            // tier numeral when the art key is empty.
            string art = K.DefIcon(ammo.Id, ammo.ArtKey);
            if (art.Length > 0) Ui.In(K.Icon(art, 28, Theme.TextPrimary), tile);
            else Ui.In<Label>(K.Text(Roman[AmmoTier(ammo)], "p-tile__tier"), tile);
            Ui.In<Label>(K.Text(I18n.Def("ammo", ammo.NameKey), "p-tile__name", "nowrap"), tile);
            Ui.In<Label>(K.Text(ammo.Infinite ? "∞" : I18n.Number(count), "p-tile__count"), tile);
            if (!ammo.Infinite && count <= 0) tile.AddToClassList("p-tile--out");
            return tile;
        }

        private void UpdatePhone(PlayerState player)
        {
            UpdatePhoneNotice();
            // rightEdge starts at the root width. Each visible dock side wider than 1 px pulls it
            // in to that side's left edge in root coordinates.
            float rightEdge = Root.resolvedStyle.width;
            foreach (VisualElement side in new[] { dock, dockContext })
            {
                if (side == null || side.resolvedStyle.display == DisplayStyle.None) continue;
                if (side.worldBound.width > 1f)
                    rightEdge = Mathf.Min(rightEdge, Root.WorldToLocal(side.worldBound.min).x);
            }
            // The top bar then ends 8 px short of the dock. For example, with root width 800 and
            // the dock starting at 600, right becomes 208. When rightEdge is 300 or less, the
            // previous offset stays.
            if (rightEdge > 300f && pTop != null)
                pTop.style.right = Root.resolvedStyle.width - rightEdge + 8;
            K.SetIconTint(chipGlyphs[0], session.Firing ? Theme.TextPrimary : Theme.TextSecondary);
            K.SetIconTint(chipGlyphs[1], session.Firing2 ? Theme.TextPrimary : Theme.TextSecondary);
            ammoChips[0].EnableInClassList("p-chip--firing", session.Firing);
            ammoChips[1].EnableInClassList("p-chip--firing", session.Firing2);
            // Vitals and ammo show only while alive with the build view closed. The ammo row also
            // hides at a station, and the context box hides while the sheet is open.
            bool playing = session.SelfAlive && !buildOpen;
            Ui.Show(pVitals, playing);
            Ui.Show(pAmmo, playing && !Root.ClassListContains("at-station"));
            Ui.Show(contextBox, playing && !On(ammoSheet));
            // On death, the sheet and id card are dismissed so they are not still open on respawn.
            if (!session.SelfAlive)
            {
                CloseAmmoSheet();
                HudMotion.Present(idCard, false);
            }
        }

        private void BuildIdentity()
        {
            // Phone layouts build their own identity block and skip the desktop pill and card
            // below.
            if (phoneHud)
            {
                BuildPhoneIdentity();
                return;
            }
            idPill = Ui.In<VisualElement>(K.Box("h-id", "glass"), Root);
            // Clicking the pill toggles the id card, which is created further down in this method.
            idPill.RegisterCallback<ClickEvent>(_ => HudMotion.Present(idCard, !HudMotion.Shown(idCard)));
            // The level emblem leads, then the name row, then credits / premium and the cargo fill.
            var band = Ui.In<VisualElement>(K.Box("h-lvl"), idPill);
            levelEmblem = Ui.In(new LevelEmblem(44), band);
            xpFill = Ui.In<VisualElement>(Ui.Layer("h-lvl__xpfill"),
                Ui.In<VisualElement>(Ui.Layer("h-lvl__xp"), band));
            var info = Ui.In<VisualElement>(Ui.Layer("col"), idPill);
            var nameRow = Ui.In<VisualElement>(Ui.Layer("row"), info);
            factionMark = Ui.In(new FactionMark(11), nameRow);
            nameLabel = Ui.In<Label>(K.Text("", "h-name"), nameRow);
            var rankRow = Ui.In<VisualElement>(Ui.Layer("row", "mt-4"), info);
            rankIcon = Ui.In<VisualElement>(K.Icon("chevron-up", 14, Theme.ValueCredits), rankRow);
            rankLabel = Ui.In<Label>(K.Text("", "h-rank"), rankRow);
            var wallet = Ui.In<VisualElement>(Ui.Layer("h-wallet"), idPill);
            // Wallet.Amount hands back the money and premium labels through out parameters, so
            // they can be updated later.
            Ui.In(app.Wallet.Amount(Currency.Money, 16, out moneyLabel), wallet);
            Ui.In(app.Wallet.Amount(Currency.Premium, 16, out premiumLabel), wallet);
            var hold = Ui.In<VisualElement>(Ui.Layer("h-hold"), idPill);
            var holdRow = Ui.In<VisualElement>(Ui.Layer("row"), hold);
            holdIcon = Ui.In<VisualElement>(K.Icon("package", 14, Theme.TextSecondary), holdRow);
            holdLabel = Ui.In<Label>(K.Text("0 / 0", "h-hold__num"), holdRow);
            var holdTrack = Ui.In<VisualElement>(Ui.Layer("h-hold__track"), hold);
            holdFill = Ui.In<VisualElement>(Ui.Layer("h-hold__fill"), holdTrack);
            // The card is built hidden and revealed from the top; the pill click and the phone
            // flow present it or dismiss it.
            idCard = HudMotion.Reveals(
                Ui.In<VisualElement>(K.Box("h-idcard", "glass"), Root), "m-rev--top");
            idXpBar = Ui.In(new KBar(I18n.T("account.experience"), KBar.Tone.Accent, size: 'm'), idCard);
            idXpHint = Ui.In<Label>(K.Text("", "c-muted", "t-12", "mt-4"), idCard);
            var rankLine = Ui.In<VisualElement>(K.Box("spread", "mt-18", "mb-8"), idCard);
            Ui.In<Label>(K.Text(I18n.T("account.rank"), "c-2"), rankLine);
            idRank = Ui.In<Label>(K.Text("", "t-medium"), rankLine);
            idLadder = Ui.In<VisualElement>(K.Box("h-ladder"), idCard);
            Ui.In(K.Divider(), idCard);
            idCargoBar = Ui.In(new KBar(I18n.T("hud.cargo"), KBar.Tone.Cargo, size: 'm'), idCard);
            idCargoList = Ui.In<VisualElement>(K.Box("wrap-row", "mt-8"), idCard);
        }
    }
}
