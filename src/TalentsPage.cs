using System;
using System.Collections.Generic;
using Priviria.V1;
using UnityEngine;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;
using Label = UnityEngine.UIElements.Label;

namespace Selbevan.Client
{
    /// <summary>
    /// The talent tree, with every number the server reports: the rank a talent is on, its cost, what
    /// each rank gives, and what is missing. Servicing the ship - this page's other action - must
    /// happen at a station.
    /// </summary>
    public class TalentsPage : DeckPage
    {
        public override string Id => "talents";
        public override string Icon => "zap";

        const float PendingSeconds = 6f;

        string selectedId = "";
        string notice = "";
        bool noticeError;
        float noticeUntil;
        float pendingUntil;
        bool confirmRespec;
        TalentTreeView tree;
        bool sheetOpen;
        string branch = "";
        readonly PriceUi.Choices choices = new PriceUi.Choices();
        const string RespecKey = "respec";
        Currency respecPaidWith = Currency.Money;

        int lastFree = -1;
        int lastTotal = -1;

        public TalentsPage(GameSession session, SelbevanApp app) : base(session, app)
        {
            session.ShopResultReceived += OnResult;
            session.PlayerStateChanged += OnPlayerState;
            session.PhaseChanged += () =>
            {
                // Leaving play forgets the counts, so the first state of the next session is not
                // taken for a level-up, and drops any pending request.
                if (Session.Phase != SessionPhase.Playing) { lastFree = lastTotal = -1; pendingUntil = 0; }
            };
            // The split view needs room the narrow screen does not have; compact keeps it two
            // columns on tablets and harbour widths.
            Root.RegisterCallback<GeometryChangedEvent>(e =>
                Root.EnableInClassList("tl-page--compact", e.newRect.width < 1240f));

            PageTouch.Mark(Root);
            if (Narrow)
            {
                // The branch swiper changes trees; sideways on a sheet or a confirm must not.
                Swipe(Root, (dir) =>
                {
                    if (sheetOpen || confirmRespec || !Showing) return;
                    PageTouch.Swiped();
                    var next = StepId(Branches(), branch, dir);
                    if (next == branch) return;
                    branch = next;
                    Refresh();
                });
            }
        }

        /// <summary>
        /// Back on a phone closes the thing in front of the tree before it leaves: a confirm, then
        /// the talent sheet.
        /// </summary>
        public override bool Back()
        {
            if (!confirmRespec && !sheetOpen) return false;
            if (confirmRespec) confirmRespec = false; else sheetOpen = false;
            Refresh();
            return true;
        }

        List<string> Branches()
        {
            var branches = new List<string>();
            var catalogue = Session.Catalogue;
            if (catalogue == null) return branches;
            foreach (var info in catalogue.Talents)
                if (!branches.Contains(info.Branch)) branches.Add(info.Branch);
            return branches;
        }

        static string BranchName(string id)
        {
            var key = "talentBranches." + id;
            return I18n.Has(key) ? I18n.T(key) : I18n.T("ui.talents.otherBranch");
        }

        bool Showing => App.Shell != null && App.Shell.IsOpen && App.Shell.CurrentId == Id;

        bool Pending => Time.unscaledTime < pendingUntil;

        public override void Show()
        {
            confirmRespec = false;
            sheetOpen = false;
            Refresh();
        }

        void OnPlayerState()
        {
            // Any new player state ends the pending window, since the server has answered in some
            // form.
            pendingUntil = 0;

            var player = Session.Player;
            if (player == null) return;
            // A jump in the total is a level-up; another free point lands in the log, so it cannot
            // be missed because this page is closed.
            if (lastTotal >= 0 && player.TalentPointsTotal > lastTotal && player.TalentPointsFree > lastFree)
                Session.Notify(I18n.T("ui.talents.newPoint", ("count", player.TalentPointsFree - lastFree)));
            lastFree = player.TalentPointsFree;
            lastTotal = player.TalentPointsTotal;
        }

