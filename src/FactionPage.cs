/*
 * Builds and keeps current the in-game faction page: who holds the player's current sector and how
 * the factions stand there this week, the last weekly result, every contested sector, and the
 * faction-war rules from the session catalogue. Changes in the map store and the event store
 * trigger a full rebuild, but only while the shell is open on this page. A once-a-second tick does
 * three things: it updates the week countdown from the server clock, asks for standings again
 * every 60 seconds, and re-renders once after a short silence so that a loading placeholder turns
 * into a final message. Each rebuild clears the root and draws everything again, so no element
 * outlives a refresh except through the countdown and week-end fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// In-game-Menü „Fraktionen“: das Revierbild (wer welches Revier hält) und die Fraktions-Wertung
    /// der Woche.
    public class FactionPage : DeckPage
    {
        /// <summary>
        /// Grace period after a standings request. While it lasts, missing standings for a
        /// contested or unknown sector show as loading. After it, missing standings are read as
        /// "this sector is not contested".
        /// </summary>
        const float SilenceSeconds = 3f;

        /// <summary>
        /// Supplies standings, sectors, the overview state and the names of factions and sectors.
        /// Its Changed event rebuilds the page.
        /// </summary>
        readonly MapStore store;
        /// <summary>
        /// Supplies the server clock and the last weekly close. Its Changed event also rebuilds the
        /// page.
        /// </summary>
        readonly EventStore events;

        public override string Id => "faction";
        public override string Icon => "shield";

        /// <summary>
        /// Subscribes to both stores and starts the one-second tick in the constructor. The tick
        /// runs for the life of the root and returns at once while the page is hidden.
        /// </summary>
        public FactionPage(GameSession session, SelbevanApp app, MapStore store)
            : base(session, app)
        {
            this.store = store;
            events = EventStore.For(session);
            store.Changed += OnChanged;
            events.Changed += OnChanged;
            Root.schedule.Execute(Tick).Every(1000);
            PageTouch.Mark(Root);
        }

        /// <summary>
        /// True only when the shell exists, is open, and shows this page. Store events and ticks
        /// that arrive while the page is hidden do no work.
        /// </summary>
        bool Visible => App.Shell != null && App.Shell.IsOpen && App.Shell.CurrentId == Id;

        /// <summary>
        /// Handler shared by both stores' Changed events. Hidden pages skip the rebuild, and Show
        /// rebuilds them when they are opened.
        /// </summary>
        void OnChanged()
        {
            if (Visible) Refresh();
        }

        /// <summary>
        /// Opening the page resets the 60-second request timer. It also asks for the overview
        /// without forcing a reload, then draws at once with whatever data is already cached.
        /// </summary>
        public override void Show()
        {
            Request();
            store.RefreshOverview(force: false);
            Refresh();
        }

        /// <summary>
        /// Starts far in the past, so the silence window in Here and Tick is already over before
        /// the first request.
        /// </summary>
        float requestedAt = -100;
        /// <summary>
        /// Starts at zero, so the first visible tick requests at once if Show has not already done
        /// so.
        /// </summary>
        float nextRequestAt;

        /// <summary>
        /// Stamps the request time that the silence window counts from, and schedules the next poll
        /// 60 seconds later.
        /// </summary>
        void Request()
        {
            requestedAt = Time.unscaledTime;
            nextRequestAt = requestedAt + 60f;
            store.RequestStandings();
        }

        /// <summary>
        /// Polling is due: issue the new request and skip the silence check for this tick, because
        /// the window restarts from the new request.
        /// </summary>
        void Tick()
        {
            if (!Visible) return;
            UpdateCountdown();
            float now = Time.unscaledTime;
            if (now >= nextRequestAt)
            {
                Request();
                return;
            }
            // The window [3, 4.2) seconds after the request is wider than the one-second tick
            // interval, so one or two ticks land in it. For a request at 10.5 s with ticks on
            // whole seconds, the tick at 14.0 (3.5 s elapsed) rebuilds the page, and Here then
            // shows "not contested" instead of loading.
            if (store.Standings == null && now - requestedAt >= SilenceSeconds
                && now - requestedAt < SilenceSeconds + 1.2f)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Label that the tick updates in place, so the countdown moves without a full rebuild. It
        /// is null whenever the current layout has no countdown.
        /// </summary>
        Label countdown;
        long weekEndsAtMs;

        /// <summary>
        /// Rebuilds the whole page from scratch. The countdown is cleared first, so a rebuild that
        /// never reaches the standings card leaves UpdateCountdown with nothing to write to.
        /// </summary>
        public override void Refresh()
        {
            Root.Clear();
            countdown = null;
            Header(I18n.T("ui.page.faction"), Root);
            // The narrow layout is one scrolling column with the own-faction card placed first.
            // Because of that, the "here" section header is not marked as the first section.
            if (Narrow)
            {
                var column = Ui.In<ScrollView>(K.Scroll("grow"), Root).contentContainer;
                string ownN = Session.OwnFactionId;
                Own(Ui.In<VisualElement>(K.Card("mb-8"), column), ownN);
                Here(column, ownN, first: false);
                WeeklyClose(column, ownN);
                Sectors(column, ownN);
                Rules(column);
                return;
            }
            // The wide layout has a main scrolling column for the sector content and a glass side
            // panel for the own faction and the rules.
            var cols = Ui.In<VisualElement>(K.Box("d-cols"), Root);
            var scroll = Ui.In<ScrollView>(K.Scroll("d-col"), cols);
            var col = scroll.contentContainer;
            var side = Ui.In<VisualElement>(K.Box("d-side", "glass"), cols);
            var sideScroll = Ui.In<ScrollView>(K.Scroll("grow"), side);
            string own = Session.OwnFactionId;
            Here(col, own);
            WeeklyClose(col, own);
            Sectors(col, own);
            Side(sideScroll.contentContainer, own);
        }

        void Here(VisualElement into, string own, bool first = true)
        {
            // Without a welcome message the sector id is empty, and the store resolves the name
            // from that empty id.
            var here = Session.Welcome != null ? Session.Welcome.SectorId : "";
            Ui.In<Label>(K.Section(I18n.T("ui.faction.here", ("sector", store.SectorName(here))), first), into);

            var s = store.Standings;
            // Standings have not arrived, or the sector has none. Loading is shown only inside the
            // silence window and only when the sector is unknown or contested. Otherwise the
            // player sees "not contested", together with the other contested sectors if there are
            // any.
            if (s == null)
            {
                var there = store.Sector(here);
                if ((Time.unscaledTime - requestedAt < SilenceSeconds && (there == null || there.contested)))
                {
                    Ui.In<Label>(K.Empty(I18n.T("sectorOverview.loading")), into);
                    return;
                }
                string was = ContestedNames(here);
                Ui.In<Label>(K.Empty(was.Length > 0 ? I18n.T("ui.faction.notContestedGo", ("sectors", was)) : I18n.T("ui.faction.notContested")), into);
                return;
            }

            var block = Ui.In<VisualElement>(K.Card("mb-8"), into);
            var titleRow = Ui.In<VisualElement>(K.Box("row"), block);
            var title = Ui.In<VisualElement>(K.Col("grow"), titleRow);
            Ui.In<Label>(Controller(s.ControllingFactionId, "t-20", "t-light"), title);
            // Stored for the tick, which recomputes the countdown every second from this
            // timestamp.
            weekEndsAtMs = s.WeekEndsAtUnixMs;
            countdown = Ui.In<Label>(K.Text("", "c-2", "mt-4"), title);
            UpdateCountdown();
            // The badge and the benefit notice need a non-empty own faction id. A player without a
            // faction never matches an empty controller id.
            if (own.Length > 0 && s.ControllingFactionId == own)
            {
                Ui.In<Label>(Ui.Cls<Label>(K.Badge(I18n.T("ui.faction.yours"), K.BadgeTone.Success), "ml-12"), titleRow);
            }
            if (own.Length > 0 && s.ControllingFactionId == own)
            {
                Ui.In<VisualElement>(Ui.Cls<VisualElement>(K.Notice(K.NoticeTone.Success,
                    I18n.T("ui.faction.benefitActive"), BenefitText()), "mt-12"), block);
            }

            // An empty standings list ends the section before the bars and the leader note, and
            // shows a hint in their place.
            if (s.Standings.Count == 0)
            {
                Ui.In<Label>(K.Empty(I18n.T("sectorOverview.noContributions")), into);
                return;
            }
            // Starting at 1 keeps the division below from dividing by zero when every faction has
            // 0 points.
            long max = 1;
            foreach (var st in s.Standings) max = Math.Max(max, st.Points);
            int rank = 0;
            // Rank is the position in the list as received; the list is not sorted here.
            foreach (var entry in s.Standings)
            {
                rank++;
                var row = Ui.In<VisualElement>(K.Box("d-row"), into);
                if (entry.FactionId == own) row.AddToClassList("d-row--on");
                var place = Ui.In<Label>(K.Text(rank.ToString(), "t-20", "t-light", "c-2"), row);
                place.style.width = 40;
                Ui.In<FactionMark>(Mark(entry.FactionId, 16), row);
                var name = Ui.In<Label>(K.Text(store.FactionName(entry.FactionId), "t-14", "t-medium", "nowrap", "ml-8"), row);
                name.style.width = 150;
                var track = Ui.In<VisualElement>(K.Box("f-track", "grow"), row);
                var fill = Ui.In<VisualElement>(K.Box("f-fill"), track);
                // The bar width is points relative to the leader, clamped to 0–100 %. For example,
                // 250 of 1000 points gives 25 %, and negative points give an empty bar.
                fill.style.width = Length.Percent(Mathf.Clamp01((float)entry.Points / max) * 100);
                fill.style.backgroundColor = FactionColor(entry.FactionId);
                var points = Ui.In<Label>(K.Text(I18n.T("ui.faction.points", ("count", entry.Points), ("points", I18n.Number(entry.Points))), "t-14", "t-medium", "ml-12", "right-text"), row);
                points.style.minWidth = 96;
            }
            if (own.Length > 0) Ui.In<Label>(K.Text(I18n.T("ui.faction.leaderNote"), "t-12", "c-muted", "wrap", "mt-4"), into);
        }

        /// <summary>
        /// Uses the server's time rather than the local clock. Once the week end has passed, the
        /// label switches to "closing" until new standings bring a new end time.
        /// </summary>
        void UpdateCountdown()
        {
            if (countdown == null || weekEndsAtMs <= 0) return;
            long ms = weekEndsAtMs - events.ServerNowMs;
            countdown.text = ms > 0
                ? I18n.T("ui.faction.closesIn", ("time", SeasonPage.Remaining(ms)))
                : I18n.T("ui.faction.closing");
        }

        // Das letzte Wochen-Ergebnis: wer hält welches Revier, und ob der Wochensieg im Kasten lag (FE.5).
        void WeeklyClose(VisualElement into, string own)
        {
            var close = events.LastWeeklyClose;
            // When no weekly close has been received, the whole section, header included, is left
            // out.
            if (close == null) return;
            var sectorName = store.SectorName(close.SectorId);
            Ui.In<Label>(K.Section(I18n.T("ui.faction.lastClose")), into);
            // An empty winner means nobody took the sector. Otherwise the Changed flag chooses
            // between "taken over" and "defended".
            string line = string.IsNullOrEmpty(close.WinningFactionId)
                ? I18n.T("factionWar.weeklyCloseNone", ("sector", sectorName))
                : I18n.T(close.Changed ? "factionWar.weeklyCloseChanged" : "factionWar.weeklyCloseDefended",
                         ("faction", store.FactionName(close.WinningFactionId)), ("sector", sectorName));
            // The success tone and the own-faction note appear only when the player has a faction
            // and that faction won.
            bool mine = own.Length > 0 && close.WinningFactionId == own;
            string note = mine
                ? I18n.T(close.Changed ? "ui.faction.closeOwnWon" : "ui.faction.closeOwnKept")
                : I18n.T("ui.faction.closeNote");
            Ui.In<VisualElement>(K.Notice(mine ? K.NoticeTone.Success : K.NoticeTone.Info, line, note), into);
        }

        void Sectors(VisualElement into, string own)
        {
            // 1062-FE.2: die Übersicht wird geladen oder ist verlorengegangen – „keine", das ist
            // eine Lüge, und wer es glaubt, geht wie ein Tor durch ein umkämpftes Revier.
            Ui.In<Label>(K.Section(I18n.T("ui.faction.sectors")), into);
            // A failed overview offers a retry that forces a reload, instead of falsely reporting
            // that no sector is contested.
            if (store.Overview == MapStore.OverviewState.Failed)
            {
                Ui.In<Label>(K.Empty(I18n.T("sectorOverview.loadError")), into);
                Ui.In<Button>(K.Button(I18n.T("closeReason.retry"),
                    () => store.RefreshOverview(force: true),
                    K.Tone.Secondary, K.Size.S, "rotate-cw"), into).style.alignSelf = Align.FlexStart;
                return;
            }
            // An empty sector list is treated as still loading, not as "none contested".
            if (store.Sectors.Count == 0) { Ui.In<Label>(K.Empty(I18n.T("sectorOverview.loading")), into); return; }
            var here = Session.Welcome != null ? Session.Welcome.SectorId : "";
            int n = 0;
            foreach (var sector in store.Sectors)
            {
                // Only contested sectors are listed. The counter tells whether the "none
                // contested" message is needed at the end.
                if (!sector.contested) continue;
                n++;
                var row = Ui.In<VisualElement>(K.Box("d-row"), into);
                // A null holder becomes an empty string, so the own-faction comparison and the
                // length checks below work without null checks.
                var holder = sector.controlling_faction_id ?? "";
                if (own.Length > 0 && holder == own) row.AddToClassList("d-row--on");
                var text = Ui.In<VisualElement>(K.Col("grow"), row);
                var titleLine = Ui.In<VisualElement>(K.Box("row"), text);
                Ui.In<Label>(K.Text(store.SectorName(sector.id), "t-16", "t-medium", "nowrap"), titleLine);
                if (sector.id == here)
                {
                    Ui.In<Label>(Ui.Cls<Label>(K.Badge(I18n.T("sectorOverview.here"), K.BadgeTone.Neutral), "ml-8"), titleLine);
                }
                // Entry levels of 1 or lower are shown as no requirement.
                if (sector.min_level_to_enter > 1)
                {
                    Ui.In<Label>(K.Text(I18n.T("shop.needsLevel", ("level", sector.min_level_to_enter)), "t-12", "c-muted", "ml-8"), titleLine);
                }
                var parts = new List<string>();
                if (sector.faction_standings != null)
                {
                    foreach (var st in sector.faction_standings)
                        parts.Add(store.FactionName(st.faction_id) + " " + I18n.Number(st.points));
                }
                Ui.In<Label>(K.Text(parts.Count > 0 ? string.Join("  ·  ", parts) : I18n.T("sectorOverview.noContributions"),
                    "t-12", "c-2", "wrap", "mt-4"), text);
                // Only a held sector gets a faction mark. Controller shows "uncontrolled" for an
                // empty holder.
                if (holder.Length > 0) Ui.In<FactionMark>(Ui.Cls<FactionMark>(Mark(holder, 14), "ml-12"), row);
                Ui.In<Label>(Controller(holder, "t-13", "ml-8", "no-shrink"), row);
            }
            if (n == 0) Ui.In<Label>(K.Empty(I18n.T("ui.faction.noneContested")), into);
        }

        /// <summary>
        /// Returns contested sector names except the given one, joined by commas. The result is
        /// empty when there are none, and Here uses that to pick its message.
        /// </summary>
        string ContestedNames(string exceptId)
        {
            var names = new List<string>();
            foreach (var sector in store.Sectors)
                if (sector.contested && sector.id != exceptId) names.Add(store.SectorName(sector.id));
            return string.Join(", ", names);
        }

        void Side(VisualElement into, string own)
        {
            Own(into, own);
            Rules(into);
        }

        /// <summary>
        /// Draws the own-faction caption, banner and holdings. A missing faction shows a "none"
        /// line and skips the banner and holdings.
        /// </summary>
        void Own(VisualElement into, string own)
        {
            Ui.In<Label>(K.Caption(I18n.T("ui.faction.own")), into);
            var faction = Session.Faction(own);
            if (faction == null) { Ui.In<Label>(K.Text(I18n.T("ui.faction.none"), "c-2", "wrap", "mt-8"), into); return; }
            var banner = Ui.In<VisualElement>(K.Box("row", "mt-8"), into);
            Ui.In<FactionMark>(Mark(own, 30), banner);
            var name = Ui.In<Label>(K.Text(I18n.Def("factions", faction.NameKey), "t-30", "t-light", "ml-12", "wrap"), banner);
            name.style.color = Theme.Token(faction.ColorToken);

            // Holdings count contested sectors only. If there are 5 contested sectors and the own
            // faction holds 2, the line reads "2 of 5", and sectors held outside the contest are
            // not counted.
            int held = 0, contested = 0;
            var names = new List<string>();
            foreach (var sector in store.Sectors)
            {
                if (!sector.contested) continue;
                contested++;
                if (sector.controlling_faction_id == own) { held++; names.Add(store.SectorName(sector.id)); }
            }
            // The holdings line is left out until sectors have loaded, so an empty list does not
            // read as "holds nothing".
            if (store.Sectors.Count > 0)
            {
                Ui.In<VisualElement>(Ui.Cls<VisualElement>(K.KeyValue(I18n.T("ui.faction.holds"), I18n.T("ui.faction.holdsOf", ("held", held), ("total", contested)), null), "mt-12"), into);
                Ui.In<Label>(K.Text(held > 0 ? string.Join(", ", names) : I18n.T("ui.faction.holdsNothing"), "t-12", "c-muted", "wrap"), into);
            }
        }

        void Rules(VisualElement into)
        {
            // Without a catalogue, only the explanatory notes and section headers are shown.
            var war = Session.Catalogue != null ? Session.Catalogue.FactionWar : null;
            Ui.In<Label>(K.Section(I18n.T("ui.faction.contribute")), into);
            if (war != null)
            {
                Weight(I18n.T("ui.faction.sourceKill"), war.WeightPlayerKill, into);
                Weight(I18n.T("ui.faction.sourceElite"), war.WeightEliteDefeated, into);
                Weight(I18n.T("ui.faction.sourceBoss"), war.WeightBossDefeated, into);
                Weight(I18n.T("ui.faction.sourceSell"), war.WeightResourceSold, into);
            }
            Ui.In<Label>(K.Text(I18n.T("ui.faction.contributeNote"),
                "t-12", "c-muted", "wrap", "mt-8"), into);

            Ui.In<Label>(K.Section(I18n.T("ui.faction.weekly")), into);
            // The pool row appears only when at least one pool is positive. Each amount is also
            // shown only when it is positive.
            if (war != null && (war.WeeklyRewardMoneyPool > 0 || war.WeeklyRewardXpPool > 0))
            {
                var row = Ui.In<VisualElement>(K.Box("k-kv"), into);
                Ui.In<Label>(K.Text(I18n.T("ui.faction.pool"), "k-kv__k"), row);
                var amounts = Ui.In<VisualElement>(K.Row("no-shrink"), row);
                if (war.WeeklyRewardMoneyPool > 0)
                {
                    Ui.In<VisualElement>(K.Price(war.WeeklyRewardMoneyPool, Currency.Money), amounts);
                }
                if (war.WeeklyRewardXpPool > 0)
                {
                    Ui.In<Label>(K.Text(I18n.T("quest.rewardXp", ("amount", I18n.Number(war.WeeklyRewardXpPool))),
                        "t-14", "t-medium", "c-2", "ml-12"), amounts);
                }
            }
            Ui.In<Label>(K.Text(I18n.T("ui.faction.weeklyNote"),
                "t-12", "c-muted", "wrap", "mt-8"), into);

            Ui.In<Label>(K.Section(I18n.T("ui.faction.control")), into);
            if (war != null)
            {
                // Control bonuses are listed only when above zero, formatted with a sign and a
                // percent suffix.
                if (war.ControlRepairDiscountPercent > 0)
                    Ui.In<VisualElement>(K.KeyValue(I18n.T("ui.faction.repair"), "−" + war.ControlRepairDiscountPercent + " %", null), into);
                if (war.ControlResourceYieldBonusPercent > 0)
                    Ui.In<VisualElement>(K.KeyValue(I18n.T("ui.faction.yield"), "+" + war.ControlResourceYieldBonusPercent + " %", null), into);
            }
            Ui.In<Label>(K.Text(I18n.T("ui.faction.controlNote"), "t-12", "c-muted", "wrap", "mt-8"), into);
        }

        /// <summary>
        /// Sources worth zero or negative points are left out of the list.
        /// </summary>
        static void Weight(string label, long points, VisualElement into)
        {
            if (points <= 0) return;
            Ui.In<VisualElement>(K.KeyValue(label, I18n.T("ui.faction.points", ("count", points), ("points", I18n.Number(points))), null), into);
        }

        /// <summary>
        /// Fills the benefit text with both percentages, even when one of them is zero. Without a
        /// catalogue, a plain text is used instead.
        /// </summary>
        string BenefitText()
        {
            var war = Session.Catalogue != null ? Session.Catalogue.FactionWar : null;
            if (war == null) return I18n.T("ui.faction.benefitPlain");
            return I18n.T("ui.faction.benefitText",
                ("repair", war.ControlRepairDiscountPercent),
                ("yield", war.ControlResourceYieldBonusPercent));
        }

        /// <summary>
        /// An empty faction id gives an "uncontrolled" label with the secondary colour class. Any
        /// other id is named and tinted in that faction's colour.
        /// </summary>
        Label Controller(string factionId, params string[] classes)
        {
            if (string.IsNullOrEmpty(factionId))
            {
                return Ui.Cls<Label>(K.Text(I18n.T("sectorOverview.uncontrolled"), classes), "c-2");
            }
            var text = K.Text(I18n.T("sectorOverview.controlledBy", ("faction", store.FactionName(factionId))), classes);
            text.style.color = FactionColor(factionId);
            return text;
        }

        /// <summary>
        /// Factions unknown to the session fall back to the secondary text colour.
        /// </summary>
        Color FactionColor(string factionId)
        {
            var faction = Session.Faction(factionId);
            return faction != null ? Theme.Token(faction.ColorToken) : Theme.TextSecondary;
        }

        /// <summary>
        /// For a faction unknown to the session, the mark is returned without a symbol, colour or
        /// id set.
        /// </summary>
        FactionMark Mark(string factionId, float size)
        {
            var mark = new FactionMark(size);
            var faction = Session.Faction(factionId);
            if (faction != null) mark.Set(faction.Symbol, Theme.Token(faction.ColorToken), faction.Id);
            return mark;
        }
    }
}
