/*
 * Builds the clan depot, clan level and clan mission views into a given VisualElement from the
 * state ClanStore holds, and sends the player's button presses back to ClanStore or SocialActions
 * as requests. ShowStorage and ShowMissions ask the store for fresh data; Storage and Missions
 * then draw whatever the store holds at that moment, showing a loading line while that state is
 * still null. Picked stacks, picked goods and half-typed amounts live in fields that outlive one
 * draw. A chip or take button stores the choice and calls the refresh callback, which redraws the
 * panel with that choice applied. Level draws straight from store.Standing and store.Rules.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    // The clan's panels that live inside the dossier: the shared depot, the clan level, and the clan's
    // standing goals. They ride on data the server decided — every action is a request, and the server
    // refuses rather than trusting the client.
    public class ClanPanels
    {
        readonly GameSession session;
        readonly SelbevanApp app;
        readonly ClanStore store;
        readonly SocialActions actions;
        /// <summary>
        /// The redraw callback supplied by the owner; the chip and take buttons call it after
        /// changing a selection so the panel is rebuilt with the new highlight and input.
        /// </summary>
        readonly System.Action refresh;

        /// <summary>
        /// The amount fields are replaced on every draw, and the fresh field is stored here. The
        /// next draw reads the old field's text first so a typed amount survives the rebuild.
        /// Setting one to null makes the next draw fall back to the full count.
        /// </summary>
        KInput depositAmount;
        KInput withdrawAmount;

        // What the player has chosen in the storage cards — a carried good to send across, a stored stack
        // to take out. Empty until chosen.
        string depositKey = "";
        string withdrawKey = "";

        // The log page shown, counted from the newest entry down.
        int logPage;

        public ClanPanels(GameSession session, SelbevanApp app, ClanStore store, SocialActions actions, System.Action refresh)
        {
            this.session = session;
            this.app = app;
            this.store = store;
            this.actions = actions;
            this.refresh = refresh;
        }

        /// <summary>
        /// Phones get the single scrolling column in Columns and a one-card-wide mission list;
        /// every other device class gets the side-by-side layout.
        /// </summary>
        static bool Narrow => SelbevanApp.Device == DeviceClass.Phone;

        // The storage in two columns the way the other screens do — left the stock, right what can be put
        // into it.
        static void Columns(VisualElement into, out VisualElement left, out VisualElement right)
        {
            if (Narrow)
            {
                // One column that scrolls, so nothing runs off the bottom of a phone screen out of reach.
                VisualElement page = K.Scroll("grow").In(into).contentContainer;
                left = K.Box().In(page);
                right = K.Box("mt-18").In(page);
                return;
            }
            // On wider screens each column scrolls on its own, so a long depot list does not push
            // the deposit side out of view.
            VisualElement row = K.Box("d-cols").In(into);
            left = K.Scroll("d-col").In(row).contentContainer;
            right = K.Scroll("d-col", "ml-12").In(row).contentContainer;
        }

        // What an input field parses to, with a fallback so a half-typed number never reaches the server.
        static long Parse(KInput input, long fallback)
        {
            // A null field, an empty string or text such as "12a" all return the fallback.
            // Surrounding spaces are trimmed first, so " 40 " parses to 40.
            return input != null && long.TryParse(input.Value.Trim(), out long value) ? value : fallback;
        }

        /// <summary>
        /// Founder and Officer have their own labels; Member and any other role value fall through
        /// to the member label.
        /// </summary>
        static string RoleLabel(ClanRole role)
        {
            switch (role)
            {
                case ClanRole.Founder: return I18n.T("clan.role_founder");
                case ClanRole.Officer: return I18n.T("clan.role_officer");
                default: return I18n.T("clan.role_member");
            }
        }

        // Everything the player carries that can go into the depot: infinite ammo and fitted modules stay out.
        readonly struct Good
        {
            /// <summary>
            /// The key joins the numeric kind and the item id with a colon, matching the keys
            /// Storage builds for depot stacks. Goods of different kinds that share an id therefore
            /// still get distinct keys.
            /// </summary>
            public readonly AuctionItemKind Kind;
            public readonly string Id;
            public readonly long Count;
            public Good(AuctionItemKind kind, string id, long count) { Kind = kind; Id = id; Count = count; }
            public string Key => ((int)Kind) + ":" + Id;
        }

        /// <summary>
        /// Collects cargo first, then ammo, then modules. The list order sets the chip order, and
        /// the first entry is the default pick in Storage.
        /// </summary>
        List<Good> Carried(PlayerState player)
        {
            List<Good> goods = new List<Good>();
            foreach (CargoHolding holding in player.Cargo)
                if (holding.Count > 0) goods.Add(new Good(AuctionItemKind.Resource, holding.ResourceId, holding.Count));
            foreach (AmmoHolding holding in player.Ammo)
            {
                AmmoInfo info = session.Ammo(holding.ItemId);
                // Ammo that the session cannot resolve to an AmmoInfo is left out along with
                // infinite ammo.
                if (holding.Count > 0 && info != null && !info.Infinite) goods.Add(new Good(AuctionItemKind.Ammo, holding.ItemId, holding.Count));
            }
            foreach (OwnedModule owned in player.OwnedModules)
            {
                long fitted = 0;
                // Only modules not currently fitted are offered. For example, owning 3 of a module
                // with slots fitting 2 offers 1, and owning 2 with 2 fitted offers nothing.
                foreach (FittedModule slot in player.FittedModules) if (slot.ModuleId == owned.ModuleId) fitted += slot.Count;
                if (owned.Count - fitted > 0) goods.Add(new Good(AuctionItemKind.Module, owned.ModuleId, owned.Count - fitted));
            }
            return goods;
        }

        // The clan's per-stack cap right now — the server's rule figures, so the bar never invents a limit.
        long StackLimit(AuctionItemKind kind)
        {
            // Reads the per-stack caps from the store's progress rules; Module and any other kind
            // share the module cap.
            ClanProgressRulesInfo rules = store.Rules;
            switch (kind)
            {
                case AuctionItemKind.Ammo: return rules.SlotCapacityAmmo;
                case AuctionItemKind.Resource: return rules.SlotCapacityResource;
                default: return rules.SlotCapacityModule;
            }
        }

        // Opening the panel asks the server for the depot and the current log page.
        public void ShowStorage()
        {
            // Sends the page the player was last on, so reopening the panel keeps their place in
            // the log.
            store.QueryStorage(logPage);
        }

        // The shared depot: what is in it, what can still be put in, and who may take out of it.
        public void Storage(VisualElement into)
        {
            PlayerState player = session.Player;
            ClanStorageState storage = store.Storage;
            ClanStanding standing = store.Standing;

            // Any store notice, error or info, is drawn above everything else, including the
            // loading line.
            if (store.Notice.Length > 0)
                K.Notice(store.NoticeIsError ? K.NoticeTone.Danger : K.NoticeTone.Info, store.Notice).Cls("mb-8").In(into);

            if (storage == null || player == null)
            {
                K.Empty(I18n.T("ui.social.loading")).In(into);
                return;
            }

            bool docked = player.AtStation;
            VisualElement left;
            VisualElement right;
            Columns(into, out left, out right);

            // The title pairs the number of occupied stacks with the total slot count from the
            // server.
            K.Section(I18n.T("ui.clan2.storage.title", ("used", storage.Stacks.Count), ("total", storage.SlotsTotal)), true).In(left);

            VisualElement contentsCard = K.Card("mb-8").In(left);
            if (storage.Stacks.Count == 0)
                K.Text(I18n.T("ui.clan2.storage.empty"), "c-muted", "wrap").In(contentsCard);

            // Matches the remembered withdraw key against the current stacks. If that stack is
            // gone after a refresh, nothing is picked and the take row is not drawn.
            ClanStorageStackInfo withdrawPicked = null;
            foreach (ClanStorageStackInfo stack in storage.Stacks)
                if (((int)stack.Kind) + ":" + stack.ItemId == withdrawKey) withdrawPicked = stack;
            foreach (ClanStorageStackInfo stack in storage.Stacks)
            {
                string key = ((int)stack.Kind) + ":" + stack.ItemId;
                VisualElement row = K.Row("mb-4").In(contentsCard);
                ItemArt.Icon(session, stack.ItemId, 26f).Cls("mr-8").In(row);
                K.Text(session.NameOf(stack.ItemId), "grow", "nowrap").In(row);
                K.Text(I18n.Number(stack.Quantity) + " / " + I18n.Number(StackLimit(stack.Kind)), "c-2", "t-13", "mr-8").In(row);
                if (storage.CanWithdraw)
                {
                    // Clearing withdrawAmount before the redraw makes the new input start at the
                    // picked stack's full quantity rather than a number typed for another stack.
                    K.Button(I18n.T("ui.clan2.storage.take"), () => { withdrawKey = key; withdrawAmount = null; refresh(); },
                        key == withdrawKey ? K.Tone.Primary : K.Tone.Secondary, K.Size.S).In(row);
                }
            }
            if (!storage.CanWithdraw)
            {
                // Integer division drops the leftover milliseconds, so 90,500 ms left shows as 90
                // seconds.
                long waitSeconds = (storage.CanWithdrawAtUnixMs - session.ServerNowUnixMs) / 1000;
                // Compares the enum values directly. When OwnRole is at or below WithdrawRole in
                // the enum's order and time is still left, the player sees the remaining wait.
                // Otherwise the line names the role needed.
                K.Text(session.Clan.OwnRole <= storage.WithdrawRole && waitSeconds > 0
                        ? I18n.T("ui.clan2.storage.waitFor", ("time", Ui.Time(waitSeconds)))
                        : I18n.T("ui.clan2.storage.rankNeeded", ("role", RoleLabel(storage.WithdrawRole))),
                        "c-muted", "t-12", "wrap", "mt-8").In(contentsCard);
            }
            else if (withdrawPicked != null)
            {
                VisualElement takeRow = K.Box("mt-12").In(contentsCard);
                // The text typed before this redraw becomes the starting value, falling back to
                // the full stack. It is then clamped to between 1 and the stack's quantity. For a
                // stack of 50, typing 80 yields 50, typing 0 yields 1, and a blank field yields
                // 50.
                long takeFallback = Parse(withdrawAmount, withdrawPicked.Quantity);
                withdrawAmount = K.Input(I18n.T("ui.clan2.storage.amountOf", ("item", session.NameOf(withdrawPicked.ItemId)), ("max", I18n.Number(withdrawPicked.Quantity))), false).In(takeRow);
                withdrawAmount.Value = System.Math.Min(withdrawPicked.Quantity, System.Math.Max(1L, takeFallback)).ToString();
                VisualElement takeButtons = K.Row("mt-8").In(takeRow);
                K.Text(I18n.T(docked ? "ui.clan2.storage.toMailbox" : "ui.clan2.storage.dockFirst"), "c-muted", "t-12", "wrap", "grow", "mr-8").In(takeButtons);
                // Copied into a local so the button's lambda keeps the stack this draw picked, not
                // the loop variable.
                ClanStorageStackInfo stackPicked = withdrawPicked;
                // The lambda reads the withdrawAmount field when clicked, so it sends the current
                // input's text; unparseable text sends 0. The button is only enabled while docked
                // and while the store is not busy.
                K.Button(I18n.T("ui.clan2.storage.take"), () => store.Withdraw(stackPicked.Kind, stackPicked.ItemId, Parse(withdrawAmount, 0)), K.Tone.Primary, K.Size.S).In(takeButtons).SetEnabled(docked && !store.Busy);
            }
            VisualElement accessCard = K.Card("mb-8").In(left);
            K.KeyValue(I18n.T("ui.clan2.storage.withdrawFrom"), RoleLabel(storage.WithdrawRole)).In(accessCard);
            if (store.Rules.WithdrawMinMembershipHours > 0)
                K.Text(I18n.T("ui.clan2.storage.waitRule", ("hours", store.Rules.WithdrawMinMembershipHours)), "c-muted", "t-12", "wrap", "mt-4").In(accessCard);
            // The tab ids are the role enum values as strings. Choosing one parses the id back
            // into a ClanRole and sends it through SocialActions.
            if (session.Clan.OwnRole == ClanRole.Founder)
            {
                // Only the founder sets who may take out of the depot.
                KTabs tabs = new KTabs(id => actions.SetClanStorageWithdrawRole((ClanRole)int.Parse(id)));
                foreach (ClanRole role in new[] { ClanRole.Member, ClanRole.Officer, ClanRole.Founder })
                    tabs.Add(((int)role).ToString(), RoleLabel(role));
                // Highlights the role the server currently reports, so the tabs reflect server
                // state rather than the last click.
                tabs.Select(((int)storage.WithdrawRole).ToString());
                tabs.Cls("mt-8").In(accessCard).style.alignSelf = Align.FlexStart;
            }

            K.Section(I18n.T("ui.clan2.storage.deposit"), true).In(right);
            VisualElement carryCard = K.Card("mb-8").In(right);
            List<Good> carried = Carried(player);
            if (carried.Count == 0)
            {
                K.Text(I18n.T("ui.clan2.storage.nothing"), "c-muted", "wrap").In(carryCard);
            }
            else
            {
                // Starts from the first carried good and switches to the remembered key if it is
                // still carried.
                Good chosen = carried[0];
                foreach (Good offer in carried)
                    if (offer.Key == depositKey) chosen = offer;
                // Writing the key back means a stale choice, such as a good just deposited in
                // full, falls back to the first good in both the highlight and the input.
                depositKey = chosen.Key;

                VisualElement chips = K.Box("row", "wrap-row").In(carryCard);
                foreach (Good offer in carried)
                {
                    string key = offer.Key;
                    // Each chip shows name and carried count, with the item icon inserted at index
                    // 0 so it sits before the label. Clicking a chip clears depositAmount so the
                    // new good's input starts at its full count.
                    K.Button(session.NameOf(offer.Id) + "  ·  " + I18n.Number(offer.Count), () => { depositKey = key; depositAmount = null; refresh(); },
                        key == depositKey ? K.Tone.Primary : K.Tone.Secondary, K.Size.S).Cls("mr-8", "mb-8").In(chips).Insert(0, ItemArt.Icon(session, offer.Id, 22f).Cls("mr-8"));
                }

                // Applies the same carry-over and clamp as the withdraw input, here bounded by the
                // chosen good's carried count.
                long fallback = Parse(depositAmount, chosen.Count);
                depositAmount = K.Input(I18n.T("ui.clan2.storage.amountOf", ("item", session.NameOf(chosen.Id)), ("max", I18n.Number(chosen.Count))), false).In(carryCard);
                depositAmount.Value = System.Math.Min(chosen.Count, System.Math.Max(1L, fallback)).ToString();
                VisualElement depositRow = K.Row("mt-8").In(carryCard);
                K.Text(I18n.T(docked ? "ui.clan2.storage.depositNote" : "ui.clan2.storage.dockFirst"), "c-muted", "t-12", "wrap", "grow", "mr-8").In(depositRow);
                // A local copy so the deposit lambda sends this draw's chosen good; the amount is
                // read from the field when clicked, as with withdrawals.
                Good picked = chosen;
                K.Button(I18n.T("ui.clan2.storage.put"), () => store.Deposit(picked.Kind, picked.Id, Parse(depositAmount, 0)), K.Tone.Primary, K.Size.S).In(depositRow).SetEnabled(docked && !store.Busy);
            }

            K.Section(I18n.T("ui.clan2.log.title"), false).In(right);
            VisualElement logCard = K.Card("mb-8").In(right);
            ClanStorageLog log = store.Log;
            if (log == null || log.Entries.Count == 0)
            {
                K.Text(I18n.T("ui.clan2.log.empty"), "c-muted", "wrap").In(logCard);
            }
            else
            {
                foreach (ClanStorageLogEntry entry in log.Entries)
                {
                    VisualElement line = K.Row("mb-4").In(logCard);
                    // Shows the server's millisecond timestamp converted to the device's local
                    // time as day, month, hour and minute, without the year.
                    K.Text(System.DateTimeOffset.FromUnixTimeMilliseconds(entry.AtUnixMs).LocalDateTime.ToString("dd.MM. HH:mm"), "c-muted", "t-12", "mr-8", "no-shrink").In(line);
                    // Falls back to the raw action code when no translation exists, so an unknown
                    // action still appears in the log.
                    string action = I18n.Has("ui.clan2.log." + entry.Action) ? I18n.T("ui.clan2.log." + entry.Action) : entry.Action;
                    if (entry.CharacterName.Length > 0) SocialActions.Plain(entry.CharacterName, "t-13", "mr-8", "nowrap").In(line);
                    K.Text(action, "c-2", "t-13", "grow", "nowrap").In(line);
                    K.Text(I18n.Number(entry.Quantity) + " × " + session.NameOf(entry.ItemId), "t-13", "nowrap").In(line);
                }
                // Prefers the page size the server sent with this log page. Otherwise it uses the
                // rules' size, raised to at least 1 so the division below cannot be by zero.
                int size = log.PageSize > 0 ? log.PageSize : System.Math.Max(1, store.Rules.LogPageSize);
                // Rounds up: 41 entries at 20 per page gives (41 + 19) / 20 = 3 pages. An empty
                // total still counts as one page, so no pager is drawn.
                long pages = System.Math.Max(1L, (log.Total + size - 1) / size);
                if (pages > 1)
                {
                    VisualElement pager = K.Row("mt-8").In(logCard);
                    // Both pager buttons step from log.Page, the page the server returned, and
                    // pass true to QueryStorage. Back is disabled on the first page and forward on
                    // the last.
                    K.Button("", () => { logPage = System.Math.Max(0, log.Page - 1); store.QueryStorage(logPage, true); }, K.Tone.Secondary, K.Size.S, "chevron-left").In(pager).SetEnabled(log.Page > 0);
                    K.Text((log.Page + 1) + " / " + pages, "c-2", "t-13", "ml-8", "mr-8").In(pager);
                    K.Button("", () => { logPage = log.Page + 1; store.QueryStorage(logPage, true); }, K.Tone.Secondary, K.Size.S, "chevron-right").In(pager).SetEnabled(log.Page + 1 < pages);
                }
                // How long the record reaches back — so an old entry dropping off is not a surprise.
                if (store.Rules.LogRetentionDays > 0)
                    K.Text(I18n.T("ui.clan2.log.kept", ("days", store.Rules.LogRetentionDays)), "c-muted", "t-12", "wrap", "mt-8").In(logCard);
            }
        }

        // A whole percent, and up to two decimals where it is not — "10 %" rather than "10.00 %", but still
        // exact when the figure has a second decimal.
        static string Percent(int basisPoints)
        {
            // Basis points are hundredths of a percent. 1000 becomes "10 %" and 1250 becomes "12.5
            // %", or "12,5 %" under the German culture; any other locale formats with en-US.
            float percent = basisPoints / 100f;
            return percent.ToString(basisPoints % 100 == 0 ? "0" : "0.##", System.Globalization.CultureInfo.GetCultureInfo(I18n.Locale == "de" ? "de-DE" : "en-US")) + " %";
        }

        public void Level(VisualElement into)
        {
            ClanStanding standing = store.Standing;
            ClanProgressRulesInfo rules = store.Rules;
            VisualElement left;
            VisualElement right;
            Columns(into, out left, out right);

            K.Section(I18n.T("ui.clan2.level.title"), true).In(left);
            VisualElement levelCard = K.Card("mb-8").In(left);
            VisualElement levelRow = K.Box("row-end").In(levelCard);
            // The level emblem is drawn only when art for that level exists; the number is drawn
            // either way.
            if (K.Art("clan-level-" + standing.Level) != null)
                K.Icon("clan-level-" + standing.Level, 72f, Theme.TextPrimary).Cls("mr-12").In(levelRow);
            K.Text(standing.Level.ToString(), "t-72", "t-light").In(levelRow);
            K.Text(I18n.T("ui.clan2.level.word"), "c-2", "ml-8", "grow").In(levelRow);
            // A positive next-level threshold means another level remains. Otherwise the card
            // shows total XP as a top-level line with no bar.
            if (standing.NextLevelXp > 0)
            {
                long floor = 0;
                // Finds the XP at which the current level began, so the bar fills within this
                // level only. With 1,500 XP, a floor of 1,000 and the next level at 3,000, the bar
                // shows 500 of 2,000.
                foreach (ClanLevelInfo entry in rules.Levels) if (entry.Level == standing.Level) floor = entry.Xp;
                new KBar("", KBar.Tone.Accent).Cls("mt-8").In(levelCard).Set(System.Math.Max(0L, standing.Xp - floor), System.Math.Max(1L, standing.NextLevelXp - floor));
                K.Text(I18n.T("ui.clan2.level.xp", ("xp", I18n.Number(standing.Xp)), ("next", I18n.Number(standing.NextLevelXp))), "c-2", "t-13", "mt-8").In(levelCard);
            }
            else
            {
                K.Text(I18n.T("ui.clan2.level.top", ("xp", I18n.Number(standing.Xp))), "c-2", "t-13", "mt-8").In(levelCard);
            }
            K.Text(I18n.T("ui.clan2.level.how"), "c-muted", "t-12", "wrap", "mt-8").In(levelCard);

            K.Section(I18n.T("ui.clan2.level.now"), false).In(left);
            VisualElement nowCard = K.Card("mb-8").In(left);
            // Members are counted from the session's clan list and shown against the limit in the
            // server's standing.
            K.KeyValue(I18n.T("ui.clan2.level.members"), session.Clan.Members.Count + " / " + standing.MemberLimit).In(nowCard);
            K.KeyValue(I18n.T("ui.clan2.level.slots"), standing.StorageSlots.ToString()).In(nowCard);
            K.KeyValue(I18n.T("ui.clan2.level.sellBonus"), "+" + Percent(standing.TerritorySellBonusBp)).In(nowCard);
            K.Text(I18n.T("ui.clan2.level.sellBonusNote"), "c-muted", "t-12", "wrap", "mt-8").In(nowCard);

            K.Section(I18n.T("ui.clan2.level.table"), true).In(right);
            VisualElement tableCard = K.Card("mb-8").In(right);
            // Each level's member figure is this base plus the level's bonus. A missing catalogue
            // makes the base 0, so only the bonus appears.
            int baseMembers = session.Catalogue?.ClanMaxMembers ?? 0;
            foreach (ClanLevelInfo entry in rules.Levels)
            {
                // Levels up to and including the current one are drawn in the accent colour, and
                // later levels are muted.
                bool reached = entry.Level <= standing.Level;
                VisualElement row = K.Box("mb-12").In(tableCard);
                VisualElement head = K.Row().In(row);
                K.Text(I18n.T("ui.clan2.level.n", ("level", entry.Level)), "t-medium", reached ? "c-accent" : "c-2", "mr-8").In(head);
                K.Text(I18n.T("ui.clan2.level.from", ("xp", I18n.Number(entry.Xp))), "c-muted", "t-12", "grow").In(head);
                if (entry.Level == standing.Level) K.Badge(I18n.T("ui.clan2.level.current"), K.BadgeTone.Accent).In(head);
                string line = I18n.T("ui.clan2.level.line",
                    ("members", baseMembers + entry.BonusMembers), ("slots", entry.StorageSlots), ("bonus", Percent(entry.TerritorySellBonusBp)));
                if (entry.UnlockCrestColors.Count > 0) line += "  ·  " + I18n.T("ui.clan2.level.colors", ("count", entry.UnlockCrestColors.Count));
                K.Text(line, reached ? "c-2" : "c-muted", "t-13", "wrap", "mt-4").In(row);
            }
        }

        public void ShowMissions()
        {
            store.QueryMissions();
        }

        public void Missions(VisualElement into)
        {
            ClanMissionsState state = store.Missions;
            ClanProgressRulesInfo rules = store.Rules;
            if (state == null)
            {
                K.Empty(I18n.T("ui.social.loading")).In(into);
                return;
            }
            // Seconds until the period in the state ends, measured against server time. Once it
            // reaches zero, the store is asked again, passing false.
            long secondsLeft = (state.WeekEndUnixMs - session.ServerNowUnixMs) / 1000;
            if (secondsLeft <= 0) store.QueryMissions(false);

            VisualElement scroll = K.Scroll("grow").In(into).contentContainer;
            VisualElement head = K.Row("mb-8").In(scroll);
            K.Text(I18n.T("ui.clan2.missions.title"), "t-label", "grow").In(head);
            // 172,800 seconds is two days. Beyond that the time left shows as days and hours:
            // 200,000 seconds gives 2 days and 27,200 / 3600 = 7 hours. Shorter spans use Ui.Time,
            // and nothing is shown once time is up.
            if (secondsLeft > 172800)
                K.Text(I18n.T("ui.clan2.missions.endsInDays", ("days", secondsLeft / 86400), ("hours", secondsLeft % 86400 / 3600)), "c-2", "t-13").In(head);
            else if (secondsLeft > 0)
                K.Text(I18n.T("ui.clan2.missions.endsIn", ("time", Ui.Time(secondsLeft))), "c-2", "t-13").In(head);

            if (state.Missions.Count == 0)
                K.Text(I18n.T("ui.clan2.missions.none"), "c-muted", "wrap").In(K.Card("mb-8").In(scroll));

            VisualElement grid = K.Box(Narrow ? "col" : "row", Narrow ? "col" : "wrap-row").In(scroll);
            foreach (ClanMissionState mission in state.Missions)
            {
                ClanMissionInfo info = null;
                // Looks the mission up in the rules catalogue. If no entry matches, the raw
                // mission id is shown as its name, and description and reward are left out.
                foreach (ClanMissionInfo catalogued in rules.Missions) if (catalogued.Id == mission.MissionId) info = catalogued;
                VisualElement card = K.Card("mb-8").In(grid);
                // On wide screens a 48.5 % width plus a 1.5 % right margin fits two cards per row
                // in the wrapping grid.
                if (!Narrow) { card.style.width = Length.Percent(48.5f); card.style.marginRight = Length.Percent(1.5f); }
                VisualElement titleRow = K.Row().In(card);
                K.Text(info != null ? I18n.Def("clanMissions", info.NameKey) : mission.MissionId, "t-16", "t-medium", "grow", "nowrap").In(titleRow);
                if (mission.Completed) K.Badge(I18n.T("ui.goals.done"), K.BadgeTone.Success).In(titleRow);
                if (info != null && !string.IsNullOrEmpty(info.DescriptionKey))
                    K.Text(I18n.Def("clanMissionDescriptions", info.DescriptionKey), "c-2", "t-13", "wrap", "mt-4").In(card);
                // Progress above the goal is capped, so the bar and the figure never exceed the
                // goal. A goal of 0 is drawn against 1 so the bar has a nonzero maximum.
                new KBar("", mission.Completed ? KBar.Tone.Success : KBar.Tone.Accent).Cls("mt-12").In(card)
                    .Set(System.Math.Min(mission.Progress, mission.Goal), System.Math.Max(1L, mission.Goal));
                K.Text(I18n.Number(System.Math.Min(mission.Progress, mission.Goal)) + " / " + I18n.Number(mission.Goal), "c-2", "t-13", "mt-4").In(card);
                // The reward comes from the mission's catalogue entry.
                if (info != null)
                {
                    VisualElement rewardRow = K.Box("row", "wrap-row", "mt-8").In(card);
                    K.Text(I18n.T("ui.clan2.missions.reward"), "c-muted", "t-12", "mr-8").In(rewardRow);
                    if (info.RewardXp > 0) K.Badge(I18n.T("ui.clan2.missions.xp", ("xp", I18n.Number(info.RewardXp))), K.BadgeTone.Accent).Cls("mr-8").In(rewardRow);
                    foreach (ClanMissionRewardInfo reward in info.Rewards)
                        K.Badge(I18n.Number(reward.Quantity) + " × " + session.NameOf(reward.ResourceId), K.BadgeTone.Neutral).Cls("mr-8").In(rewardRow);
                }
            }
            // The general missions note sits below all cards and is shown even when there are no
            // missions.
            K.Text(I18n.T("ui.clan2.missions.note"), "c-muted", "t-12", "wrap", "mt-4").In(scroll);
        }
    }
}
