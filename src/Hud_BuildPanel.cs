using System;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    public partial class Hud
    {
        // An equipped ability's term card, anchored above its orb: what it is and what it costs (I18n.Def resolves the catalogue's effect key). Shown while held — hover on desktop, press on the handheld.
        private void UpdateAbilityTip(PlayerState player, AbilityInfo info, bool equipped, bool cooling, bool running)
        {
            // Hover or hold shows the card. While held on touch it anchors to the touch orb;
            // otherwise it anchors to the desktop orb.
            bool shown = abilityHover || abilityHeld;
            abilityTipAnchor = abilityHeld && touchOrb != null ? touchOrb.Orb : abilityOrb;
            if (abilityTipAnchor == null)
                shown = false;       // nowhere to anchor
            HudMotion.Present(abilityTip, shown);
            if (!shown)
                return;
            if (!equipped)
            {
                abilityTipName.text = I18n.T("ability.none");
                abilityTipEffect.text = I18n.T("ui.flight.abilityEmptyHint");
                abilityTipFacts.text = "";
                abilityTipState.text = "";
            }
            else if (info == null)
            {
                abilityTipName.text = I18n.T("ability.hudLabel");
                abilityTipEffect.text = I18n.T("ui.flight.abilityEffectUnknown");
                abilityTipFacts.text = "";
                abilityTipState.text = "";
            }
            else
            {
                abilityTipName.text = I18n.Def("abilities", info.NameKey);
                string effect = I18n.Def("abilityEffects", info.EffectKey);
                // A missing translation comes back as the key itself, so an empty key or an echoed
                // key both count as "no description".
                abilityTipEffect.text = string.IsNullOrEmpty(info.EffectKey) || effect == info.EffectKey
                    ? I18n.T("ui.flight.abilityEffectUnknown") : effect;
                // The hold ability is compared by reference with the session's boost ability. Only
                // that one shows a drain per second; every other ability shows a one-off cost, a
                // cooldown and a duration.
                bool hold = info == session.HoldAbility;   // only the boost key draws continuous energy
                double drain = hold ? EnergyRules.BoostDrainPerSecond(info) : 0.0;
                string facts = hold
                    ? string.Join("  ·  ", new[] {
                        TouchControlsActive ? "" : I18n.T("ui.energy.holdKey", ("key", "R")),
                        drain > 0 ? I18n.T("ui.energy.drain", ("energy", Seconds(drain))) : "" }.Where(t => t.Length > 0))
                    : (TouchControlsActive
                        ? I18n.T("ui.m.abilityEnergy", ("energy", Mathf.CeilToInt((float)EffectiveCost(info))))
                        : I18n.T("ability.hint", ("key", "R"), ("energy", Mathf.CeilToInt((float)EffectiveCost(info)))));
                if (!hold)
                {
                    facts += "  ·  " + I18n.T("ui.flight.abilityCooldown", ("seconds", Seconds(EffectiveCooldown(info))));
                    facts += "  ·  " + (info.DurationSeconds > 0
                        ? I18n.T("ui.flight.abilityDuration", ("seconds", Seconds(info.DurationSeconds)))
                        : I18n.T("ui.flight.abilityInstant"));
                }
                // This is shown only when the ability names a resource and spends at least one.
                // Held counts are summed over every cargo stack of that resource, so split stacks
                // add up; with no player it reads 0.
                if (!string.IsNullOrEmpty(info.ConsumesResourceId) && info.ConsumesCount > 0)
                {
                    // What a use spends out of cargo, and how much is left to spend.
                    long held = 0L;
                    if (session.Player != null)
                        foreach (CargoHolding h in session.Player.Cargo)
                            if (h.ResourceId == info.ConsumesResourceId)
                                held += h.Count;
                    facts += "  ·  " + I18n.T("ui.ability.consumesHeld",
                        ("item", I18n.Number(info.ConsumesCount) + " × " + session.NameOf(info.ConsumesResourceId)),
                        ("held", I18n.Number(held)));
                }
                abilityTipFacts.text = facts;
                // The order matters: an active boost wins over a running effect, which wins over a
                // cooldown. Only then does the card read "ready".
                abilityTipState.text = hold && session.Boosting ? I18n.T("ui.energy.boosting")
                    : running ? I18n.T("ui.flight.abilityActive", ("seconds", Mathf.CeilToInt((float)abilityEffectLeft)))
                    : cooling ? I18n.T("ability.cooldownRemaining", ("seconds", Mathf.CeilToInt((float)abilityCooldownLeft)))
                    : I18n.T("ability.ready");
            }
            // Empty lines are hidden so the card collapses instead of leaving blank rows.
            Ui.Show(abilityTipFacts, abilityTipFacts.text.Length > 0);
            Ui.Show(abilityTipState, abilityTipState.text.Length > 0);
            Rect ob = abilityTipAnchor.worldBound, pr = Root.worldBound;
            float tw = abilityTip.resolvedStyle.width, rw = Root.resolvedStyle.width, rh = Root.resolvedStyle.height;
            // Before the first layout pass the resolved sizes are NaN; skip positioning rather
            // than write NaN into the style, and try again next frame.
            if (float.IsNaN(ob.x) || float.IsNaN(tw) || float.IsNaN(rw) || float.IsNaN(rh) || float.IsNaN(pr.x))
                return;
            // Centres the card on the anchor, then clamps it to a 16-unit margin on both sides.
            // Max(16, …) keeps the range valid when the card is wider than the root; the card then
            // pins at the left margin instead of Clamp getting an inverted range. Example: root
            // 400, card 200, orb centre at 390 gives 290, clamped to 184.
            abilityTip.style.left = Mathf.Clamp(ob.center.x - pr.xMin - tw / 2f, 16f, Mathf.Max(16f, rw - tw - 16f));
            // Measured from the bottom so the card sits 16 units above the orb's top edge however
            // tall its text grows. Example: root height 800, orb top at 700 gives bottom = 116.
            abilityTip.style.bottom = rh - (ob.yMin - pr.yMin) + 16f;
        }

        // Whole seconds plainly, otherwise one decimal in the player's locale.
        private static string Seconds(double seconds)
            => Math.Abs(seconds - Math.Round(seconds)) < 0.05 ? ((long)Math.Round(seconds)).ToString()
                : seconds.ToString("0.0", I18n.Locale == "de" ? CultureInfo.GetCultureInfo("de-DE") : CultureInfo.InvariantCulture);

        // Cooldown and energy cost after the player's own reductions.
        private double EffectiveCooldown(AbilityInfo info)
            => info.CooldownSeconds * (1.0 - Mathf.Clamp01((float)(session.Player?.AbilityCooldownReduction ?? 0.0)));
        /// <summary>
        /// Same rule as the cooldown, applied to the energy cost.
        /// </summary>
        private double EffectiveCost(AbilityInfo info)
            => info.EnergyCost * (1.0 - Mathf.Clamp01((float)(session.Player?.AbilityEnergyCostReduction ?? 0.0)));

        // The boss panel and its respawn countdown, at the top of the event column; both hidden until needed.
        private void BuildBoss()
        {
            bossStore = BossStore.For(session);
            // The handler is attached only once. The panel can be rebuilt many times, and
            // attaching again would deliver every boss event more than once.
            if (!bossHooked)
            {
                bossHooked = true;
                bossStore.Happened += OnBossEvent;
            }
            // Cleared first so that, with no event column, UpdateBoss sees null and does nothing.
            bossBox = bossReturn = null;
            if (evTop == null)
                return;
            bossBox = Ui.Layer("h-ev-inst", "glass", "h-boss");
            VisualElement head = Ui.In(Ui.Layer("row"), bossBox);
            bossPortrait = Ui.In(Ui.Layer("h-boss__portrait"), head);
            Ui.Show(bossPortrait, false);
            bossName = Ui.In(K.Text("", "t-14", "t-medium", "nowrap"), head);
            Ui.In(K.Text("", "grow"), head);
            bossRage = Ui.In(K.Text("", "t-12", "t-medium", "nowrap", "ml-8"), head);
            bossPhase = Ui.In(K.Text("", "t-12", "c-2", "nowrap"), bossBox);
            VisualElement hpRow = Ui.In(Ui.Layer("row"), bossBox);
            bossFill = Ui.In(Ui.Layer("h-tl__fill"), Ui.In(Ui.Layer("h-tl", "h-boss__bar", "grow"), hpRow));
            bossFill.style.backgroundColor = Theme.EntityHostile;
            bossHull = Ui.In(K.Text("", "t-12", "c-2", "nowrap", "ml-8"), hpRow);
            bossTwinRow = Ui.In(Ui.Layer("row"), bossBox);
            bossTwinFill = Ui.In(Ui.Layer("h-tl__fill"), Ui.In(Ui.Layer("h-tl", "h-boss__bar", "grow"), bossTwinRow));
            bossTwinFill.style.backgroundColor = Theme.EntityHostile;
            bossTwinLabel = Ui.In(K.Text("", "t-12", "c-2", "nowrap", "ml-8"), bossTwinRow);
            bossInfo = Ui.In(K.Text("", "t-12", "c-2", "wrap", "mt-4"), bossBox);
            Ui.Show(bossBox, false);
            bossReturn = Ui.Layer("h-ev-inst", "glass", "h-boss");
            bossReturnText = Ui.In(K.Text("", "t-13", "c-2", "nowrap"), bossReturn);
            Ui.Show(bossReturn, false);
            // Each is inserted at index 0, so the panel ends up above the countdown, and both sit
            // above whatever is already in the column.
            evTop.Insert(0, bossReturn);
            evTop.Insert(0, bossBox);
        }
        // Shows the panel while a fight is on and the countdown while the boss is away; the text refreshes five times a second.
        private void UpdateBoss()
        {
            if (bossBox == null)
                return;
            // The parent check makes the move to the phone strip happen only once.
            if (phoneHud && pTop != null && bossBox.parent != pTop)
            {
                // The phone strip stacks the cards top-down, each under the last.
                bossBox.AddToClassList("h-boss--phone");
                bossReturn.AddToClassList("h-boss--phone");
                pTop.Add(bossBox);
                pTop.Add(bossReturn);
            }
            var status = bossStore.Status;
            bool fighting = bossStore.Fighting;
            Ui.Show(bossBox, fighting);
            double away = bossStore.ReturnSeconds;
            Ui.Show(bossReturn, !fighting && away > 0);
            // The panel is hidden here every frame, before the throttle below, so the row never
            // shows while a fight is on.
            if (fighting && evBossRow != null)                // the panel replaces the timeline's boss row
                Ui.Show(evBossRow, false);
            float now = Time.unscaledTime;
            // The check is throttled to every 0.2 s of unscaled time, so it still runs while the
            // game is paused or slowed. The visibility above is not throttled.
            if (now < bossRefreshAt)
                return;
            bossRefreshAt = now + 0.2f;
            if (!fighting)
            {
                if (away > 0)
                    bossReturnText.text = bossStore.BossName + "  ·  " + I18n.T("bossFight.respawnIn", ("time", Ui.Time(away)));
                return;
            }
            bossName.text = bossStore.BossName;
            // The boss's own avatar on its panel, beside the name.
            Texture2D portrait = K.Portrait(bossStore.BossId);
            // The background is set again only when the texture changes. A null portrait hides the
            // frame.
            if (portrait != bossPortraitShown)
            {
                bossPortraitShown = portrait;
                Ui.Show(bossPortrait, portrait != null);
                if (portrait != null)
                    bossPortrait.style.backgroundImage = new StyleBackground(portrait);
            }
            Ui.Show(bossPhase, !phoneHud);   // the phone strip has no row to spare for the phase line
            // The phase line appears only for multi-phase bosses.
            bossPhase.text = status.PhaseCount > 1
                ? I18n.T("bossFight.phase", ("phase", status.Phase), ("count", status.PhaseCount), ("name", I18n.Def("bosses", status.PhaseNameKey)))
                : "";
            double toEnrage = bossStore.EnrageSeconds;
            // A multiplier shows only when it is meaningfully above 1; "0.#" prints 1.5 as "×1.5"
            // and 2.0 as "×2".
            bossRage.text = status.Enraged ? I18n.T("bossFight.enraged") + (status.DamageMultiplier > 1.005 ? "  ×" + status.DamageMultiplier.ToString("0.#", CultureInfo.InvariantCulture) : "")
                : toEnrage > 0 ? I18n.T("bossFight.enrageIn", ("time", Ui.Time(toEnrage))) : "";
            bossRage.EnableInClassList("c-danger", status.Enraged);
            bossRage.EnableInClassList("c-2", !status.Enraged);
            // A zero max hull gives an empty bar instead of a division by zero. The bar turns
            // shield-coloured while the shield holds.
            Ui.SetFill(bossFill, status.MaxHull > 0 ? (float)status.Hull / status.MaxHull : 0f);
            bossFill.style.backgroundColor = status.ShieldActive ? Theme.VitalShield : Theme.EntityHostile;
            // A nonzero twin id means the boss is split into two bodies, each with its own bar and
            // "held" mark.
            bool twin = status.TwinEntityId != 0;
            bossHull.text = Percent(status.Hull, status.MaxHull) + (twin && status.BossHeld ? "  ·  " + I18n.T("ui.boss.held") : "");
            Ui.Show(bossTwinRow, twin);
            if (twin)
            {
                Ui.SetFill(bossTwinFill, status.TwinMaxHull > 0 ? (float)status.TwinHull / status.TwinMaxHull : 0f);
                bossTwinLabel.text = Percent(status.TwinHull, status.TwinMaxHull) + (status.TwinHeld ? "  ·  " + I18n.T("ui.boss.held") : "");
            }
            var fact = new StringBuilder();
            if (status.ShieldActive)
                fact.Append(I18n.T("ui.boss.shield", ("left", status.GeneratorEntityIds.Count), ("total", Mathf.Max(status.GeneratorsTotal, status.GeneratorEntityIds.Count))));
            else if (twin)
                fact.Append(I18n.T("ui.boss.split"));
            if (status.ArenaActive)
                fact.Append(fact.Length > 0 ? "  ·  " : "").Append(I18n.T("ui.boss.ring"));
            bossInfo.text = fact.ToString();
            Ui.Show(bossInfo, fact.Length > 0);
        }
        private static string Percent(int value, int max)
            => max <= 0 ? "" : Mathf.CeilToInt(100f * value / max) + " %";

        // A notable moment as a card on the timeline (Phase/Enraged/ShieldUp/GeneratorDown/ShieldDown/Reset).
        private void OnBossEvent(BossEvent e)
        {
            // With no timeline card to show into, events are dropped.
            if (evCard == null)
                return;
            string boss = I18n.Def("npcs", e.NameKey);
            switch (e.Kind)
            {
                case BossEventKind.Phase:
                    ShowEventCard(I18n.T("bossFight.phase", ("phase", e.Phase), ("count", e.PhaseCount), ("name", I18n.Def("bosses", e.PhaseNameKey))), boss, "", false, 4f);
                    break;
                case BossEventKind.Enraged:
                    ShowEventCard(I18n.T("bossFight.enraged"), boss, "", false, 4f);
                    break;
                case BossEventKind.ShieldUp:
                    ShowEventCard(I18n.T("bossFight.shieldUp"), I18n.T("ui.boss.shieldHint"), "", false, 5f);
                    break;
                case BossEventKind.GeneratorDown:
                    ShowEventCard(I18n.T("bossFight.generatorDown", ("left", e.GeneratorsLeft)), "", "", false, 2.5f);
                    break;
                case BossEventKind.ShieldDown:
                    ShowEventCard(I18n.T("bossFight.shieldDown"), "", "", false, 3f);
                    break;
                case BossEventKind.Reset:
                    ShowEventCard(I18n.T("bossFight.reset"), boss, "", false, 4f);
                    break;
            }
        }

        public bool BuildOpen => buildOpen;

        // Whether the structure card is showing.
        private bool StructCardOpen => HudMotion.Shown(structCard);

        // The build panel and the structure card, built hidden; the phone gets its own layout.
        private void BuildBuild()
        {
            structures = StructureStore.Get(session);
            // Subscribe once, for the same reason as the boss store.
            if (!structuresHooked)
            {
                structuresHooked = true;
                structures.ActionResult += OnStructureAction;
            }
            // A rebuild resets every piece of panel state, and the empty signatures force the next
            // update to redraw.
            buildOpen = buildPinned = buildHover = buildAwaiting = false;
            buildSignature = structSignature = "";
            structId = structSelected = structRemoveArmed = 0;
            territoryPill = bonusPill = null;
            if (phoneHud)
            {
                BuildPhoneBuild();
                return;
            }
            buildPanel = HudMotion.Reveals(Ui.In(K.Box("s-panel", "glass"), Root), "m-rev--right");
            VisualElement bHead = Ui.In(K.Box("row", "mb-8"), buildPanel);
            Ui.In(K.Text(I18n.T("ui.struct.build"), "t-18", "t-medium", "grow"), bHead);
            Ui.In(K.IconButton("x", CloseBuild), bHead);
            buildTypes = Ui.In(K.Box(), buildPanel);
            buildDetail = Ui.In(K.Box("mt-8"), buildPanel);
            Ui.In(K.Text(I18n.T("ui.struct.name"), "t-12", "c-muted", "mt-12", "mb-4"), buildPanel);
            buildName = Ui.In(K.Input(null, false).Small().OnSubmit(ConfirmBuild), buildPanel);
            // Clearing the signature forces UpdatePlacement to redraw the panel on the next frame.
            buildName.Field.RegisterValueChangedCallback(_ => buildSignature = "");   // a changed name refreshes the verdict
            buildVerdict = Ui.In(K.Text("", "t-13", "wrap", "mt-12"), buildPanel);
            VisualElement bActions = Ui.In(K.Box("row", "mt-12"), buildPanel);
            buildConfirm = Ui.In(Ui.Cls(K.Button("", ConfirmBuild, K.Tone.Primary, icon: "check"), "grow"), bActions);
            Ui.In(Ui.Cls(K.Button(I18n.T("shop.cancel"), CloseBuild, K.Tone.Ghost), "ml-8"), bActions);
            structCard = HudMotion.Reveals(Ui.In(K.Box("s-panel", "glass"), Root), "m-rev--right");
            structBody = Ui.In(K.Box(), structCard);
        }

        // The phone layout of the build panel: one sheet, the kinds, the name and the verbs on one side, the verdict and the details on the other.
        private void BuildPhoneBuild()
        {
            buildPanel = HudMotion.Reveals(Ui.In(K.Box("p-sheet", "p-build", "glass"), Root));
            var main = Ui.In(K.Col("p-build__main"), buildPanel);     // the list, the name, the verbs
            var typeList = new ScrollView(ScrollViewMode.Horizontal) { verticalScrollerVisibility = ScrollerVisibility.Hidden, horizontalScrollerVisibility = ScrollerVisibility.Hidden };
            buildTypes = Ui.In(Ui.Cls(typeList, "p-build__types"), main);
            buildName = Ui.In(K.Input(null, false).Small().Placeholder(I18n.T("ui.struct.name")).OnSubmit(ConfirmBuild), main);
            buildName.Field.RegisterValueChangedCallback(_ => buildSignature = "");
            VisualElement mActions = Ui.In(K.Box("row"), main);
            buildConfirm = Ui.In(Ui.Cls(K.Button("", ConfirmBuild, K.Tone.Primary, size: K.Size.L, icon: "check"), "grow"), mActions);
            Ui.In(Ui.Cls(K.Button(I18n.T("shop.cancel"), CloseBuild, K.Tone.Secondary, size: K.Size.L), "ml-8"), mActions);
            var side = Ui.In(K.Col("p-build__side"), buildPanel);      // what it is and what it costs
            Ui.In(K.Text(I18n.T("ui.struct.build"), "t-16", "t-medium"), side);
            buildVerdict = Ui.In(K.Text("", "t-13", "wrap", "mt-4", "mb-8"), side);
            buildDetail = Ui.In(K.Scroll(), side);
            structCard = HudMotion.Reveals(Ui.In(K.Box("s-panel", "glass"), Root), "m-rev--right");
            structBody = Ui.In(K.Scroll(), structCard);
        }

        // Opens the panel when it is shut, shuts it when it is open.
        public void ToggleBuild()
        {
            if (buildOpen)
                CloseBuild();
            else
                OpenBuild();
        }

        // Opens the panel, with the given kind picked if there is one; no catalogue, no panel.
        public void OpenBuild(string structureId = null)
        {
            // With no catalogue or no kinds there is nothing to pick, so the panel stays shut.
            if (buildPanel == null || session.Catalogue == null || session.Catalogue.Structures.Count == 0)
                return;
            CloseChat();
            ClosePicker();
            if (phoneHud)
                HudMotion.Present(idCard, false);   // the sheet and the phone's caller-ID pill never share the bottom of the screen
            buildOpen = true;
            buildPinned = buildHover = buildAwaiting = false;
            buildProblem = "";
            structSelected = 0;
            // Firing and boost are released so that inputs held when the panel opens don't keep
            // going.
            session.ReleaseAllFiring();
            session.SetBoost(false);
            // A requested kind is used only if it exists. Otherwise the last kind is kept if still
            // valid, or else the first in the catalogue.
            if (!string.IsNullOrEmpty(structureId) && structures.Info(structureId) != null)
                SelectBuildType(structureId);
            else if (structures.Info(buildTypeId) == null)
                SelectBuildType(session.Catalogue.Structures[0].Id);
            if (TouchControlsActive && session.HasSelf)
            {
                // Without a pointer the plot starts just ahead of the ship; a dragged finger moves it (BuildNudge).
                StructureInfo offered = structures.Info(buildTypeId);
                // Half the placement radius, or three body radii, whichever is smaller. Example:
                // place radius 400 and radius 50 gives min(200, 150) = 150 ahead on x.
                float ahead = offered != null ? (float)Math.Min(offered.PlaceRadius * 0.5, offered.Radius * 3.0) : 0f;
                buildPos = new Vector2((float)session.Self.X + ahead, (float)session.Self.Y);
                buildPinned = true;
            }
            buildSignature = "";    // refresh this open
            HudMotion.Present(buildPanel, true);
        }

        // Closes the panel and removes the preview.
        public void CloseBuild()
        {
            if (!buildOpen)
                return;
            buildOpen = false;
            HudMotion.Present(buildPanel, false);
            app.World.ClearPlacementPreview();
            // A focused name field would otherwise keep taking keys after the panel is gone.
            if (app.TextFocused)
                app.BlurText();
        }

        // A click on the world while the panel is open: pins the plot there; true marks it consumed.
        public bool BuildClick(Vector2 world)
        {
            if (!buildOpen || structures.Info(buildTypeId) == null)
                return false;
            buildPos = world;
            buildPinned = true;
            buildSignature = "";
            return true;
        }

        // A relative nudge to the plotted point — the keyboard route without a pointer.
        public void BuildNudge(Vector2 worldDelta)
        {
            if (!buildOpen || structures.Info(buildTypeId) == null)
                return;
            // The first nudge with nothing pinned starts from the ship, not from a stale position.
            if (!buildPinned && session.HasSelf)
                buildPos = new Vector2((float)session.Self.X, (float)session.Self.Y);
            buildPos += worldDelta;
            buildPinned = true;
            buildSignature = "";
        }

        // Picks the kind to build and names a fresh one after it.
        private void SelectBuildType(string id)
        {
            buildTypeId = id;
            string name = structures.TypeName(id);
            // The name is replaced only when it is blank or still the last default. The default is
            // cut to 24 characters.
            if (buildName != null && (buildName.Value.Trim().Length == 0 || buildName.Value == buildDefaultName))
            {
                string suggested = name.Length > 24 ? name.Substring(0, 24) : name;
                buildName.Value = suggested;
                buildDefaultName = suggested;   // only a default the player never touched gets replaced; a chosen name stays
            }
            buildSignature = "";
        }

        // The plot made final: send the order and wait. The panel shuts only when a go lands (OnStructureAction), so a refusal keeps the name and the spot to try again.
        private void ConfirmBuild()
        {
            StructureInfo info = structures.Info(buildTypeId);
            // While an order is awaiting an answer, a second confirm is ignored so the same order
            // can't be sent twice.
            if (info == null || !buildPinned || buildAwaiting)
                return;
            string name = buildName.Value.Trim();
            // A blank name sends nothing.
            if (name.Length == 0)
                return;
            structures.Place(info.Id, name, buildPos.x, buildPos.y, UsesParts(info));
            buildAwaiting = true;
            // If no answer arrives in 6 s, UpdatePlacement clears the awaiting state.
            buildAwaitingUntil = Time.unscaledTime + 6f;   // the answer's grace; a lost one just frees the order again
            buildSignature = "";
        }

        // Whether this order pays in parts: only when the player switched the toggle on, the kind takes parts, and the player holds enough of them.
        private bool UsesParts(StructureInfo info)
            => buildWithParts && info != null && info.PartsCount > 0 && structures.PartsHeld(info) >= info.PartsCount;

        // The server's verdict on our own order: a go closes the panel and clears the name; a refusal leaves it open.
        private void OnStructureAction(ShopResult result)
        {
            // Other shop results are not this panel's concern.
            if (result.Kind != ShopActionKind.PlaceStructure)
                return;
            buildAwaiting = false;
            buildSignature = "";
            // An empty reason counts as success, the same as "ok".
            if (result.Reason == "ok" || string.IsNullOrEmpty(result.Reason))
            {
                if (buildOpen)
                {
                    buildDefaultName = "";
                    buildName.Value = "";
                    CloseBuild();
                }
            }
        }

        // Per frame: closes the panel when building is no longer possible, then updates the plot, the structure card and the territory pills.
        private void UpdateBuild(PlayerState player)
        {
            if (structures == null)
                return;
            bool own = session.Catalogue != null && session.Catalogue.Structures.Count > 0;
            // The panel closes on death or when the catalogue loses its structures.
            if (buildOpen && (!session.SelfAlive || !own))
                CloseBuild();
            UpdatePlacement(player);
            UpdateStructureCard(player);
            UpdateTerritoryPills(player);
        }

        // Tracks the plot while the panel is open: a hover follows the cursor, a press pins it; the preview goes to the world and the panel is redrawn on a change.
        private void UpdatePlacement(PlayerState player)
        {
            if (!buildOpen)
                return;
            StructureInfo info = structures.Info(buildTypeId);
            if (info == null)
                return;
            if (buildAwaiting && Time.unscaledTime > buildAwaitingUntil)
            {
                buildAwaiting = false;
                buildSignature = "";   // no answer came: the verb is free again
            }
            Pointer current = Pointer.current;
            if (current != null && !app.OverlayOpen)
            {
                // No plotting under an open overlay.
                Vector2 screen = current.position.ReadValue();
                bool overUi = app.IsPointerOverUi(screen);
                // Hover tracking is desktop only, and only until a spot is pinned. Over the UI the
                // hover is dropped and the old position kept.
                if (!buildPinned && !TouchControlsActive)
                {
                    buildHover = !overUi;
                    if (buildHover)
                        buildPos = app.World.ScreenToWorld(screen);
                }
                if (current.press.wasPressedThisFrame && !overUi && app.TextFocused)
                {
                    // A press on the world while a text field has the focus releases the field and plots here.
                    app.BlurText();
                    BuildClick(app.World.ScreenToWorld(screen));
                }
            }
            // A verdict while a spot is plotted, or while the instance is closing.
            bool placing = buildPinned || buildHover;
            // While the instance is closing, the verdict is computed even with no spot, so the
            // closing problem can show.
            bool closing = session.Welcome != null && session.Welcome.InstanceClosesAtUnixMs != 0L;
            buildProblem = placing || closing
                ? structures.PlacementProblem(info, buildPos.x, buildPos.y) : "";
            if (!app.OverlayOpen)
                app.World.SetPlacementPreview(info, buildPos, placing, buildProblem.Length == 0);
            // A signature of everything the panel shows; the panel is rebuilt only when any part
            // of it changes. Any new input to the panel must be added here too, or changes to it
            // won't redraw.
            var window = new StringBuilder(buildTypeId)
                .Append('|').Append(session.Catalogue.Structures.Count).Append('|').Append(player?.Money ?? 0).Append('|').Append(player?.Level ?? 0).Append('|').Append(structures.Revision).Append('|').Append(buildProblem)
                .Append('|').Append(buildPinned).Append(placing).Append(buildAwaiting).Append('|').Append(buildName.Value.Trim().Length == 0)
                // A language switch re-titles the kinds.
                .Append('|').Append(I18n.Locale)
                // Parts held and the toggle both change the verdict.
                .Append('|').Append(structures.PartsHeld(info)).Append(buildWithParts);
            if (window.ToString() == buildSignature)
                return;
            buildSignature = window.ToString();
            RefreshBuildPanel(info, player, placing, closing);
        }
    }
}