        void OnResult(ShopResult result)
        {
            if (result.Kind != ShopActionKind.SpendTalent &&
                result.Kind != ShopActionKind.RespecTalents) return;

            // An empty reason counts as success as well as "ok".
            var ok = result.Reason == "ok" || string.IsNullOrEmpty(result.Reason);
            // A failure ends the pending window even when the page is hidden; the notice itself is
            // only built while the page shows.
            if (!ok) pendingUntil = 0;
            if (!Showing) return;

            if (ok)
            {
                // A mixed price paid more than one way; the echo says which it was.
                var paidWith = result.Currency == Currency.Premium || result.Currency == Currency.Money
                    ? result.Currency : respecPaidWith;
                notice = result.Kind == ShopActionKind.RespecTalents
                    ? (paidWith == Currency.Premium
                        ? I18n.T("ui.prices.done.respecPremium", ("amount", I18n.Number(result.Price)))
                        : I18n.T("ui.talents.respecDone", ("amount", I18n.Number(result.Price))))
                    : I18n.T("ui.talents.spendDone");
            }
            else notice = PriceRules.ReasonText(result.Reason,
                result.Kind == ShopActionKind.RespecTalents ? respecPaidWith : Currency.Premium);
            noticeError = !ok;
            noticeUntil = Time.unscaledTime + 4f;
            Refresh();

            // Fires 200 ms after the 4-second notice expires, redrawing once so the notice
            // disappears without waiting for another event.
            Root.schedule.Execute(() => { if (Showing && Time.unscaledTime >= noticeUntil) Refresh(); })
                .StartingIn(4200);
        }

        void Send(ShopAction action)
        {
            if (Pending) return;
            // A second send is dropped while one is pending; a result or a new player state clears
            // the window early, otherwise it lapses after PendingSeconds so the buttons cannot
            // stay off for good.
            pendingUntil = Time.unscaledTime + PendingSeconds;
            notice = "";
            Session.Shop(action);
            Refresh();

            // Runs just after the pending window would lapse (6000 + 100 ms) so the spend and
            // respec buttons come back on even when no answer ever arrived.
            Root.schedule.Execute(() => { if (Showing && !Pending) Refresh(); })
                .StartingIn((long)(PendingSeconds * 1000) + 100);
        }

        /// <summary>
        /// Whether the talent can be spent: every requirement is learned to its full rank. A free
        /// point is a separate fact, shown beside the button rather than folded into this.
        /// </summary>
        static bool Unlocked(TalentInfo info, Dictionary<string, TalentInfo> byId, Dictionary<string, int> ranks)
        {
            foreach (var id in info.Requires)
            {
                // A requirement missing from the catalogue can never be met, so the talent stays
                // locked.
                if (!byId.TryGetValue(id, out var required)) return false;
                // A talent the player has never learned has no entry and reads as rank 0.
                ranks.TryGetValue(id, out var rank);
                // Only the full rank of a requirement counts; a partly learned one still locks.
                if (rank < required.MaxRank) return false;
            }
            return true;
        }

        static string Name(TalentInfo info) => I18n.Def("talents", info.NameKey);

        static string Decimal(double value, string format = "0.##")
            => value.ToString(format, I18n.Locale == "de" ? System.Globalization.CultureInfo.GetCultureInfo("de-DE")
                : System.Globalization.CultureInfo.GetCultureInfo("en-US"));

        /// <summary>
        /// What one rank gives, in the answer's own units - the numbers the authored text of a
        /// card cannot carry as they balance. Null when no language has a template for the kind:
        /// the card then shows the authored line and nothing more.
        /// </summary>
        static string EffectValue(TalentInfo info)
        {
            var key = "talentEffectValue." + info.EffectKind;
            if (!I18n.Has(key)) return null;
            string value;
            switch (info.EffectKind)
            {
                // A whole percentage reads better than the raw fraction.
                case "damage_multiplier":
                case "cargo_capacity":
                    // The per-rank fraction is shown as a whole percentage: 0.05 becomes "5".
                    value = Decimal(Math.Round(info.PerRank * 100), "0");
                    break;

                case "max_shield":
                case "repair_per_second":
                case "energy_regen":
                case "collect_radius":
                    value = Decimal(info.PerRank);
                    break;
                // A template for a kind this switch does not format yields no line rather than a
                // raw number.
                default: return null;
            }
            return I18n.T(key, ("value", value));
        }

        /// <summary>
        /// The player's number the talent changes, in prose rather than a bare figure. Null when
        /// the kind is unknown or the session does not have the value.
        /// </summary>
        string ShipValue(string effectKind, PlayerState player)
        {
            string value;
            switch (effectKind)
            {
                case "damage_multiplier":
                    // A multiplier of zero or below is shown as 1, the unchanged value.
                    value = Decimal(player.DamageMultiplier > 0 ? player.DamageMultiplier : 1);
                    break;
                case "max_shield":
                    if (!Session.HasSelf) return null;
                    value = I18n.Number(Session.Self.MaxShield);
                    break;
                case "repair_per_second":
                    value = Decimal(player.RepairPerSecond);
                    break;
                case "energy_regen":
                    value = Decimal(player.EnergyRegenPerSecond);
                    break;
                case "cargo_capacity":
                    // Zero or negative capacity is shown as unlimited rather than as a number.
                    if (player.CargoCapacity <= 0) return I18n.T("ui.talents.unlimited");
                    value = I18n.Number(player.CargoCapacity);
                    break;
                case "collect_radius":
                    if (player.CollectRadius <= 0) return null;
                    value = Decimal(player.CollectRadius);
                    break;
                default: return null;
            }
            return I18n.T("ui.talents.shipValue." + effectKind, ("value", value));
        }

