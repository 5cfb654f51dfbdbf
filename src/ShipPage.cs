/*
 * Builds the ship page as a UI Toolkit tree that Refresh clears and rebuilds from Session.Player
 * and Session.Catalogue, showing one of four tabs: loadout, hangar, modules (with drones and held
 * goods) or extras. Fit, sell, switch, rename and buy buttons turn into a ShopAction handed to
 * Send, which passes it to the ShopDesk obtained for the session. The desk's Answered event sets a
 * timed notice, cancels armed confirmations and rebuilds; its Changed event refreshes only while
 * this page is open. Fields carry state across rebuilds: the tab, the yard ship, two-tap
 * confirmation ids and the rename draft. Refresh defers itself while the rename box holds focus,
 * and Rebuild forces it by dropping that box first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// The ship page: the ship on its podium, what it carries, what it holds, one tab at a time. Wide
    /// layouts keep the podium beside the tab's scroll; narrow and tall layouts stack them, and there a
    /// left/right swipe steps the tabs. Slots are clickable sockets: a filled one unfits, an empty one
    /// fits a spare or leads to the shop.
    ///
    /// Every action here goes through the one server arbiter (<see cref="ShopDesk"/>): the page offers, the
    /// server decides, and the reply comes back as a short notice. Purchases settle by the server's quotes
    /// (<see cref="PriceRules"/>), which this page shows; equipping never spends.
    /// </summary>
    public class ShipPage : DeckPage
    {
        /// <summary>
        /// Fixed order of module kinds. Stage labels, loadout cards, module sections and slot-buy
        /// buttons all walk it, so reordering it reorders each of those lists. Any kind that is not
        /// Laser, Shield or Engine falls to the Repair branch of the switches below.
        /// </summary>
        static readonly ModuleKind[] Kinds = { ModuleKind.Laser, ModuleKind.Shield, ModuleKind.Engine, ModuleKind.Repair };

        // The tabs in swipe order.
        static readonly string[] TabIds = { "loadout", "hangar", "modules", "extras" };

        /// <summary>A ship another page asks this one to show in the yard on its next opening.</summary>
        public static string PreselectShip = "";

        /// <summary>
        /// Width of the tab column beside the podium in the wide layout; Refresh also turns off its
        /// shrinking, so the column keeps this width when space runs short.
        /// </summary>
        const float SideWidth = 520f;

        /// <summary>
        /// Obtained once in the constructor. Its Busy flag disables the action buttons on every tab
        /// while a request is pending.
        /// </summary>
        readonly ShopDesk desk;

        /// <summary>
        /// Current tab id. Any value other than hangar, modules or extras renders the loadout,
        /// because Refresh's switch sends unknown ids to its default branch.
        /// </summary>
        string tab = "loadout";
        /// <summary>
        /// Ship shown in the hangar's yard card. Hangar resets it to the active ship whenever it is
        /// empty or names a ship the pilot no longer owns.
        /// </summary>
        string yardShipId = "";
        /// <summary>
        /// Ship whose sell button was tapped once; a second tap on the same ship sends the sale.
        /// Tab changes, swipes, Show, answers and hangar row taps clear it, so a stale arm never
        /// confirms.
        /// </summary>
        string sellArmedId = "";
        /// <summary>
        /// Ship whose switch warning is armed because the pilot's cargo exceeds that ship's
        /// capacity; the next tap switches anyway.
        /// </summary>
        string switchArmedId = "";
        /// <summary>
        /// Text of the last reply, visible until noticeUntil; noticeError picks the danger tone.
        /// </summary>
        string notice = "";
        bool noticeError;
        /// <summary>
        /// Unscaled time after which the notice is hidden. Zero hides it at once, which Send uses
        /// so the pending line takes over.
        /// </summary>
        float noticeUntil;

        /// <summary>
        /// Remembers the chosen price per offer key (name:shipId, slot:shipId) across rebuilds, so
        /// a currency toggle survives the redraw it triggers.
        /// </summary>
        readonly PriceUi.Choices choices = new PriceUi.Choices();
        /// <summary>
        /// Two-step arming for paid actions. AskRename arms a key for five seconds, and any server
        /// answer clears it.
        /// </summary>
        readonly PriceUi.Arming arming = new PriceUi.Arming();
        /// <summary>
        /// Rename box of the latest build. Only the yard card sets it, so it stays null on other
        /// tabs; RenameFocused checks focus against it.
        /// </summary>
        KInput renameInput;
        /// <summary>
        /// Half-typed name that outlives rebuilds; null means the box shows the ship's stored name.
        /// It applies only to renameDraftShip, so picking another yard ship does not carry the
        /// draft over.
        /// </summary>
        string renameDraft;
        string renameDraftShip = "";
        /// <summary>
        /// Set when Refresh skipped a redraw because the rename box had focus; the box's focus-out
        /// handler redoes it.
        /// </summary>
        bool refreshMissed;

        /// <summary>
        /// Showing compares this id with the shell's current page, and Send stamps it as ticket
        /// owner so OnAnswered can ignore replies meant for other owners.
        /// </summary>
        public override string Id { get { return "ship"; } }
        public override string Icon { get { return "shield"; } }

        /// <inheritdoc />
        public override void OpenTab(string asked)
        {
            // Only a real change of tab clears the two armed confirmations; an empty or repeated
            // request keeps them.
            base.OpenTab(asked);
            if (asked.Length == 0 || asked == tab) return;
            tab = asked;
            sellArmedId = "";
            switchArmedId = "";
        }

        public ShipPage(GameSession session, SelbevanApp app) : base(session, app)
        {
            // The desk comes from the session, not from a build, so its handlers are attached once
            // here and never per Refresh.
            desk = ShopDesk.For(session);
            desk.Answered += OnAnswered;
            // Desk changes redraw only while this page is the open one; a hidden page is redrawn
            // by Show when it opens.
            desk.Changed += () => { if (Showing) Refresh(); };

            // Stacked layouts step between the tabs with a left/right swipe.
            if (Stacked) Swipe(Root, dir =>
            {
                // A swipe that yields the current tab changes nothing and skips the rebuild.
                string next = StepId(TabIds, tab, dir);
                if (next == tab) return;
                tab = next;
                sellArmedId = "";
                switchArmedId = "";
                // Rebuild rather than Refresh, so a focused rename box cannot keep the old tab on
                // screen.
                Rebuild();
            });
        }

        /// <summary>Narrow or tall layouts: one column, the podium inside the scroll.</summary>
        static bool Stacked { get { return Narrow || Tall; } }

        /// <summary>
        /// True only while the shell exists, is open and shows this page. Deferred refreshes check
        /// it, so work scheduled before the pilot left is dropped.
        /// </summary>
        bool Showing { get { return App.Shell != null && App.Shell.IsOpen && App.Shell.CurrentId == Id; } }

        // ---- the seam --------------------------------------------------------------------

        void Send(ShopAction action, string name = "", Currency currency = Currency.Money)
        {
            // When the desk refuses the action (returns false), the notice and the timer are left
            // as they were.
            if (!desk.Send(action, Id, name, currency, 0)) return;
            // Refresh then shows the pending line, because desk.Busy is checked before the timed
            // notice.
            noticeUntil = 0f; // the pending line owns the notice until the answer lands
            // Only Root's children are cleared on refresh, so this timer still fires 6.1 seconds
            // later even if the page was rebuilt in between.
            Root.schedule.Execute(desk.Expire).StartingIn(6100); // free the page if the answer never comes
        }

        void OnAnswered(ShopDesk.Ticket ticket, ShopResult result)
        {
            // Only tickets sent with this page's Id are handled here; others belong to other
            // owners of the desk.
            if (ticket.Owner != Id) return;
            notice = PriceRules.Describe(ticket, result);
            noticeError = !ShopDesk.IsOk(result);
            // The notice lasts four seconds of unscaled time, so it still expires while game time
            // is paused or scaled.
            noticeUntil = Time.unscaledTime + 4f;
            // Rename settled: the draft is spent, so the refreshed input shows the sent name.
            if (ShopDesk.IsOk(result) && result.Kind == ShopActionKind.RenameShip) renameDraft = null;
            // Any answer cancels every armed confirmation, so a tap after a reply starts over
            // instead of confirming an older offer.
            arming.Clear();
            sellArmedId = "";
            switchArmedId = "";

            // Notice and armed state are updated even while hidden, but only a visible page
            // rebuilds.
            if (!Showing) return;
            Rebuild();
            // After 4.2 s, just past the four-second notice, a refresh removes it. If a newer
            // answer has pushed noticeUntil later, the check fails and that answer's own timer
            // takes over.
            Root.schedule.Execute(() => { if (Showing && Time.unscaledTime >= noticeUntil) Refresh(); })
                .StartingIn(4200);
        }

        public override void Show()
        {
            // Opening clears both confirmations; only a preselected ship with too much cargo
            // re-arms the switch below.
            sellArmedId = "";
            switchArmedId = "";

            // A pilot coming from another page can name the ship to look at; the yard follows it.
            PlayerState p = Session.Player;
            // A preselected ship is used only if the pilot owns it; otherwise the yard keeps its
            // old ship or falls back to the active one in Hangar.
            if (PreselectShip.Length > 0 && p != null && p.OwnedShipIds.Contains(PreselectShip))
            {
                yardShipId = PreselectShip;
                ShipTypeInfo chosen = Ship(PreselectShip);
                // Example: 300 units aboard and a chosen ship with capacity 200 arms the warning,
                // so the hangar shows the switch-anyway state on first view. The active ship never
                // arms.
                if (chosen != null && PreselectShip != p.ActiveShipId
                    && GameSession.CargoUnits(p) > chosen.CargoCapacity)
                {
                    // Heading where the cargo no longer fits: the switch warning is shown armed.
                    switchArmedId = PreselectShip;
                }
            }
            // Cleared whether or not it was used, so a request applies to a single opening.
            PreselectShip = "";
            Rebuild();
        }

        /// <summary>A full rebuild, even while the rename box has focus.</summary>
        void Rebuild()
        {
            // With the reference gone, RenameFocused returns false and Refresh replaces even a
            // focused box; the typed text survives in renameDraft.
            renameInput = null;
            Refresh();
        }

        /// <summary>True while focus is inside the rename box of the current page.</summary>
        bool RenameFocused()
        {
            // A missing box, or one detached from any panel, cannot hold focus.
            if (renameInput == null || renameInput.Field.panel == null) return false;
            // Walks up from the focused element, so focus on any element nested inside the field
            // also counts.
            for (VisualElement e = Root.focusController?.focusedElement as VisualElement; e != null; e = e.parent)
                if (e == renameInput.Field) return true;
            return false;
        }

        ShipTypeInfo Ship(string id)
        {
            // Linear lookup by id over the catalogue. It returns null for an unknown id, which
            // Refresh and Hangar treat as nothing to show.
            foreach (ShipTypeInfo i in Session.Catalogue.Ships) if (i.Id == id) return i;
            return null;
        }

        ModuleInfo Module(string id)
        {
            foreach (ModuleInfo m in Session.Catalogue.Modules) if (m.Id == id) return m;
            return null;
        }

        ShipRefitInfo Refit(string shipId)
        {
            // Refits are keyed by ship type id. A ship without an entry has no custom name and no
            // extra slots.
            foreach (ShipRefitInfo r in Session.Player.ShipRefits) if (r.ShipTypeId == shipId) return r;
            return null;
        }

        string ShipName(ShipTypeInfo ship)
        {
            ShipRefitInfo refit = Refit(ship.Id);
            // A non-empty custom name wins over the localised type name.
            return refit != null && refit.DisplayName.Length > 0 ? refit.DisplayName : I18n.Def("ships", ship.NameKey);
        }

        DesignInfo SelectedDesign(string shipId)
        {
            // Returns the design of the first selection for this ship whose id is still in the
            // catalogue; a selection pointing at a missing design is skipped and the next one is
            // tried.
            foreach (SelectedDesign sel in Session.Player.SelectedDesigns)
            {
                if (sel.ShipTypeId != shipId) continue;
                foreach (DesignInfo d in Session.Catalogue.Designs) if (d.Id == sel.DesignId) return d;
            }
            return null;
        }

        static int ExtraSlots(ShipRefitInfo refit, ModuleKind kind)
        {
            // Without a refit, every kind has zero extra slots.
            if (refit == null) return 0;
            switch (kind)
            {
                case ModuleKind.Laser: return refit.ExtraLaserSlots;
                case ModuleKind.Shield: return refit.ExtraShieldSlots;
                case ModuleKind.Engine: return refit.ExtraEngineSlots;
                default: return refit.ExtraRepairSlots;
            }
        }

        /// <summary>Slot count for one module kind on a ship: base + owned refits.</summary>
        int SlotsFor(ShipTypeInfo ship, ModuleKind kind)
        {
            int baseSlots;
            switch (kind)
            {
                case ModuleKind.Laser: baseSlots = ship.LaserSlots; break;
                case ModuleKind.Shield: baseSlots = ship.ShieldSlots; break;
                case ModuleKind.Engine: baseSlots = ship.EngineSlots; break;
                default: baseSlots = ship.RepairSlots; break;
            }
            // Example: a ship with 2 laser slots and a refit adding 1 gives 3.
            return baseSlots + ExtraSlots(Refit(ship.Id), kind);
        }

        /// <summary>The shop's upgrade chain for a kind, by family and level. A module that is not bought
        /// off the shelf — a crafted one — is shown only while the pilot still has some.</summary>
        List<ModuleInfo> Tiers(ModuleKind kind)
        {
            // Recomputed on every call from the catalogue and the pilot's inventory, so repeated
            // calls within one build all reflect the current player state.
            List<ModuleInfo> tiers = new List<ModuleInfo>();
            // A shop module of the kind always enters the chain, owned or not; a crafted one only
            // while Owned is above zero.
            foreach (ModuleInfo m in Session.Catalogue.Modules)
                if (m.Kind == kind && (!Crafted(m) || Owned(m.Id) > 0)) tiers.Add(m);
            // Family first, then level, then shop stock before crafted (false sorts before true).
            // Example: in one family at level 3, the shop module precedes its crafted variant.
            tiers.Sort(delegate(ModuleInfo a, ModuleInfo b)
            {
                // Family first, then level, shop stock before crafted.
                if (EnergyRules.Family(a) != EnergyRules.Family(b)) return EnergyRules.Family(a).CompareTo(EnergyRules.Family(b));
                if (a.Level != b.Level) return a.Level.CompareTo(b.Level);
                return Crafted(a).CompareTo(Crafted(b));
            });
            // Lowest tier first; Loadout walks the list backwards to put the highest tiers first.
            return tiers;
        }

        string KindName(ModuleKind kind)
        {
            // Collects the distinct localised names in chain order and joins them with a middle
            // dot; with no tiers at all, the enum's own name is used.
            List<string> names = new List<string>();
            foreach (ModuleInfo m in Tiers(kind))
            {
                string n = I18n.Def("modules", m.NameKey);
                if (!names.Contains(n)) names.Add(n);
            }
            return names.Count > 0 ? string.Join(" · ", names) : kind.ToString();
        }

        /// <summary>True when the kind's chain crosses a weapon family, so one tier can mean different
        /// hardware — then the page names each module instead of levelling the group.</summary>
        static bool Mixed(List<ModuleInfo> tiers)
        {
            // Only the two ends are compared. Because Tiers sorts by family first, different ends
            // mean at least two families. An empty list is never mixed.
            return tiers.Count > 0 && EnergyRules.Family(tiers[0]) != EnergyRules.Family(tiers[tiers.Count - 1]);
        }

        /// <summary>A crafted module, not one bought off the shelf.</summary>
        static bool Crafted(ModuleInfo m) { return !string.IsNullOrEmpty(m.BaseModuleId); }

        static string ModuleName(ModuleInfo m)
        {
            // An optional localised variant prefix, then the base name, then the localised level
            // text.
            string variant = string.IsNullOrEmpty(m.VariantNameKey) ? "" :
                I18n.Def("variants", m.VariantNameKey) + " ";
            return variant + I18n.Def("modules", m.NameKey) + " " +
                I18n.T("shop.moduleLevel", ("level", m.Level));
        }

        static string ModuleIcon(ModuleInfo m)
        {
            // The family icon goes in as the last argument; only when FamilyIcon returns null does
            // the kind's icon take its place.
            return K.DefIcon(m.Id, m.ArtKey, EnergyRules.FamilyIcon(EnergyRules.Family(m)) ?? KindIcon(m.Kind));
        }

        static string KindIcon(ModuleKind kind)
        {
            switch (kind)
            {
                case ModuleKind.Laser: return "crosshair";
                case ModuleKind.Shield: return "shield";
                case ModuleKind.Engine: return "rocket";
                default: return "settings";
            }
        }

        int Owned(string moduleId)
        {
            int n = 0;
            // Sums every owned entry for the id, so duplicate entries add up instead of one hiding
            // another.
            foreach (OwnedModule o in Session.Player.OwnedModules) if (o.ModuleId == moduleId) n += o.Count;
            return n;
        }

        int Fitted(string moduleId, bool activeShipOnly)
        {
            // With activeShipOnly false, this counts the module on every hull. Owned minus this
            // total is the spare count used throughout the page.
            int n = 0;
            foreach (FittedModule f in Session.Player.FittedModules)
            {
                if (f.ModuleId != moduleId) continue;
                if (activeShipOnly && f.ShipTypeId != Session.Player.ActiveShipId) continue;
                n += f.Count;
            }
            return n;
        }

        /// <summary>Modules of one kind fitted on the active ship.</summary>
        int Used(ModuleKind kind)
        {
            // Counts by kind on the active ship through catalogue lookups. Fitted ids missing from
            // the catalogue are skipped, so retired modules do not count against the slots.
            int n = 0;
            foreach (FittedModule f in Session.Player.FittedModules)
            {
                if (f.ShipTypeId != Session.Player.ActiveShipId) continue;
                ModuleInfo info = Module(f.ModuleId);
                if (info != null && info.Kind == kind) n += f.Count;
            }
            return n;
        }

        static string Effect(ModuleInfo m)
        {
            // A Fraction bonus becomes a percentage, so 0.15 shows as 15; other units show as
            // stored, with at most two decimals and trailing zeros dropped.
            double value = m.BonusUnit == BonusUnit.Fraction ? m.Bonus * 100.0 : m.Bonus;
            return I18n.T("moduleEffects." + m.EffectKey, ("value", value.ToString("0.##")));
        }

        // ---- layout ---------------------------------------------------------------------

        public override void Refresh()
        {
            // While the pilot is typing in the rename box, a plain refresh would wipe the half-typed
            // name: it waits and is redone once the box loses focus.
            if (RenameFocused())
            {
                // A refresh can arrive from the desk or from a timer while the pilot types; the
                // flag lets the focus-out handler redo it later.
                refreshMissed = true;
                return;
            }

            refreshMissed = false;
            // Clearing it before the tab switch means tabs without a rename box leave no stale
            // reference behind.
            renameInput = null; // rebuilt pages belong to their rebuild, not to a late focus-out
            // The whole tree is rebuilt. Callbacks therefore capture ids rather than elements,
            // since no element survives the next refresh.
            Root.Clear();

            PlayerState p = Session.Player;
            Catalogue cat = Session.Catalogue;
            // Without player or catalogue data, only the empty root remains.
            if (p == null || cat == null) return;

            VisualElement header = Header(I18n.T("ui.page.ship"), Root);
            ShipTypeInfo ship = Ship(p.ActiveShipId);
            // An active ship id missing from the catalogue leaves just the header.
            if (ship == null) return;

            VisualElement body; // the page's own scroll
            if (Stacked)
            {
                // Narrow: the ship's name goes into the header.
                if (Narrow)
                    K.Text(ShipName(ship), "c-2", "t-14", "ml-12", "nowrap").In(header).PlaceBehind(header[1]);

                // The column grows to fill the page; in this layout the podium is placed inside
                // the loadout's scroll instead.
                body = K.Col("grow").In(Root);
            }
            else
            {
                // Two columns: the ship on its podium stays put; the tab's scroll sits beside it.
                VisualElement split = K.Box("d-show").In(Root);

                // Built first, so the podium precedes the column in the split's child order.
                Stage(split, ship);

                body = K.Col().In(split);
                body.style.width = SideWidth;
                body.style.flexShrink = 0f;
                body.style.marginLeft = 22f;
                // A zero minimum height lets the column shrink to the space available, so its
                // scroll takes over instead of overflowing.
                body.style.minHeight = 0f;
            }

            // A pending request outranks a fresh notice; after the answer, the notice shows until
            // noticeUntil passes.
            if (desk.Busy)
                K.Notice(K.NoticeTone.Info, I18n.T("shop.actionPending")).Cls("mb-12").In(body);
            else if (Time.unscaledTime < noticeUntil && notice.Length > 0)
                K.Notice(noticeError ? K.NoticeTone.Danger : K.NoticeTone.Info, notice).Cls("mb-12").In(body);

            // Tab content goes into the scroll's content container, not into the ScrollView
            // itself.
            VisualElement scroll = K.Scroll().In(body).contentContainer;

            // One tab at a time; in stacked layouts the podium belongs to the loadout tab.
            switch (tab)
            {
                case "hangar": Hangar(scroll); break;
                // The modules tab stacks three parts in one scroll: modules, then drones, then
                // ammo and cargo.
                case "modules": Modules(scroll, ship); Drones(scroll, ship); Held(scroll); break;
                case "extras": Extras(scroll, ship); break;
                // Any unknown tab id lands here and shows the loadout.
                default:
                    if (Stacked) Stage(scroll, ship);
                    Loadout(scroll, ship);
                    break;
            }
        }

        /// <summary>The ship on its podium: the hull art, its slot labels and the headline stats.</summary>
        void Stage(VisualElement body, ShipTypeInfo ship)
        {
            PlayerState p = Session.Player;
            ShipRefitInfo refit = Refit(ship.Id);
            DesignInfo design = SelectedDesign(ship.Id);

            // Podium size by layout: narrow, tall, or the full landscape size.
            Podium stage = new Podium(Narrow ? 0.5f : Tall ? 0.62f : 1f).In(body);
            // Podium scale is 0.5 when narrow, 0.62 when tall and 1 otherwise. Stacked layouts add
            // a bottom margin because the tab content follows it in the same scroll.
            if (Stacked) stage.AddToClassList("mb-12");
            // The narrow page's header already carries the name.
            if (Narrow) stage.HideTitle();
            stage.Title.text = ShipName(ship);

            // The subtitle carries the type name only when the ship has a custom name, then the
            // design name after a separator. A plain ship with no design gets an empty subtitle.
            string sub = refit != null && refit.DisplayName.Length > 0 ? I18n.Def("ships", ship.NameKey) : "";
            if (design != null) sub += (sub.Length > 0 ? "  ·  " : "") + I18n.Def("designs", design.NameKey);
            stage.Sub.text = sub;

            stage.SetShip(ship.Id, design, 230f, 0.36f);

            // One leader line and label per module kind with its slot count; lit where something is fitted.
            var zone = new Dictionary<ModuleKind, (Vector2 pill, Vector2 device)>
            {
                { ModuleKind.Laser, (new Vector2(280f, 62f), new Vector2(430f, 40f)) },
                { ModuleKind.Shield, (new Vector2(238f, 150f), new Vector2(110f, 112f)) },
                { ModuleKind.Repair, (new Vector2(322f, 158f), new Vector2(450f, 150f)) },
                { ModuleKind.Engine, (new Vector2(280f, 232f), new Vector2(120f, 248f)) },
            };

            // Each kind has fixed pill and device positions on the podium. A kind without
            // catalogue modules gets no leader and no label, matching the loadout cards.
            foreach (ModuleKind kind in Kinds)
            {
                if (Tiers(kind).Count == 0) continue;
                (Vector2 pill, Vector2 device) pos = zone[kind];

                int total = SlotsFor(ship, kind);
                int used = Used(kind);
                bool fitted = used > 0;

                // The leader is lit only when the active ship has at least one module of this kind
                // fitted.
                stage.AddLeader(pos.pill, pos.device, fitted);

                // A kind with no slots shows a dash instead of a used/total count.
                Label pill = K.Text(KindName(kind) + "\n" + (total <= 0 ? "–" :
                    I18n.T("ui.ship.slotCount", ("used", used), ("total", total))), "d-hp-label");
                if (fitted) pill.AddToClassList("d-hp-label--on");
                // The last argument is true for Laser (430 > 280) and Repair (450 > 322), whose
                // device points lie right of their pills, and false for Shield and Engine.
                stage.PlaceLabel(pill, pos.device, pos.device.x > pos.pill.x);
            }

            // The headline stats, wrapping under the podium.
            VisualElement foot = K.Box("row").In(stage.Footer);
            foot.style.justifyContent = Justify.Center;
            foot.style.flexWrap = Wrap.Wrap;

            // When the pilot's own ship state is available, hull and shield come from it;
            // otherwise the catalogue hull is shown and the shield stat is left out.
            bool hasSelf = Session.HasSelf;
            K.Stat(I18n.T("stationServices.hull"), I18n.Number(hasSelf ? Session.Self.MaxHull : ship.Hull)).In(foot);
            if (hasSelf) K.Stat(I18n.T("stationServices.shield"), I18n.Number(Session.Self.MaxShield)).In(foot);
            // Maximum energy is rounded to the nearest whole number before formatting.
            K.Stat(I18n.T("stationServices.energy"), I18n.Number((long)System.Math.Round(p.MaxEnergy))).In(foot);

            // Energy regeneration, when the hull has any: the pilot's current rate, else the hull's.
            double regen = EnergyRules.ShipEnergyRegen(ship);
            if (regen > 0)
            {
                // The German locale formats with a decimal comma; every other locale uses the
                // invariant culture, with at most one decimal, e.g. 2.5.
                CultureInfo inv = I18n.Locale == "de" ? CultureInfo.GetCultureInfo("de-DE") : CultureInfo.InvariantCulture;
                // The pilot's live rate wins when positive; zero or below falls back to the hull's
                // base rate, which is known to be positive here.
                double refreshed = p.EnergyRegenPerSecond > 0 ? p.EnergyRegenPerSecond : regen;
                K.Stat(I18n.T("ui.energy.shipRegen"), I18n.T("ui.energy.perSecond",
                    ("value", refreshed.ToString("0.#", inv)))).In(foot);
            }
            // Speed is formatted with the current culture, unlike the regeneration line above.
            K.Stat(I18n.T("ui.ship.baseSpeed"), ship.MaxSpeed.ToString("0.##")).In(foot);
            K.Stat(I18n.T("hud.cargo"), I18n.Number(p.CargoCapacity)).In(foot);

            int drones = 0;
            // Drones are counted for the podium's ship; both callers pass the active ship, so this
            // matches the loadout's drone count.
            foreach (FittedDrone fd in p.FittedDrones) if (fd.ShipTypeId == ship.Id) drones += fd.Count;
            if (ship.DroneSlots > 0)
                K.Stat(I18n.T("categories.drones"),
                    I18n.T("ui.ship.slotCount", ("used", drones), ("total", ship.DroneSlots))).In(foot);
        }

        // ---- the hangar ------------------------------------------------------------------

        void Hangar(VisualElement into)
        {
            PlayerState p = Session.Player;
            // Keeps the yard valid: an empty id or a ship no longer owned falls back to the active
            // ship.
            if (!p.OwnedShipIds.Contains(yardShipId)) yardShipId = p.ActiveShipId;

            K.Section(I18n.T("ui.ship.hangar")).In(into);

            foreach (ShipTypeInfo ship in Session.Catalogue.Ships)
            {
                // Rows follow catalogue order, filtered to the ships the pilot owns.
                if (!p.OwnedShipIds.Contains(ship.Id)) continue;
                // A per-iteration copy, so each row's closures capture their own id.
                string shipId = ship.Id;

                VisualElement row = K.Box("d-row", "d-row--click").In(into);
                if (ship.Id == yardShipId) row.AddToClassList("d-row--on");
                // Tapping a row selects that ship for the yard and cancels both armed
                // confirmations.
                row.OnTap(() => { yardShipId = shipId; sellArmedId = ""; switchArmedId = ""; Rebuild(); });

                DesignInfo design = SelectedDesign(ship.Id);
                ShipArt.Show(K.Box("d-li__img").In(row), ship.Id, design);

                VisualElement text = K.Col("grow").In(row);
                string name = ShipName(ship);
                string baseName = I18n.Def("ships", ship.NameKey);
                K.Text(name, "d-li__name").In(text);

                // Cargo and slot count at a glance, with the type's own name when the ship is renamed.
                int allSlots = 0;
                foreach (ModuleKind k in Kinds) allSlots += SlotsFor(ship, k);
                string facts = I18n.T("shop.coreCargo", ("value", ship.CargoCapacity)) + "  ·  " +
                               I18n.T("ui.places", ("count", allSlots));
                // The type's name is shown before the facts only when the display name differs
                // from it.
                K.Text(name == baseName ? facts : baseName + "  ·  " + facts, "d-li__sub").In(text);

                if (ship.Id == p.ActiveShipId)
                {
                    K.Badge(I18n.T("ui.active"), K.BadgeTone.Neutral).In(row);
                }
                else
                {
                    long cargo = GameSession.CargoUnits(p);
                    // The whole cargo is compared with the target's catalogue capacity. Example:
                    // 120 units against capacity 100 sets overflow; against 150 it does not, and a
                    // single tap switches.
                    bool overflow = cargo > ship.CargoCapacity; // smaller hull: cargo must fit
                    bool armed = switchArmedId == shipId;

                    // An armed overflow shows the danger tone and the switch-anyway text; every
                    // other state shows the plain primary switch.
                    Button go = K.Button(I18n.T(overflow && armed ? "ui.shop.switchAnyway" : "shop.switchTo"),
                        null, overflow && armed ? K.Tone.Danger : K.Tone.Primary, K.Size.S);
                    go.SetEnabled(!desk.Busy);
                    go.RegisterCallback<ClickEvent>(evt =>
                    {
                        // Stops the click from reaching the row, whose tap handler would also
                        // select the yard ship and rebuild.
                        evt.StopPropagation();
                        // The armed flag was captured when the row was built; the rebuild after
                        // arming makes the next tap see it as true.
                        if (overflow && !armed)
                        {
                            // First tap arms the warning; the second switches anyway.
                            switchArmedId = shipId;
                            Rebuild();
                            return;
                        }
                        switchArmedId = "";
                        Send(new ShopAction { Kind = ShopActionKind.SwitchShip, ShipTypeId = shipId }, name);
                    });
                    go.In(row);

                    // Added after the row, so the warning sits directly under the armed ship's
                    // row.
                    if (overflow && armed)
                    {
                        K.Notice(K.NoticeTone.Warning, I18n.T("ui.shop.switchWarnTitle"),
                            I18n.T("ui.shop.switchWarn", ("cargo", I18n.Number(cargo)), ("capacity", I18n.Number(ship.CargoCapacity))))
                            .Cls("mb-8").In(into);
                    }
                }
            }

            // Built after the list, so the yard card sits beneath it; an unknown id shows no card.
            ShipTypeInfo yard = Ship(yardShipId);
            if (yard != null) Yard(into, yard);
        }

        void Yard(VisualElement into, ShipTypeInfo ship)
        {
            PlayerState p = Session.Player;
            Catalogue cat = Session.Catalogue;
            ShipRefitInfo refit = Refit(ship.Id);
            string shipId = ship.Id; // the yard's ship — not necessarily the active one
            K.Section(I18n.T("ui.ship.yardFor", ("name", ShipName(ship))), false).In(into);

            VisualElement card = K.Card("mb-8").In(into);

            // Rename: free where the server quotes nothing, else by the server's quoted price.
            string current = refit != null ? refit.DisplayName : "";
            // Kept in the field so that RenameFocused, RenameReady and Rename all read the box of
            // this build.
            renameInput = K.Input(I18n.T("shop.renamePlaceholder"), false, 20, I18n.T("ui.ship.renameHint")).In(card);
            // A draft typed for this yard ship is restored across rebuilds; otherwise the box
            // starts from the stored custom name, which is empty when there is none.
            renameInput.Value = renameDraftShip == shipId && renameDraft != null ? renameDraft : current;
            renameInput.Field.RegisterValueChangedCallback(evt =>
            {
                // Each edit updates the draft, so a rebuild in the middle of typing keeps what was
                // typed.
                renameDraft = evt.newValue;
                renameDraftShip = shipId;
            });

            // A refresh skipped while typing is redone once the box loses focus.
            renameInput.Field.RegisterCallback<FocusOutEvent>(_ =>
            {
                // Waits 300 ms and checks both the flag and visibility again, since another
                // refresh or a page change may have happened by then.
                if (refreshMissed) Root.schedule.Execute(() => { if (refreshMissed && Showing) Refresh(); }).StartingIn(300);
            });

            // A null offer means the server quotes no rename for this ship.
            ServiceOffer naming = PriceRules.NameShip(p, shipId);
            // freeRename is true only when there is no offer and the server quotes no names at all,
            // which means renaming is free.
            bool freeRename = naming == null && !PriceRules.Quotes(p);
            // The same key AskRename builds, so the submit path and the price button share one
            // price choice and one arming state.
            string renameKey = "name:" + shipId;
            // Enter in the box goes through AskRename, which applies the same free and paid rules
            // as the buttons.
            renameInput.OnSubmit(() => AskRename(shipId, current, naming));

            if (naming == null)
            {
                VisualElement act = K.Box("row", "mt-12").In(card);
                // Names are quoted, but not for this ship: the button stays disabled and a reason
                // is shown.
                if (!freeRename)
                {
                    // The server quotes names, but not this one: a reason, not a silent blank.
                    K.Text(I18n.T("ui.prices.unavailable"), "c-muted", "t-12", "wrap", "grow", "mr-8").In(act);
                }
                else K.Spacer().In(act);
                Button rename = K.Button(I18n.T("shop.rename"), () => Rename(shipId, current, null), K.Tone.Secondary, K.Size.S);
                // Enabled only for a free rename with nothing pending; Rename itself still ignores
                // an empty or unchanged name.
                rename.SetEnabled(freeRename && !desk.Busy);
                rename.In(act);
            }
            else
            {
                // A free offer sends no price, otherwise the price picked in the widget.
                // RenameReady is passed in as the widget's readiness check on the current text.
                PriceUi.ServiceBuy(naming, p, choices, arming, renameKey, I18n.T("shop.rename"), !desk.Busy, Refresh,
                    price => Rename(shipId, current, naming.Free ? (PriceTag?)null : price), K.Size.S, null,
                    () => RenameReady(current)).Cls("mt-12").In(card);
            }

            K.Divider().In(card);

            // Cap on purchased slots summed over all kinds; compared below against extra.
            int max = ship.MaxExtraModuleSlots;
            int extra = 0;
            // Extra slots already bought for this ship, all kinds together.
            foreach (ModuleKind k in Kinds) extra += ExtraSlots(refit, k);

            // The server's slot quote: price, currency and the cap. Without a quote nothing is offered.
            ServiceOffer slot = PriceRules.ExtraSlot(cat, p, ship);
            // A missing or unavailable offer yields PriceRules.None, which the checks below treat
            // as no quote through its length.
            PriceTag[] slotPrices = slot != null && !slot.Unavailable ? slot.Prices : PriceRules.None;
            string slotKey = "slot:" + shipId;
            // Picks this ship's remembered price choice from the offered tags.
            PriceTag slotPrice = choices.Get(slotKey, slotPrices);

            // Buyable only with at least one price and enough funds for the chosen one.
            bool slotOk = slotPrices.Length > 0 && PriceUi.Affordable(p, slotPrice);

            VisualElement head = K.Box("row").In(card);
            K.Text(I18n.T("shop.extraSlots", ("count", extra), ("max", max)), "t-14", "t-medium", "grow").In(head);
            if (max > extra && slotPrices.Length > 0)
            {
                // slot cannot be null here, because a non-empty price list only comes from an
                // existing offer.
                K.Text(I18n.T(slot.Quoted ? "ui.prices.slot.next" : "ui.ship.extraSlotPrice"),
                    "c-muted", "t-12", "mr-8").In(head);
                // Several prices get a toggle that stores the choice and rebuilds; a single price
                // is shown as is.
                if (slotPrices.Length > 1)
                    PriceUi.Toggle(slotPrices, slotPrice, tag => PriceUi.Affordable(p, tag),
                        c => { choices.Set(slotKey, c); Rebuild(); }).In(head);
                else K.Price(slotPrice.Amount, slotPrice.Currency, slotOk).In(head);
            }

            // The order of checks matters: no cap at all, then cap reached or offer unavailable,
            // then no quote, then the buy buttons. Example: max 3 with extra 3 reads as capped
            // even when prices exist.
            if (max <= 0)
            {
                K.Text(I18n.T("ui.ship.noExtraSlots"), "c-muted", "wrap", "mt-4").In(card);
            }
            else if (extra >= max || slot != null && slot.Unavailable)
            {
                K.Text(I18n.T("shop.expandSlotCapped"), "c-muted", "mt-4").In(card);
            }
            else if (slotPrices.Length == 0)
            {
                // No quote: nothing to buy.
                K.Text(I18n.T("ui.prices.unavailable"), "c-muted", "wrap", "mt-4").In(card);
            }
            else
            {
                // If Alternative finds another tag that passes the affordability check, a switch
                // hint is shown; only without one does the shortfall text appear for an
                // unaffordable price.
                PriceTag? alt = PriceUi.Alternative(slotPrices, slotPrice, tag => PriceUi.Affordable(p, tag));
                if (alt != null) PriceUi.SwitchHint(alt.Value, c => { choices.Set(slotKey, c); Rebuild(); }).Cls("mt-8").In(card);
                else if (!slotOk) K.Text(PriceUi.Short(p, slotPrice), "c-danger", "t-12", "wrap", "mt-8").In(card);

                // One button per kind with catalogue modules: the pilot picks which kind the new slot is for.
                VisualElement pick = K.Box("wrap-row", "mt-12").In(card);
                foreach (ModuleKind kind in Kinds)
                {
                    if (Tiers(kind).Count == 0) continue;
                    int slots = SlotsFor(ship, kind);
                    // The label carries the kind's current slot count; foreach gives each closure
                    // its own kind, so each button buys a slot for its own kind.
                    Button slotBtn = K.Button(KindName(kind) + "  " + slots, () => BuySlot(shipId, kind, slotPrice),
                        K.Tone.Secondary, K.Size.S, "plus");
                    slotBtn.SetEnabled(slotOk && !desk.Busy);
                    slotBtn.AddToClassList("mr-8");
                    slotBtn.AddToClassList("mb-8");
                    slotBtn.In(pick);
                }
            }

            // Selling is offered only for ships other than the active one.
            if (shipId == p.ActiveShipId) return;
            K.Divider().In(card);

            VisualElement sellRow = K.Box("row").In(card);
            // The sell fraction is shown as a percentage with at most one decimal, e.g. 0.25 reads
            // 25.
            string refund = I18n.T("ui.ship.sellHint", ("percent", (cat.ShipSellFraction * 100.0).ToString("0.#"))) +
                " " + I18n.T("ui.shop.sellKeepsGear");
            K.Text(refund, "c-muted", "t-12", "wrap", "grow", "mr-8").In(sellRow);
            bool armed = sellArmedId == shipId;
            Button sell = K.Button(I18n.T(armed ? "ui.ship.sellConfirm" : "ui.ship.sell"),
                () =>
                {
                    // The first tap arms and rebuilds to show the confirm label; the armed flag
                    // seen here was captured when the button was built.
                    if (!armed) { sellArmedId = shipId; Rebuild(); return; }
                    sellArmedId = "";
                    Send(new ShopAction { Kind = ShopActionKind.SellShip, ShipTypeId = shipId }, ShipName(ship));
                }, K.Tone.Danger, K.Size.S);
            sell.SetEnabled(!desk.Busy);
            sell.In(sellRow);
        }

        void BuySlot(string shipId, ModuleKind kind, PriceTag price)
        {
            // PriceRules.Choose writes the chosen price into the action before sending, and its
            // currency also goes to Send.
            var action = new ShopAction { Kind = ShopActionKind.ExpandModuleSlot, ShipTypeId = shipId, ModuleKind = kind };
            PriceRules.Choose(action, price);
            Send(action, KindName(kind), price.Currency);
        }

        bool RenameReady(string current)
        {
            // Text is trimmed, so a name of spaces is not ready, and neither is a name equal to
            // the current one.
            string name = renameInput != null ? renameInput.Value.Trim() : "";
            return name.Length > 0 && name != current;
        }

        /// <summary>Rename from the box's submit: a paid rename needs the same two-step arming as the
        /// quoted price button, a free one goes straight out.</summary>
        void AskRename(string shipId, string current, ServiceOffer naming)
        {
            // Ignored while a request is pending or while the text is not a real change.
            if (!RenameReady(current) || desk.Busy) return;
            if (naming == null && PriceRules.Quotes(Session.Player)) return; // quoted elsewhere, not here: no service
            // With no offer and no quotes at all, or with a free offer, the rename goes out at
            // once without arming.
            if (naming == null || naming.Free) { Rename(shipId, current, null); return; }

            string key = "name:" + shipId;
            // An offer that is not usable is refused without a message.
            if (!naming.Usable) return;

            PriceTag price = choices.Get(key, naming.Prices);
            // The first submit arms the key for five seconds and rebuilds; a submit while armed
            // disarms and goes on.
            if (!arming.Is(key))
            {
                arming.Arm(key, 5f);
                Rebuild();
                return;
            }
            arming.Clear();
            // If the price is unaffordable at confirmation, nothing is sent and the rebuild shows
            // the current state.
            if (PriceUi.Affordable(Session.Player, price)) Rename(shipId, current, price);
            else Rebuild();
        }

        void Rename(string shipId, string current, PriceTag? price)
        {
            // Reads the box again instead of taking the name as a parameter, so every caller
            // passes the same empty and unchanged guard.
            string name = renameInput != null ? renameInput.Value.Trim() : "";
            if (name.Length == 0 || name == current) return;
            var action = new ShopAction { Kind = ShopActionKind.RenameShip, ShipTypeId = shipId, NewName = name };
            // Without a price the action goes out unchanged, and Send gets Money as its currency.
            if (price != null) PriceRules.Choose(action, price.Value);
            Send(action, name, price != null ? price.Value.Currency : Currency.Money);
        }

        // ---- loadout ---------------------------------------------------------------------

        /// <summary>One slot as a socket: the big readout, the name under it, the whole face a hit
        /// target. A locked socket is shown but cannot be used.</summary>
        Button Socket(VisualElement into, string big, string label, bool filled, Action onClick, bool locked = false, string art = "")
        {
            // Not the plain button's look: its class is dropped so the socket styles own the face.
            Button slot = new Button(onClick);
            // unity-button is the default class of UI Toolkit buttons; removing it keeps its
            // styling from competing with the socket classes.
            slot.RemoveFromClassList("unity-button");
            slot.Cls("s-socket").In(into);
            if (filled) slot.AddToClassList("s-socket--filled");
            if (locked) slot.AddToClassList("s-socket--locked");
            // Locked sockets are disabled as well as styled, so their click never fires.
            slot.SetEnabled(!locked);

            if (art.Length > 0)
                K.Icon(art, 34f, Theme.TextPrimary).Cls("s-socket__art").In(slot);
            // With art, the big text gets the level class; without art, the big-text class.
            K.Text(big, art.Length > 0 ? "s-socket__level" : "s-socket__big").In(slot);

            Label l = K.Text(label, "s-socket__label", "nowrap").In(slot);
            // Labels longer than 14 characters get the long variant class; a null label counts as
            // empty.
            if ((label ?? "").Length > 14) l.AddToClassList("s-socket__label--long");
            return slot;
        }

        static string Roman(int n)
        {
            // Numerals only from 1 to 6; any other level, such as 0 or 7, prints as a plain
            // number.
            switch (n) { case 1: return "I"; case 2: return "II"; case 3: return "III";
                case 4: return "IV"; case 5: return "V"; case 6: return "VI"; default: return n.ToString(); }
        }

        void Loadout(VisualElement into, ShipTypeInfo ship)
        {
            PlayerState p = Session.Player;
            K.Text(I18n.T("ui.ship.loadoutHint"), "c-2", "wrap", "mb-12").In(into);
            // Tall layouts wrap every card below in a two-column box.
            if (Tall) into = K.Box("s-two").In(into);

            foreach (ModuleKind kind in Kinds)
            {
                List<ModuleInfo> tiers = Tiers(kind);
                int total = SlotsFor(ship, kind);
                // A kind without modules gets no card; a kind with modules but no slots still gets
                // a card saying so.
                if (tiers.Count == 0) continue;

                VisualElement card = K.Card("mb-8").In(into);

                VisualElement head = K.Box("row", "mb-12").In(card);
                K.Icon(KindIcon(kind), 18f, Theme.TextPrimary).In(head);
                K.Text(KindName(kind), "t-16", "t-medium", "ml-8", "grow").In(head);
                K.Text(total <= 0 ? I18n.T("ui.noSlot") : I18n.T("ui.ship.slotsUsed", ("used", Used(kind)), ("total", total)),
                    "c-muted", "t-12").In(head);

                // With no slots, the header is all the card shows.
                if (total <= 0) continue;
                VisualElement grid = K.Box("row", "wrap-row").In(card);

                // Level reads as a Roman numeral, with a "+" for a crafted module.
                int filled = 0;

                // Fitted modules first, highest tier first, then the empty slots.
                for (int t = tiers.Count - 1; t >= 0; t--)
                {
                    ModuleInfo m = tiers[t];
                    string moduleId = m.Id;
                    // Counts this module on the active ship only. The filled < total guard keeps
                    // the sockets within the slot count even if more are fitted than there are
                    // slots.
                    int placed = Fitted(m.Id, true);
                    for (int i = 0; i < placed && filled < total; i++, filled++)
                    {
                        // Example: a crafted level 2 module reads II+.
                        string shown = Roman(m.Level) + (Crafted(m) ? "+" : "");
                        // Tapping a filled socket unfits that module at once, without
                        // confirmation.
                        Socket(grid, shown, Effect(m), true,
                            () => Send(new ShopAction { Kind = ShopActionKind.UnfitModule, ModuleId = moduleId }, ModuleName(m)),
                            false, K.DefIcon(m.Id, m.ArtKey));
                    }
                }

                // In a mixed chain the spare sockets name the module, because a level alone would
                // be ambiguous across families.
                bool mixed = Mixed(tiers);

                // One spare per weapon family, the highest of its family, kept in chain order.
                List<ModuleInfo> spares = new List<ModuleInfo>();
                // Walking from the top tier, the first module with a spare in each family wins,
                // and inserting at the front restores chain order. Example: spares at levels 1 and
                // 3 of one family offer only the level 3 one.
                for (int t = tiers.Count - 1; t >= 0; t--)
                {
                    ModuleInfo candidate = tiers[t];
                    // Spare means owned minus fitted on every ship, so a copy fitted to another
                    // hull is not offered here.
                    if (Owned(candidate.Id) - Fitted(candidate.Id, false) > 0
                        && !spares.Exists(s => EnergyRules.Family(s) == EnergyRules.Family(candidate)))
                        spares.Insert(0, candidate);
                }

                // The empty sockets: a spare to fit where there is one, else the way to the shop.
                int next = 0;
                // Remaining sockets take each offered spare once, then shop links. Example: 4
                // slots, 1 filled and one spare family give one fit socket and two shop sockets.
                while (filled < total)
                {
                    if (next < spares.Count)
                    {
                        ModuleInfo m = spares[next];
                        string moduleId = m.Id;
                        string spareName = ModuleName(m);
                        Socket(grid, "+", mixed ? spareName : I18n.T("ui.ship.fitTier", ("level", Roman(m.Level))), false,
                            () => Send(new ShopAction { Kind = ShopActionKind.FitModule, ModuleId = moduleId }, spareName));
                    }
                    else
                    {
                        Socket(grid, "+", I18n.T("ui.ship.toShop"), false,
                            () => App.Shell.Open("trade.shop"));
                    }
                    filled++;
                    next++;
                }

                // Spare modules not fitted anywhere, listed with what they are.
                List<string> awaiting = new List<string>();
                foreach (ModuleInfo m in tiers)
                {
                    int spare = Owned(m.Id) - Fitted(m.Id, false);
                    // Lists every tier that has spares, not only the one per family offered above;
                    // in a single-family chain, shop modules are named by level only.
                    if (spare > 0) awaiting.Add(spare + " × " + (mixed || Crafted(m) ? ModuleName(m) : I18n.T("shop.moduleLevel", ("level", m.Level))));
                }
                if (awaiting.Count > 0)
                    K.Text(I18n.T("ui.ship.inStock") + "  " + string.Join("  ·  ", awaiting), "c-muted", "t-12", "mt-8").In(card);
            }

            if (ship.DroneSlots > 0)
            {
                // This card appears only for hulls with drone slots.
                VisualElement card = K.Card("mb-8").In(into);
                VisualElement head = K.Box("row", "mb-12").In(card);
                K.Icon("target", 18f, Theme.TextPrimary).In(head);
                K.Text(I18n.T("categories.drones"), "t-16", "t-medium", "ml-8", "grow").In(head);

                int used = 0;
                foreach (FittedDrone fd in p.FittedDrones) if (fd.ShipTypeId == p.ActiveShipId) used += fd.Count;
                K.Text(I18n.T("ui.ship.slotsUsed", ("used", used), ("total", ship.DroneSlots)), "c-muted", "t-12").In(head);

                VisualElement grid = K.Box("row", "wrap-row").In(card);
                int filled = 0;
                // After the loop, these hold the last catalogue drone with a spare copy; every
                // empty drone socket offers that same drone.
                string fitId = "", fitName = "";

                // Drones on this ship first; the last drone with a spare fills the empty sockets.
                foreach (DroneInfo d in Session.Catalogue.Drones)
                {
                    int owned = 0, fittedAll = 0, here = 0;
                    foreach (OwnedDrone o in p.OwnedDrones) if (o.DroneId == d.Id) owned += o.Count;
                    foreach (FittedDrone f in p.FittedDrones)
                    {
                        if (f.DroneId != d.Id) continue;
                        fittedAll += f.Count;
                        if (f.ShipTypeId == p.ActiveShipId) here += f.Count;
                    }
                    string droneId = d.Id;
                    string droneName = I18n.Def("drones", d.NameKey);
                    // A fitted drone's socket shows the first letter of its name, and filled never
                    // exceeds the drone slot count.
                    for (int i = 0; i < here && filled < ship.DroneSlots; i++, filled++)
                        Socket(grid, droneName.Substring(0, 1), droneName, true,
                            () => Send(new ShopAction { Kind = ShopActionKind.UnfitDrone, DroneId = droneId }, droneName));
                    // Spares are counted across all ships, as with modules.
                    if (owned - fittedAll > 0)
                    {
                        fitId = droneId;
                        fitName = droneName;
                    }
                }

                // Without any spare drone, every empty socket links to the shop.
                for (; filled < ship.DroneSlots; filled++)
                {
                    if (fitId.Length > 0)
                    {
                        // Local copies, so the closures capture this build's values.
                        string droneId = fitId, fitLabel = fitName;
                        Socket(grid, "+", fitName, false,
                            () => Send(new ShopAction { Kind = ShopActionKind.FitDrone, DroneId = droneId }, fitLabel));
                    }
                    else
                        Socket(grid, "+", I18n.T("ui.ship.toShop"), false,
                            () => App.Shell.Open("trade.shop"));
                }
            }

            // The abilities: one socket each; tapping equips or unequips, only one is equipped at a time.
            VisualElement keyCard = K.Card("mb-8").In(into);
            VisualElement keyHead = K.Box("row", "mb-12").In(keyCard);
            K.Icon("zap", 18f, Theme.TextPrimary).In(keyHead);
            K.Text(I18n.T("categories.abilities"), "t-16", "t-medium", "ml-8", "grow").In(keyHead);
            VisualElement keyGrid = K.Box("row", "wrap-row").In(keyCard);
            foreach (AbilityInfo k in Session.Catalogue.Abilities)
            {
                // Only owned abilities get a socket, in catalogue order.
                if (!p.OwnedAbilityIds.Contains(k.Id)) continue;
                string keyId = k.Id;
                string keyName = I18n.Def("abilities", k.NameKey);
                bool onBoard = p.EquippedAbilityId == k.Id;
                // The equipped ability sends an unequip without an ability id; every other owned
                // ability sends an equip that carries its id.
                Socket(keyGrid, keyName.Substring(0, 1), keyName, onBoard, onBoard
                    ? (Action)(() => Send(new ShopAction { Kind = ShopActionKind.UnequipAbility }, keyName))
                    : () => Send(new ShopAction { Kind = ShopActionKind.EquipAbility, AbilityId = keyId }, keyName));
            }
            // With no ability owned, a single shop socket fills the grid.
            if (p.OwnedAbilityIds.Count == 0)
                Socket(keyGrid, "+", I18n.T("ui.ship.toShop"), false, () => App.Shell.Open("trade.shop"));
        }

        // ---- modules ---------------------------------------------------------------------

        void Modules(VisualElement into, ShipTypeInfo ship)
        {
            // Only the first section shown gets a true title flag; afterwards, titled also tells
            // whether anything was shown at all.
            bool titled = true;
            foreach (ModuleKind kind in Kinds)
            {
                List<ModuleInfo> tiers = Tiers(kind);
                // Owned modules of the kind, in chain order, whether fitted or spare.
                List<ModuleInfo> owned = tiers.FindAll(t => Owned(t.Id) > 0);
                int slots = SlotsFor(ship, kind);
                int fittedCount = Used(kind);
                // A kind is skipped when it has no modules, or has no slots and nothing owned;
                // with slots but nothing owned, the section still appears with a nothing-owned
                // note.
                if (tiers.Count == 0 || (slots <= 0 && owned.Count == 0)) continue;

                string head = slots <= 0 ? I18n.T("ui.noSlot") : I18n.T("ui.ship.slotsUsed", ("used", fittedCount), ("total", slots));
                K.Section(KindName(kind) + "  ·  " + head, titled).In(into);
                titled = false;

                if (owned.Count == 0)
                {
                    K.Text(I18n.T("ui.ship.nothingOwned"), "c-muted", "mb-8").In(into);
                    continue;
                }

                foreach (ModuleInfo m in owned)
                {
                    string moduleId = m.Id;
                    int here = Fitted(m.Id, true);
                    int all = Fitted(m.Id, false);
                    string name = ModuleName(m);
                    // room turns false once the active ship's slots of this kind are full, which
                    // hides the fit button on every row of the kind.
                    FitRow(into, ModuleIcon(m), name, Effect(m), Owned(m.Id), here, all,
                        fittedCount < slots,
                        () => Send(new ShopAction { Kind = ShopActionKind.FitModule, ModuleId = moduleId }, name),
                        () => Send(new ShopAction { Kind = ShopActionKind.UnfitModule, ModuleId = moduleId }, name));
                }
            }

            // A module fitted on the active hull that is no longer in the catalogue: it can still be
            // unfitted, or it would stay on the ship forever.
            foreach (FittedModule f in Session.Player.FittedModules)
            {
                // Only the active ship's non-empty entries whose id the catalogue lacks are
                // treated as retired.
                if (f.ShipTypeId != Session.Player.ActiveShipId || f.Count <= 0) continue;
                if (Module(f.ModuleId) != null) continue;

                // The retired heading is added only when no kind section came before; otherwise
                // retired rows follow the last section directly.
                if (titled) K.Section(I18n.T("ui.shop.retiredModules")).In(into);
                titled = false;

                string moduleId = f.ModuleId;
                // The raw id serves as the name and no fit action is given, so only unfit is
                // possible.
                FitRow(into, "package", f.ModuleId, I18n.T("ui.shop.retiredModule"), Owned(moduleId),
                    f.Count, Fitted(moduleId, false), false,
                    null,
                    () => Send(new ShopAction { Kind = ShopActionKind.UnfitModule, ModuleId = moduleId }, moduleId));
            }

            // Still true means no kind section and no retired row was added.
            if (titled) Nothing(into, I18n.T("shop.emptyModulesOwned"));
        }

        void FitRow(VisualElement into, string icon, string name, string effect, int owned, int fittedHere, int fittedAll, bool room, Action fit, Action unfit)
        {
            VisualElement row = K.Box("d-row").In(into);

            VisualElement orb = K.Box("d-li__orb").In(row);
            // An icon name containing a dot goes to ItemArt with the session; a name without one
            // is drawn as a plain icon.
            if (icon.Contains("."))
                ItemArt.Icon(Session, icon, 34f).In(orb);
            else
                K.Icon(icon, 22f, Theme.TextPrimary).In(orb);

            VisualElement text = K.Col("grow").In(row);
            K.Text(name, "t-14", "t-medium").In(text);
            if (!string.IsNullOrEmpty(effect)) K.Text(effect, "c-2", "t-12", "wrap").In(text);

            string count = I18n.T("shop.ownedFitted", ("owned", owned), ("fitted", fittedHere));
            // Copies fitted elsewhere are noted apart. Example: 3 fitted overall and 1 here add a
            // note with a count of 2.
            if (fittedAll > fittedHere) count += "  ·  " + I18n.T("ui.ship.onOtherShips", ("count", fittedAll - fittedHere));
            K.Text(count, "d-li__sub").In(text);

            // Fit shows only with a spare copy, room on the ship and a fit action; unfit shows
            // whenever this ship has at least one fitted.
            if (owned - fittedAll > 0 && room && fit != null)
            {
                Button btn = K.Button(I18n.T("shop.fit"), fit, K.Tone.Primary, K.Size.S);
                btn.SetEnabled(!desk.Busy);
                btn.AddToClassList("ml-8");
                btn.In(row);
            }
            if (fittedHere > 0)
            {
                Button btn = K.Button(I18n.T("shop.unfit"), unfit, K.Tone.Secondary, K.Size.S);
                btn.SetEnabled(!desk.Busy);
                btn.AddToClassList("ml-8");
                btn.In(row);
            }
        }

        void Nothing(VisualElement into, string text)
        {
            K.Empty(text).In(into);
            VisualElement go = K.Box("row", "mb-8").In(into);
            // Gives every empty list on the page the same way to the shop.
            K.Button(I18n.T("ui.ship.toShop"), () => App.Shell.Open("trade.shop"), K.Tone.Secondary, K.Size.S).In(go);
        }

        // ---- drones ----------------------------------------------------------------------

        void Drones(VisualElement into, ShipTypeInfo ship)
        {
            PlayerState p = Session.Player;
            int fittedHere = 0;
            // Drones of all types fitted to the active ship; this one total decides whether any
            // row has room.
            foreach (FittedDrone f in p.FittedDrones) if (f.ShipTypeId == p.ActiveShipId) fittedHere += f.Count;

            string head = ship.DroneSlots <= 0 ? I18n.T("ui.ship.noDroneSlots") :
                I18n.T("ui.ship.slotsUsed", ("used", fittedHere), ("total", ship.DroneSlots));
            K.Section(I18n.T("categories.drones") + "  ·  " + head).In(into);

            int shown = 0;
            foreach (DroneInfo d in Session.Catalogue.Drones)
            {
                int owned = 0, fitted = 0, fittedAll = 0;
                foreach (OwnedDrone o in p.OwnedDrones) if (o.DroneId == d.Id) owned += o.Count;
                // Only owned drones are listed.
                if (owned <= 0) continue;
                foreach (FittedDrone f in p.FittedDrones)
                {
                    if (f.DroneId != d.Id) continue;
                    fittedAll += f.Count;
                    if (f.ShipTypeId == p.ActiveShipId) fitted += f.Count;
                }
                shown++;
                string droneId = d.Id;
                string name = I18n.Def("drones", d.NameKey);
                // The drone id itself is passed as the row's icon name.
                FitRow(into, d.Id, name, I18n.T("shop.droneCore", ("hull", d.Hull), ("damage", d.Damage)), owned, fitted, fittedAll,
                    fittedHere < ship.DroneSlots,
                    () => Send(new ShopAction { Kind = ShopActionKind.FitDrone, DroneId = droneId }, name),
                    () => Send(new ShopAction { Kind = ShopActionKind.UnfitDrone, DroneId = droneId }, name));
            }

            if (shown == 0) Nothing(into, I18n.T("shop.emptyDronesOwned"));
        }

        // ---- other owned stuff -----------------------------------------------------------

        void Extras(VisualElement into, ShipTypeInfo ship)
        {
            PlayerState p = Session.Player;
            Catalogue cat = Session.Catalogue;

            K.Section(I18n.T("categories.designs")).In(into);
            DesignInfo current = SelectedDesign(ship.Id);
            int designsShown = 0;
            foreach (DesignInfo d in cat.Designs)
            {
                // Designs for this hull that the pilot owns; the one SelectedDesign returns gets
                // the active badge instead of a select button.
                if (d.ShipTypeId != ship.Id || !p.OwnedDesignIds.Contains(d.Id)) continue;
                designsShown++;
                string designId = d.Id;
                string designName = I18n.Def("designs", d.NameKey);
                VisualElement row = K.Box("d-row").In(into);
                ShipArt.Show(K.Box("d-li__img").In(row), d.ShipTypeId, d);
                K.Text(designName, "t-14", "t-medium", "grow", "wrap").In(row);
                if (current != null && current.Id == d.Id)
                {
                    K.Badge(I18n.T("ui.active"), K.BadgeTone.Neutral).In(row);
                }
                else
                {
                    Button sel = K.Button(I18n.T("shop.select"),
                        () => Send(new ShopAction { Kind = ShopActionKind.SelectDesign, DesignId = designId }, designName), K.Tone.Primary, K.Size.S);
                    sel.SetEnabled(!desk.Busy);
                    sel.AddToClassList("ml-8");
                    sel.In(row);
                }
            }
            if (designsShown == 0) K.Empty(I18n.T("ui.ship.noDesigns")).In(into);

            // Designs not yet owned for this hull, with their price or marked as a reward.
            int offered = 0;
            foreach (DesignInfo d in cat.Designs)
            {
                if (d.ShipTypeId != ship.Id || p.OwnedDesignIds.Contains(d.Id)) continue;
                // The heading is added once, just before the first unowned design.
                if (offered++ == 0) K.Section(I18n.T("ui.ship.designsAvailable"), false).In(into);

                VisualElement cell = K.Box("d-row").In(into);
                ShipArt.Show(K.Box("d-li__img").In(cell), d.ShipTypeId, d);
                K.Text(I18n.Def("designs", d.NameKey), "t-14", "t-medium", "grow", "wrap").In(cell);
                if (d.RewardOnly)
                {
                    K.Badge(I18n.T("ui.ship.designReward"), K.BadgeTone.Neutral).In(cell);
                }
                else
                {
                    // Only the first price tag is displayed, even when several exist; premium and
                    // credits amounts get different colours.
                    PriceTag[] prices = PriceRules.Of(d);
                    if (prices.Length > 0)
                    {
                        K.CurrencyIcon(prices[0].Currency, 16).In(cell);
                        K.Text(I18n.Number(prices[0].Amount), "t-14").In(cell).style.marginLeft = 6;
                        // The last child is the amount text just added, so the colour lands on it.
                        cell[cell.childCount - 1].style.color = prices[0].Currency == Currency.Premium ? Theme.ValuePremium : Theme.ValueCredits;
                    }
                }
            }
            // The shop button appears when no design is owned or when some design is still
            // unowned.
            if (designsShown == 0 || offered > 0)
            {
                VisualElement go = K.Box("row", "mt-8", "mb-8").In(into);
                K.Button(I18n.T("ui.ship.toShop"), () =>
                {
                    // After opening, the shop page is looked up and asked to show designs; if it
                    // is missing or not a ShopPage, nothing more happens.
                    App.Shell.Open("trade.shop");
                    (App.Shell.Tree.Find("trade.shop")?.Page as ShopPage)?.SelectKind("designs");
                }, K.Tone.Secondary, K.Size.S, "store").In(go);
            }
        }

        void Held(VisualElement into)
        {
            PlayerState p = Session.Player;
            Catalogue cat = Session.Catalogue;

            K.Section(I18n.T("categories.ammo"), false).In(into);
            foreach (AmmoInfo a in cat.Ammo)
            {
                long n = Session.AmmoCount(a.Id);
                // Infinite ammo is always listed; other ammo only with a positive count.
                if (n <= 0 && !a.Infinite) continue;
                VisualElement row = K.Box("d-row").In(into);
                VisualElement text = K.Col("grow").In(row);
                K.Text(I18n.Def("ammo", a.NameKey), "t-14", "t-medium").In(text);
                // The damage multiplier is shown with one decimal, e.g. 1.5.
                K.Text(I18n.T("shop.ammoEffect", ("multiplier", a.DamageMultiplier.ToString("0.0"))), "d-li__sub").In(text);
                K.Text(a.Infinite ? I18n.T("ui.ship.unlimited") : I18n.Number(n),
                    "t-14", "t-medium", a.Infinite ? "c-muted" : "c-text").In(row);
            }

            // The cargo hold: what the ship carries, against its capacity.
            K.Section(I18n.T("hud.cargo") + "  ·  " + GameSession.CargoUnits(p) + " / " + p.CargoCapacity, false).In(into);
            int rows = 0;
            foreach (CargoHolding h in p.Cargo)
            {
                // Only holdings above zero make a row; the count decides whether the shop link
                // appears instead.
                if (h.Count <= 0) continue;
                rows++;
                VisualElement row = K.Box("d-row").In(into);
                K.ResourceIcon(h.ResourceId, 26f, row);
                K.Text(Session.NameOf(h.ResourceId), "t-14", "t-medium", "grow").In(row);
                K.Text(I18n.Number(h.Count), "t-14", "t-medium").In(row);
            }
            if (rows == 0) Nothing(into, I18n.T("cargoModule.empty"));
        }
    }
}