        public override void Refresh()
        {
            // The tree's scroll position is read before the clear so it can be restored after the
            // rebuild.
            float scroll = tree != null ? tree.Scroll.scrollOffset.y : 0f;
            tree = null;
            Root.Clear();

            var player = Session.Player;
            var catalogue = Session.Catalogue;
            // Without both the player and the catalogue the page stays empty apart from the
            // cleared root.
            if (player == null || catalogue == null) return;

            Header(I18n.T("ui.page.talents"), Root);

            // Returning here keeps nodes[0] below from being read on an empty list.
            if (catalogue.Talents.Count == 0)
            {
                Ui.In(K.Empty(I18n.T("ui.talents.empty")), Root);
                return;
            }

            var byId = new Dictionary<string, TalentInfo>();
            foreach (var info in catalogue.Talents) byId[info.Id] = info;

            var ranks = new Dictionary<string, int>();
            foreach (var talent in player.Talents)
                if (byId.ContainsKey(talent.TalentId)) ranks[talent.TalentId] = talent.Rank;

            // Every talent, maxed or not, so the whole tree is one continuous map.
            var nodes = new List<TalentNode>();
            foreach (var info in catalogue.Talents)
            {
                ranks.TryGetValue(info.Id, out var rank);

                // Order matters: maxed wins over locked, and locked wins over having enough
                // points. Ready means unlocked with at least CostPerRank free points; Open means
                // unlocked without them.
                var state = rank >= info.MaxRank ? TalentNodeState.Maxed
                    : (LevelGated(info, rank, player) || !Unlocked(info, byId, ranks)) ? TalentNodeState.Locked
                    : player.TalentPointsFree >= info.CostPerRank ? TalentNodeState.Ready : TalentNodeState.Open;

                nodes.Add(new TalentNode { Info = info, Rank = rank, State = state });
            }

            // A selection that no longer exists in the catalogue is replaced as well as an empty
            // one.
            if (!byId.ContainsKey(selectedId))
            {
                // Nothing is selected yet: start on the talent worth doing next (otherwise the first).
                selectedId = nodes[0].Info.Id;
                foreach (var node in nodes)
                    if (node.State == TalentNodeState.Ready) { selectedId = node.Info.Id; break; }
            }

            // Falls back to the first node if the selected id is somehow not among the nodes.
            var selected = nodes[0];
            foreach (var node in nodes)
                if (node.Info.Id == selectedId) selected = node;

            if (Narrow)
            {
                RefreshNarrow(player, catalogue, nodes, selected, byId, ranks, scroll);
                return;
            }

            var row = Ui.In(K.Box("d-cols"), Root);

            // No fixed size here: the strip takes its natural width, and the column around it is what
            // absorbs the change.
            var form = Ui.In(K.Box("d-col"), row);
            Ui.In(Points(player, catalogue), form);

            // The tree keeps its own geometry in layout units: at the same framing the detail column
            // scales like everything else, and the tree grows or shrinks with the window instead of
            // being re-fitted on every change of scale.
            tree = Ui.In(new TalentTreeView(nodes, selectedId, (id) => { selectedId = id; Refresh(); }), form);
            // The offset is set on the next scheduler tick, after the new tree has content to
            // scroll.
            if (scroll > 0f)
            {
                var keep = tree;
                keep.schedule.Execute(() => keep.Scroll.scrollOffset = new Vector2(0, scroll));
            }

            Ui.In(Detail(selected, player, byId, ranks), row);

            if (confirmRespec) Ui.In(RespecDialog(player), Root);
        }

        VisualElement Points(PlayerState player, Catalogue catalogue)
        {
            var head = K.Box("tl-points");
            var free = player.TalentPointsFree;
            Ui.In(K.Text(I18n.Number(free), "tl-points__n", free > 0 ? "c-accent" : "c-muted"), head);

            var text = Ui.In(K.Col("grow"), head);
            Ui.In(K.Text(free > 0 ? I18n.T("ui.talents.pointsReady", ("count", free))
                : player.TalentPointsTotal > 0 ? I18n.T("ui.talents.pointsNone")
                : I18n.T("ui.talents.pointsNever"), "t-20", "t-medium"), text);

            var note = free > 0 ? I18n.T("ui.talents.pickHint")
                : player.LevelMax ? I18n.T("ui.talents.levelMax")
                : catalogue.TalentPointsPerLevel <= 0 ? ""
                : player.Level < catalogue.TalentFirstPointLevel
                    ? I18n.T("ui.talents.firstPoint", ("level", catalogue.TalentFirstPointLevel))
                : I18n.T("ui.talents.nextPoint", ("level", player.Level + 1));
            var total = I18n.T("ui.talents.total", ("total", I18n.Number(player.TalentPointsTotal)));
            // The total is always shown; the note is appended only when there is one.
            Ui.In(K.Text(note.Length > 0 ? total + "  ·  " + note : total, "c-2", "wrap", "mt-4"), text);

            if (player.Talents.Count > 0)
            {
                // The price offer, not one estimated amount: the respec can be paid whichever way
                // the player's balance covers.
                var respecBox = Ui.In(K.Box("tl-respec"), head);
                var row = Ui.In(K.Row(), respecBox);
                var prices = RespecPrices(player);
                Ui.In(Ui.Cls(PriceUi.Inline(prices, p => PriceUi.Affordable(player, p)), "mr-8"), row);
                var button = Ui.In(Ui.Cls(K.Button(I18n.T("ui.talents.respec"),
                    () => { confirmRespec = true; Refresh(); }, K.Tone.Secondary, K.Size.M, "rotate-cw"), "ml-8"), row);

                var canRespec = RespecPayable(player, prices);
                // The button stays off away from a station, when no offered price is affordable,
                // or while a request is pending.
                button.SetEnabled(player.AtStation && canRespec && !Pending);
                // Say why the button is off before the request is made.
                if (!player.AtStation)
                    Ui.In(K.Text(I18n.T("ui.talents.respecStation"), "c-muted", "t-12", "right-text", "mt-4"), respecBox);
                else if (!canRespec && prices.Length > 0)
                    Ui.In(K.Text(PriceUi.Short(player, prices[0]), "c-danger", "t-12", "right-text", "mt-4"), respecBox);
            }

            return head;
        }

        /// <summary>
        /// The selected talent's ranks and what one costs; it changes as the selection does. Wrapped
        /// in a scroll with the spend row pinned below, so a long card never pushes the button off
        /// the panel.
        /// </summary>
        VisualElement Detail(TalentNode node, PlayerState player, Dictionary<string, TalentInfo> byId, Dictionary<string, int> ranks)
        {
            var info = node.Info;
            var side = K.Box("d-side", "glass", "tl-side");
            var body = Ui.In(K.Scroll("grow"), side).contentContainer;

            Intro(body, info, true);
            Ranks(body, node, player);
            var missing = Requires(body, info, byId, ranks);

            var foot = Ui.In(K.Box("tl-foot"), side);
            // A notice shows only until noticeUntil, four seconds after the result.
            if (notice.Length > 0 && Time.unscaledTime < noticeUntil)
                Ui.In(Ui.Cls(K.Notice(noticeError ? K.NoticeTone.Danger : K.NoticeTone.Info, notice), "mb-12"), foot);

            var hint = Hint(node, missing);
            if (hint.Length > 0) Ui.In(K.Text(hint, "c-2", "wrap", "mb-12"), foot);

            Ui.In(Ui.Cls(SpendButton(node), "k-btn--block"), foot);
            return side;
        }

        /// <summary>
        /// The talent in plain terms: its icon in a tree orb, the branch and tier beside it, and what
        /// it does. Shared by the wide detail column and the narrow rank sheet. withName is off on a
        /// phone, where the header already carries the name.
        /// </summary>
        void Intro(VisualElement body, TalentInfo info, bool withName)
        {
            var head = Ui.In(K.Row("mb-12"), body);
            var orb = Ui.In(K.Box("tl-orb"), head);
            Ui.In(K.Icon(K.DefIcon(info.Id, TalentTreeView.IconName(info.Icon)), 26, Theme.TextPrimary), orb);
            Ui.In(K.Text(BranchName(info.Branch) + "  ·  "
                + I18n.T("ui.talents.tier", ("tier", info.Tier)), "c-2", "ml-12", "grow", "wrap"), head);

            if (withName) Ui.In(K.Text(Name(info), "d-h2"), body);
            var effect = I18n.Def("talentEffects", info.EffectKey);
            if (effect != info.EffectKey && effect.Length > 0) Ui.In(K.Text(effect, "c-2", "wrap"), body);
            // The definitions name what a talent does, never by how much: a change to the numbers
            // would otherwise ship together with new authored text.
            var numbers = EffectValue(info);
            if (numbers != null) Ui.In(K.Text(numbers, "t-18", "t-medium", "wrap", "mt-12"), body);
        }

        /// <summary>
        /// What a rank is now, what the next would be, and what one rank costs. On a phone this
        /// sits on the sheet, beside the requirements.
        /// </summary>
        void Ranks(VisualElement body, TalentNode node, PlayerState player)
        {
            var info = node.Info;
            var figures = Ui.In(K.Box("row-top", "mt-18"), body);
            // A rank at or above the maximum shows no next rank.
            var atMax = node.Rank >= info.MaxRank;
            Ui.In(K.Stat(I18n.T("ui.talents.rankNow"), I18n.T("ui.talents.rankOf", ("rank", node.Rank), ("max", info.MaxRank)), "c-text", true), figures);
            Ui.In(K.Stat(I18n.T("ui.talents.rankNext"), atMax ? "–" : I18n.T("ui.talents.rankOf", ("rank", node.Rank + 1), ("max", info.MaxRank)), atMax ? "c-muted" : "c-2", true), figures);

            // Every rank in its own cell: the count alone says how far the talent is, not how far
            // it goes.
            Ui.In(Ui.Cls(TalentTreeView.Pips(node.Rank, info.MaxRank), "tl-pips--wide", "mt-8", "mb-12"), body);

            // Colour flags over-spend, not rank state.
            Ui.In(K.KeyValue(I18n.T("ui.talents.cost"),
                I18n.T("ui.talents.costPoints", ("count", info.CostPerRank)),
                !atMax && player.TalentPointsFree < info.CostPerRank ? "c-danger" : null), body);

            // What the current rank is already doing for the ship. Unknown kinds and a value the
            // session does not have show no line at all rather than a number this client invented.
            var shipKey = "ui.talents.ship." + info.EffectKind;
            var shipValue = ShipValue(info.EffectKind, player);
            // The line needs both a value and a label key; either missing hides it.
            if (shipValue != null && I18n.Has(shipKey))
                Ui.In(K.KeyValue(I18n.T(shipKey), shipValue), body);
        }

        static bool LevelGated(TalentInfo info, int rank, PlayerState player)
            => rank <= 0 && info.MinLevel > 0 && player.Level < info.MinLevel;

        /// <summary>
        /// Lists everything the talent waits on: a level and each required talent, with how far that
        /// one has come; the missing ones in order, ready to be named in a hint. Presentation only - the
        /// server enforces the spend. A name opens that talent's detail, so the list can be followed up
        /// the tree.
        /// </summary>
        List<string> Requires(VisualElement body, TalentInfo info, Dictionary<string, TalentInfo> byId, Dictionary<string, int> ranks, bool first = false)
        {
            Ui.In(K.Section(I18n.T("ui.talents.requires"), first), body);
            var missing = new List<string>();

            if (info.MinLevel > 0)
            {
                // With no player the level counts as not reached.
                var reached = Session.Player != null && Session.Player.Level >= info.MinLevel;
                var lvl = Ui.In(K.Row("tl-req"), body);
                Ui.In(K.Icon(reached ? "check" : "lock", 14, reached ? Theme.Success : Theme.TextMuted), lvl);
                Ui.In(K.Text(I18n.T("ui.talents.fromLevel", ("level", info.MinLevel)), reached ? "c-2" : "c-danger", "ml-8", "grow"), lvl);
                if (!reached) missing.Add(I18n.T("ui.talents.fromLevel", ("level", info.MinLevel)));
            }

            if (info.Requires.Count == 0 && info.MinLevel <= 0)
                Ui.In(K.Text(I18n.T("ui.talents.requiresNone"), "c-2", "wrap"), body);

            foreach (var id in info.Requires)
            {
                var row = Ui.In(K.Row("tl-req"), body);
                if (!byId.TryGetValue(id, out var required))
                {
                    Ui.In(K.Icon("lock", 14, Theme.TextMuted), row);
                    Ui.In(K.Text(I18n.T("ui.talents.unknownTalent"), "c-muted", "ml-8", "grow"), row);
                    // An unknown requirement is still named in the hint so the lock has a reason.
                    missing.Add(I18n.T("ui.talents.unknownTalent"));
                    continue;
                }

                ranks.TryGetValue(id, out var rank);
                var done = rank >= required.MaxRank;
                if (!done) missing.Add(Name(required));

                Ui.In(K.Icon(done ? "check" : "lock", 14, done ? Theme.Success : Theme.TextMuted), row);
                var label = Ui.In(K.Text(Name(required), "ml-8", "grow", "wrap"), row);
                if (!done) label.AddToClassList("c-2");
                Ui.In(K.Text(I18n.T("ui.talents.rankOf", ("rank", rank), ("max", required.MaxRank)), "t-medium", done ? "c-success" : "c-2"), row);

                // Following a requirement moves both the selection and the tab a narrow screen is
                // showing to that talent.
                var target = id;
                var targetBranch = required.Branch;
                row.AddToClassList("tl-req--click");
                // Setting branch too keeps the narrow pager on the tree of the followed talent.
                Ui.OnTap(row, () => { selectedId = target; branch = targetBranch; Refresh(); });
            }

            return missing;
        }

        /// <summary>
        /// One line saying what the talent is waiting on, so "Locked" is never the whole story.
        /// Maxed reads as done rather than missing a requirement - there is nothing left to ask for.
        /// </summary>
        static string Hint(TalentNode node, List<string> missing)
        {
            // Rank is checked before state, so a maxed talent reads as done.
            if (node.Rank >= node.Info.MaxRank) return I18n.T("ui.talents.hintMaxed");
            if (node.State == TalentNodeState.Locked)
                return I18n.T("ui.talents.hintLocked", ("names", string.Join(", ", missing)));
            if (node.State == TalentNodeState.Open) return I18n.T("ui.talents.hintNoPoints");
            // A ready talent needs no hint.
            return "";
        }

        Button SpendButton(TalentNode node)
        {
            var id = node.Info.Id;
            var button = K.Button(I18n.T(Pending ? "ui.talents.spending" : "ui.talents.spend"),
                () => Send(new ShopAction { Kind = ShopActionKind.SpendTalent, TalentId = id }),
                K.Tone.Primary, K.Size.L, "plus");
            button.SetEnabled(node.State == TalentNodeState.Ready && !Pending);
            return button;
        }

        // ---- narrow --------------------------------------------------------------------------

        void RefreshNarrow(PlayerState player, Catalogue catalogue, List<TalentNode> nodes, TalentNode selected,
            Dictionary<string, TalentInfo> byId, Dictionary<string, int> ranks, float scroll)
        {
            var branches = Branches();
            // An unknown or empty branch falls back to the selected talent's tree.
            if (!branches.Contains(branch)) branch = selected.Info.Branch;
            // An open sheet forces its talent's branch, so the tree behind it matches.
            if (sheetOpen) branch = selected.Info.Branch;
            var index = branches.IndexOf(branch);

            var screen = Ui.In(K.Box("grow", "tl-phone"), Root);

            // Step through the trees one at a time: half a tree is enough to follow links at this size.
            var pager = Ui.In(K.Box("tl-pager"), screen);
            // index is fixed at build time; the buttons are disabled at either end, so index - 1
            // and index + 1 stay in range.
            var back = Ui.In(K.IconButton("chevron-left", () => { branch = branches[index - 1]; Refresh(); }), pager);
            back.SetEnabled(index > 0);
            var label = Ui.In(K.Col("grow", "center"), pager);
            // The branch's spent ranks out of its total, beside its name.
            var spent = 0;
            var inReach = 0;
            var inBranch = new List<TalentNode>();
            foreach (var node in nodes)
            {
                if (node.Info.Branch != branch) continue;
                inBranch.Add(node);
                // A rank above the maximum is counted only up to it, so spent never exceeds
                // inReach.
                spent += Mathf.Min(node.Rank, node.Info.MaxRank);
                inReach += node.Info.MaxRank;
            }
            Ui.In(K.Text(BranchName(branch) + "  ·  "
                + I18n.T("ui.talents.branchRanks", ("ranks", spent), ("max", inReach)),
                "t-16", "t-medium", "nowrap"), label);
            var dots = Ui.In(K.Row("mt-4"), label);
            for (int i = 0; i < branches.Count; i++)
                Ui.In(K.Box("tl-dot"), dots).EnableInClassList("tl-dot--on", i == index);
            var forward = Ui.In(K.IconButton("chevron-right", () => { branch = branches[index + 1]; Refresh(); }), pager);
            forward.SetEnabled(index < branches.Count - 1);

            // A swipe across the tree would be read as a tap once the finger has moved; its own
            // scroll still rides the page swipe, which carries vertical travel too.
            tree = Ui.In(new TalentTreeView(inBranch, sheetOpen ? selectedId : "",
                id => { if (PageTouch.JustSwiped) return; selectedId = id; sheetOpen = true; Refresh(); }, single: true), screen);
            if (scroll > 0f)
            {
                var keep = tree;
                keep.schedule.Execute(() => keep.Scroll.scrollOffset = new Vector2(0, scroll));
            }

            // The bottom row holds the respec; spending happens on the talent sheet.
            var bar = ActionBar(Root);
            var noticing = notice.Length > 0 && Time.unscaledTime < noticeUntil;

            // The confirm takes over the screen; the spacer keeps the bottom row in place with
            // nothing in it.
            if (confirmRespec) { RespecSheet(screen, player); Ui.In(K.Spacer(), bar); return; }

            if (sheetOpen)
            {
                PageTouch.Sheet(screen, Name(selected.Info),
                    () => { sheetOpen = false; Refresh(); },
                    out var card, out var body, wide: true);
                // The sheet is the talent; its actions go on the page's bottom row.
                Ui.Show(body, false);

                var top = Ui.In(K.Box("row-top"), card);
                var phoneText = Ui.In(K.Col("grow"), top);
                Intro(phoneText, selected.Info, false);
                var missing = Requires(phoneText, selected.Info, byId, ranks);
                var figures = Ui.In(K.Col("tl-sheet__figures"), top);
                Ranks(figures, selected, player);

                Ui.In(K.Text(noticing ? notice : Hint(selected, missing), noticing
                    ? (noticeError ? "c-danger" : "c-success") : "c-2", "wrap", "grow", "mr-8"), bar);
                Ui.In(Ui.Cls(SpendButton(selected), "no-shrink"), bar);
                return;
            }

            var free = player.TalentPointsFree;
            var info = Ui.In(K.Col("grow", "mr-8"), bar);
            if (noticing) Ui.In(K.Text(notice, "wrap", noticeError ? "c-danger" : "c-success"), info);
            else
            {
                // What the spare point is and that the talents are the thing to do with it, not the
                // ship; the count alone said how many but not what to open.
                Ui.In(K.Text(free > 0 ? I18n.Number(free) + " " + I18n.T("ui.talents.pointsReady", ("count", free))
                    : player.TalentPointsTotal > 0 ? I18n.T("ui.talents.pointsNone")
                    : I18n.T("ui.talents.pointsNever"), "t-16", "t-medium", free > 0 ? "c-accent" : "c-text", "nowrap"), info);
                Ui.In(K.Text(free > 0 ? I18n.T("ui.mp.talents.tapHint")
                    : I18n.T("ui.talents.total", ("total", I18n.Number(player.TalentPointsTotal))), "t-12", "c-muted", "nowrap"), info);
            }
            if (player.Talents.Count > 0)
            {
                // The price offer, with every way it can be paid.
                Ui.In(Ui.Cls(PriceUi.Inline(RespecPrices(player), p => PriceUi.Affordable(player, p)), "mr-8"), bar);
                Ui.In(Ui.Cls(K.Button(I18n.T("ui.talents.respec"), () => { confirmRespec = true; Refresh(); },
                    K.Tone.Secondary, K.Size.M, "rotate-cw"), "no-shrink"), bar).SetEnabled(!Pending);
            }
        }

        /// <summary>
        /// Asks before the whole tree is refunded, priced as the server will be asked. Mixed prices
        /// carry their own credits-or-premium picker here too.
        /// </summary>
        void RespecSheet(VisualElement host, PlayerState player)
        {
            PageTouch.Sheet(host, I18n.T("ui.talents.respecTitle"), () => { confirmRespec = false; Refresh(); }, out var card, out var body);
            Ui.In(K.Text(I18n.T("ui.talents.respecBody"), "wrap", "c-2"), card);
            var chosen = RespecPrice(card, player, "mt-12", "t-30", 20f);

            // Affordability is checked on the chosen price, not on any offered one.
            var affordable = chosen.HasValue && PriceUi.Affordable(player, chosen.Value);
            PageTouch.Action(body, I18n.T("shop.cancel"), () => { confirmRespec = false; Refresh(); }, K.Tone.Ghost, null);
            // The sheet closes on confirm inside Respec, before the request is sent.
            PageTouch.Action(body, I18n.T("ui.talents.respecConfirm"), () => { if (chosen.HasValue) Respec(chosen.Value); },
                K.Tone.Danger, "rotate-cw")
                .SetEnabled(player.AtStation && affordable && player.Talents.Count > 0 && !Pending);
        }

        /// <summary>
        /// The respec offers this session carries. A null or unavailable price is no offer at all.
        /// </summary>
        static PriceTag[] RespecPrices(PlayerState player)
        {
            var offer = PriceRules.Respec(player);
            // PriceRules.None stands for no offer, so callers only test Length.
            return offer != null && !offer.Unavailable ? offer.Prices : PriceRules.None;
        }

        static bool RespecPayable(PlayerState player, PriceTag[] prices)
        {
            foreach (var p in prices) if (PriceUi.Affordable(player, p)) return true;
            return false;
        }

        /// <summary>
        /// The respec price plus, when live prices mix, the credits-or-premium picker - the choice
        /// remembered under the same key for both the wide dialog and the narrow sheet. Returns the
        /// chosen price; null when no price is known (nothing to ask with).
        /// </summary>
        PriceTag? RespecPrice(VisualElement body, PlayerState player, string gap, string numberClass, float iconSize)
        {
            var prices = RespecPrices(player);
            // With no price the confirm buttons stay disabled, since chosen is null.
            if (prices.Length == 0)
            {
                Ui.In(K.Text(I18n.T("ui.prices.unavailable"), "c-muted", "wrap", gap), body);
                return null;
            }
            // The remembered choice is shared by the wide dialog and the narrow sheet under
            // RespecKey.
            var chosen = choices.Get(RespecKey, prices);
            // The picker appears only when more than one price is offered.
            if (prices.Length > 1)
            {
                Ui.In(K.Text(I18n.T("ui.prices.payWith"), "c-muted", "t-12", gap, "mb-4"), body);
                Ui.In(PriceUi.Toggle(prices, chosen, p => PriceUi.Affordable(player, p), c => { choices.Set(RespecKey, c); Refresh(); }), body);
            }

            var line = Ui.In(K.Row(gap), body);
            Ui.In(K.Text(I18n.T("ui.talents.respecPrice"), "c-2", "grow"), line);
            var affordable = PriceUi.Affordable(player, chosen);
            Ui.In(Ui.Cls(K.Icon(PriceUi.Icon(chosen.Currency), iconSize, affordable ? PriceUi.Tint(chosen.Currency) : Theme.Danger), "mr-8"), line);
            Ui.In(K.Text(I18n.Number(chosen.Amount), numberClass, "t-light", affordable ? (chosen.Premium ? "c-premium" : "c-credits") : "c-danger"), line);

            if (!player.AtStation)
                Ui.In(K.Text(I18n.T("ui.talents.respecStation"), "c-danger", "wrap", "mt-8"), body);
            else if (!affordable)
            {
                Ui.In(K.Text(PriceUi.Short(player, chosen), "c-danger", "wrap", "mt-8"), body);
                // An affordable alternative is offered as a switch when the chosen price is out of
                // reach.
                var swap = PriceUi.Alternative(prices, chosen, p => PriceUi.Affordable(player, p));
                if (swap.HasValue) Ui.In(Ui.Cls(PriceUi.SwitchHint(swap.Value, c => { choices.Set(RespecKey, c); Refresh(); }), "mt-8"), body);
            }
            return chosen;
        }

        void Respec(PriceTag price)
        {
            confirmRespec = false;
            var action = new ShopAction { Kind = ShopActionKind.RespecTalents };
            PriceRules.Choose(action, price);
            // Remembered so a result without a clear currency and a failure text are worded for
            // the way this respec was paid.
            respecPaidWith = price.Currency;
            Send(action);
        }

        // ---- dialog --------------------------------------------------------------------------

        VisualElement RespecDialog(PlayerState player)
        {
            // Asks before the whole tree is given back and the price is paid. The price is priced the
            // way the server will be asked (PriceRules.Respec), with a mixed ladder's local choice.
            var scrim = K.Dialog(I18n.T("ui.talents.respecTitle"), out var body, out var row,
                () => { confirmRespec = false; Refresh(); }, width: 460f);
            scrim.AddToClassList("tl-scrim");

            Ui.In(K.Text(I18n.T("ui.talents.respecBody"), "wrap"), body);
            var chosen = RespecPrice(body, player, "mt-18", "d-price", 22f);

            var affordable = chosen.HasValue && PriceUi.Affordable(player, chosen.Value);
            Ui.In(K.Button(I18n.T("shop.cancel"), () => { confirmRespec = false; Refresh(); }, K.Tone.Ghost), row);
            Ui.In(K.Button(I18n.T("ui.talents.respecConfirm"), () => { if (chosen.HasValue) Respec(chosen.Value); },
                K.Tone.Danger, K.Size.M, "rotate-cw"), row)
                .SetEnabled(player.AtStation && affordable && player.Talents.Count > 0 && !Pending);
            return scrim;
        }
    }
}
