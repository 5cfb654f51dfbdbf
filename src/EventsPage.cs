/*
 * Renders a read-only page of world events in two columns: live-ops events and the events running
 * in the player's sector on the left, then galaxy-wide bosses, events and portals from the map
 * overview and the catalogue of event definitions on the right. Any Changed event from the map,
 * event or live-ops store triggers a full rebuild, but only while this page is the one open in the
 * shell. Between rebuilds, a one-second scheduled tick rewrites only the countdown labels
 * registered through Clock, all from the same server time. Refresh empties that list, so Clock is
 * only meaningful while a rebuild is in progress.
 */
namespace Selbevan.Client
{
    using System;
    using System.Collections.Generic;
    using Priviria.V1;
    using UnityEngine;
    using UnityEngine.UIElements;

    /// <summary>
    /// The player's window onto the world-event system.
    /// Groups: live-ops events, what is running RIGHT NOW (with live countdowns), the galaxy-wide
    /// picture the client already has (bosses, events and portals), and the definition list.
    /// Nothing here sends: the map buttons only open the Sector Map or the galaxy view.
    /// </summary>
    public class EventsPage : DeckPage
    {
        /// <summary>
        /// Visible compares this value with App.Shell.CurrentId, so if the two differ, store
        /// changes and the ticker are ignored for this page.
        /// </summary>
        public override string Id
        {
            get { return "events"; }
        }

        public override string Icon
        {
            get { return "activity"; }
        }

        private readonly MapStore store;
        private readonly EventStore events;

        /// <summary>Live text nodes the per-second ticker repaints. Cleared on every rebuild.</summary>
        private readonly List<(Label label, Func<long, string> text)> clocks =
            new List<(Label, Func<long, string>)>();

        /// <summary>
        /// Subscriptions and the ticker are set up once for the page's lifetime, and OnChanged and
        /// Tick both filter on visibility, so a hidden page does no work.
        /// </summary>
        public EventsPage(GameSession session, SelbevanApp app, MapStore store)
            : base(session, app)
        {
            this.store = store;
            this.events = EventStore.For(session);

            store.Changed += this.OnChanged;
            events.Changed += this.OnChanged;
            LiveOpsStore.For(session).Changed += this.OnChanged;
            // The countdowns move between snapshots: repaint just the clock text a second at a
            // time rather than rebuilding, so it costs nothing while the page is open.
            Root.schedule.Execute(this.Tick).Every(1000);

            PageTouch.Mark(Root);
        }

        /// <summary>
        /// A missing shell, a closed shell or another current page all count as hidden.
        /// </summary>
        private bool Visible
        {
            get { return App.Shell != null && App.Shell.IsOpen && App.Shell.CurrentId == Id; }
        }

        /// <summary>
        /// Changes that arrive while the page is hidden are dropped rather than queued, because
        /// Show rebuilds from scratch when the page is opened again.
        /// </summary>
        private void OnChanged()
        {
            if (this.Visible)
            {
                this.Refresh();
            }
        }

        /// <summary>
        /// The page is built immediately from whatever the map store already holds. If the overview
        /// request later completes and the store raises Changed, OnChanged rebuilds again while the
        /// page is still showing.
        /// </summary>
        public override void Show()
        {
            // Fresh: the galaxy overview doubles as the boss-respawn countdown source.
            store.RefreshOverview(false);
            this.Refresh();
        }

        /// <summary>
        /// The schedule keeps firing while the page is hidden, so the early return is what keeps it
        /// cheap. One server timestamp is read per tick so every countdown on the page agrees.
        /// </summary>
        private void Tick()
        {
            if (!this.Visible)
            {
                return;
            }

            long now = events.ServerNowMs;
            foreach ((Label label, Func<long, string> text) in this.clocks)
            {
                label.text = text(now);
            }
        }

        /// <summary>
        /// The text is rendered once at creation so the label is filled before the first tick. The
        /// label is then registered so Tick can repaint it with the same function.
        /// </summary>
        private Label Clock(Func<long, string> text, params string[] classes)
        {
            Label label = K.Text(text(events.ServerNowMs), classes);
            this.clocks.Add((label, text));
            return label;
        }

        /// <summary>
        /// Root and the clock list are cleared together; otherwise Tick would keep writing to
        /// labels that are no longer in the tree.
        /// </summary>
        public override void Refresh()
        {
            Root.Clear();
            this.clocks.Clear();
            this.Header(string.Empty, Root);

            Columns(Root, out VisualElement left, out VisualElement right);
            this.LiveOps(left);
            this.Here(left);
            this.Galaxy(right);
            this.Kinds(right);
        }

        // --- Live ops -------------------------------------------------------

        private void LiveOps(VisualElement into)
        {
            // With no live-ops events, the whole section, heading included, is left out.
            LiveOpsStore live = LiveOpsStore.For(Session);
            if (live.Events.Count == 0)
            {
                return;
            }

            Ui.In(K.Section(I18n.T("ui.eventsPage.liveops"), true), into);
            foreach (LiveOpsEvent e in live.Events)
            {
                VisualElement card = Ui.In(K.Card("mb-8", "lo-card"), into);

                // The banner path is built from the event's short name, and a missing texture just
                // means the card has no banner.
                Texture2D banner = Resources.Load<Texture2D>("Banners/liveops-" + LiveOpsStore.Short(e) + "-banner");
                if (banner != null)
                {
                    Ui.In(K.Box("lo-banner"), card).style.backgroundImage = new StyleBackground(banner);
                }

                VisualElement row = Ui.In(K.Row("mt-8"), card);
                string artId = "liveops." + LiveOpsStore.Short(e);
                // An icon appears only when artwork exists for the event, and it is animated only
                // while the event is active.
                if (K.Art(artId) != null)
                {
                    VisualElement glyph = Ui.In(Ui.Cls(K.Icon(artId, 36f, Theme.TextPrimary), "mr-12"), row);
                    if (e.Active)
                    {
                        K.Loop(glyph, artId, 12f); // a running live-ops event gets to live
                    }
                }

                VisualElement col = Ui.In(K.Col("grow"), row);
                Ui.In(K.Text(LiveOpsStore.Name(e), "t-16", "t-medium", "wrap"), col);
                // The effect text resolves sector ids to names through the map store, and an empty
                // result adds no line.
                string effect = live.Effect(e, id => store.SectorName(id));
                if (effect.Length > 0)
                {
                    Ui.In(K.Text(effect, "c-2", "t-13", "wrap"), col);
                }

                // The clock ignores the tick time and asks live.When(e) again on every tick. The
                // colour class is fixed at build time, so it changes only on the next rebuild.
                Ui.In(this.Clock(_ => live.When(e), e.Active ? "c-warning" : "c-muted", "t-13", "ml-8", "no-shrink"), row);
            }
        }

        // --- Currently happening -------------------------------------------

        private void Here(VisualElement into)
        {
            // The heading names the player's sector, or an empty name when the session has no
            // Welcome.
            Ui.In(K.Section(I18n.T("ui.eventsPage.here", ("sector", Session.Welcome != null ? store.SectorName(Session.Welcome.SectorId) : "")), true), into);

            if (events.Events.Count == 0)
            {
                VisualElement none = Ui.In(K.Card("mb-8"), into);
                Ui.In(K.Text(I18n.T("ui.eventsPage.none"), "c-2", "wrap"), none);
                Ui.In(K.Text(I18n.T("ui.eventsPage.noneNote"), "c-muted", "t-12", "wrap", "mt-8"), none);
                return;
            }

            foreach (WorldEventState running in events.Events)
            {
                // An unknown definition leaves kind empty. Its glyph falls back to "activity", and
                // the hint lookup uses a key ending in a dot.
                EventInfo def = events.Definition(running.EventId);
                string kind = def?.Kind ?? string.Empty;

                VisualElement card = Ui.In(K.Card("mb-8"), into);
                VisualElement head = Ui.In(K.Row(), card);
                // Events with their own artwork get a 30-pixel icon; others get 16.
                VisualElement headGlyph = Ui.In(K.Icon(K.DefIcon(running.EventId, MapGlyphIcon(kind)), K.Art(running.EventId) != null ? 30 : 16, Theme.Warning), head);
                if (K.Art(running.EventId) != null)
                {
                    K.Loop(headGlyph, running.EventId, 12f); // the event, breathing while it runs
                }
                Ui.In(K.Text(I18n.Def("events", running.NameKey), "t-16", "t-medium", "grow", "nowrap", "ml-8"), head);
                // Remaining time is truncated to whole seconds and clamped at zero. For example,
                // 90,500 ms left shows 90 s, and an event past its end shows 0 until the store
                // drops it.
                Ui.In(this.Clock(now => Ui.Time(Math.Max(0L, (running.EndsAtUnixMs - now) / 1000L)), "t-20", "t-light", "ml-12"), head);

                if (def != null && !string.IsNullOrEmpty(def.DescriptionKey))
                {
                    Ui.In(K.Text(I18n.Def("eventDescriptions", def.DescriptionKey), "c-2", "wrap", "mt-8"), card);
                }

                // What the player can actually DO about it. Keys under ui.events.hint.<kind>.
                if (I18n.Has("ui.events.hint." + kind))
                {
                    Ui.In(K.Text(I18n.T("ui.events.hint." + kind), "c-muted", "t-12", "wrap", "mt-4"), card);
                }

                VisualElement row = Ui.In(K.Row("mt-12"), card);
                // A destination badge takes precedence. The remaining/total badge appears only for
                // pirate raids with a positive total.
                if (!string.IsNullOrEmpty(running.DestinationNameKey))
                {
                    Ui.In(Ui.Cls(K.Badge(I18n.T("worldEvent.destination", ("name", I18n.Def("sectors", running.DestinationNameKey))), K.BadgeTone.Info), "mr-8"), row);
                }
                else if (running.TotalCount > 0 && kind == "pirate_raid")
                {
                    Ui.In(Ui.Cls(K.Badge(I18n.T("worldEvent.progress", ("remaining", running.RemainingCount), ("total", running.TotalCount)), K.BadgeTone.Warning), "mr-8"), row);
                }

                // The growing spacer pushes the map button to the right edge of the row.
                Ui.In(K.Box("grow"), row);
                Ui.In(K.Button(I18n.T("ui.struct.showOnMap"), () => this.App.Shell.Open("map.sector"), K.Tone.Secondary, K.Size.S, "map"), row);
            }
        }

        /// <summary>
        /// Unknown and empty kinds fall back to the "activity" icon.
        /// </summary>
        private static string MapGlyphIcon(string kind)
        {
            switch (kind)
            {
                case "convoy": return "ship";
                case "meteor_field": return "sparkles";
                default: return "activity";
            }
        }

        // --- Galaxy-wide ----------------------------------------------------

        private void Galaxy(VisualElement into)
        {
            Ui.In(K.Section(I18n.T("ui.eventsPage.galaxy"), true), into);
            VisualElement card = Ui.In(K.Card("mb-8"), into);

            // With no sectors yet, the card shows either a failure or a loading message depending
            // on the overview state.
            if (store.Sectors.Count == 0)
            {
                Ui.In(K.Text(I18n.T(store.Overview == MapStore.OverviewState.Failed ? "ui.eventsPage.galaxyFailed" : "ui.eventsPage.galaxyLoading"), "c-muted", "wrap"), card);
                return;
            }

            // Without a Welcome, here is empty, so only a sector with an empty id would get the
            // "here" badge.
            string here = Session.Welcome?.SectorId ?? string.Empty;
            int shown = 0;
            foreach (MapStore.SectorEntry sector in store.Sectors)
            {
                // A boss counts if it is alive or has a positive respawn timestamp.
                bool hasBoss = sector.boss_alive || sector.boss_respawn_at_unix_ms > 0;

                // A portal is worth a line only while something about it is about to change:
                // a window opening or closing, or an anomaly's jump.
                // A permanent portal with no window is static geography — the map's job, not this page's.
                List<MapStore.SectorPortal> openPortals = new List<MapStore.SectorPortal>();
                if (sector.portals != null)
                {
                    foreach (MapStore.SectorPortal portal in sector.portals)
                    {
                        // Portals are listed if their window is open, have a non-zero window
                        // timestamp, or lead to an "@anomaly:" destination. A null destination is
                        // treated as empty.
                        if (portal.window_active || portal.window_closes_at_unix_ms != 0
                            || (portal.destination_sector_id ?? string.Empty).StartsWith("@anomaly:"))
                        {
                            openPortals.Add(portal);
                        }
                    }
                }

                bool hasEvents = sector.active_events != null && sector.active_events.Length > 0;
                // Sectors with no boss, listed portal or event are skipped and not counted in
                // shown.
                if (!hasBoss && openPortals.Count == 0 && !hasEvents)
                {
                    continue;
                }

                // Only the first listed sector has no top margin.
                VisualElement entry = Ui.In(K.Box(shown++ > 0 ? "mt-12" : ""), card);

                VisualElement row = Ui.In(K.Row(), entry);
                Ui.In(K.Text(store.SectorName(sector.id), "t-medium", "nowrap"), row);
                if (sector.id == here)
                {
                    Ui.In(Ui.Cls(K.Badge(I18n.T("sectorOverview.here"), K.BadgeTone.Accent), "ml-8"), row);
                }

                if (hasBoss)
                {
                    VisualElement bossRow = Ui.In(K.Row("mt-4"), entry);
                    Ui.In(K.Icon("swords", 14f, sector.boss_alive ? Theme.Danger : Theme.TextMuted), bossRow);
                    Ui.In(this.Clock(now =>
                    {
                        if (sector.boss_alive)
                        {
                            return I18n.T("ui.galaxy.boss");
                        }

                        // A respawn time that has passed while the boss is not yet alive shows the
                        // "soon" text. A respawn 125,000 ms away shows 125 s.
                        return sector.boss_respawn_at_unix_ms > now
                            ? I18n.T("ui.galaxy.bossIn", ("time", Ui.Time((sector.boss_respawn_at_unix_ms - now) / 1000)))
                            : I18n.T("ui.eventsPage.bossSoon");
                    }, sector.boss_alive ? "c-danger" : "c-2", "ml-8", "t-13"), bossRow);
                }

                if (hasEvents)
                {
                    foreach (MapStore.SectorEvent running in sector.active_events)
                    {
                        VisualElement eventRow = Ui.In(K.Row("mt-4"), entry);
                        Ui.In(K.Icon(K.DefIcon(running.event_id, MapGlyphIcon(running.kind)), K.Art(running.event_id) != null ? 20 : 14, Theme.Warning), eventRow);

                        Ui.In(K.Text(I18n.Def("events", running.name_key), "c-2", "ml-8", "t-13", "grow", "nowrap"), eventRow);
                        // Once an event's end time has passed, its clock shows empty text.
                        Ui.In(this.Clock(now => running.ends_at_unix_ms > now ? Ui.Time((running.ends_at_unix_ms - now) / 1000) : string.Empty, "c-warning", "t-13", "ml-8"), eventRow);
                    }
                }

                foreach (MapStore.SectorPortal portal in openPortals)
                {
                    VisualElement portalRow = Ui.In(K.Row("mt-4"), entry);
                    Ui.In(K.Icon("sparkles", 14f, portal.window_active ? Theme.Warning : Theme.TextMuted), portalRow);
                    Ui.In(K.Text(I18n.Def("sectors", portal.name_key), "c-2", "ml-8", "t-13", "grow", "nowrap"), portalRow);
                    Ui.In(this.Clock(now =>
                    {
                        // The same closing timestamp serves as the opening time while the window
                        // is inactive. Availability is checked first, then whether the window is
                        // active, and a missing or past timestamp picks the texts without a time.
                        long closesIn = portal.window_closes_at_unix_ms > 0
                            ? (portal.window_closes_at_unix_ms - now) / 1000
                            : 0L;
                        if (!portal.window_available)
                        {
                            return I18n.T("ui.map.portalUnavailable");
                        }

                        if (!portal.window_active)
                        {
                            return closesIn > 0 ? I18n.T("ui.galaxy.opensIn", ("time", Ui.Time(closesIn))) : I18n.T("ui.map.portalClosed");
                        }

                        return closesIn > 0
                            ? I18n.T("ui.map.portalOpenFor", ("time", Ui.Time(closesIn)))
                            : I18n.T("ui.map.portalOpen");
                    }, portal.window_active ? "c-warning" : "c-muted", "t-13", "ml-8"), portalRow);
                }
            }

            // Reached when every sector was skipped, so the card would otherwise be empty apart
            // from the button.
            if (shown == 0)
            {
                Ui.In(K.Text(I18n.T("ui.eventsPage.galaxyQuiet"), "c-muted", "wrap"), card);
            }

            // The galaxy button always ends the card, and FlexStart keeps it from stretching
            // across the card's width.
            Ui.In(Ui.Cls(K.Button(I18n.T("ui.nav.map.galaxy"), () => this.App.Shell.Open("map.galaxy"), K.Tone.Secondary, K.Size.S, "globe"), "mt-12"), card).style.alignSelf = Align.FlexStart;
        }

        // --- The kinds the server knows -------------------------------------

        private void Kinds(VisualElement into)
        {
            // Without a catalogue or with no event definitions, the section is omitted entirely.
            Catalogue catalogue = Session.Catalogue;
            if (catalogue == null || catalogue.Events.Count == 0)
            {
                return;
            }

            Ui.In(K.Section(I18n.T("ui.eventsPage.kinds"), false), into);
            VisualElement card = Ui.In(K.Card("mb-8"), into);
            int shown = 0;
            foreach (EventInfo type in catalogue.Events)
            {
                // As in Galaxy, only the first entry has no top margin.
                VisualElement entry = Ui.In(K.Box(shown++ > 0 ? "mt-12" : ""), card);

                VisualElement row = Ui.In(K.Row(), entry);
                // Definitions with their own artwork get a larger icon in the primary colour; the
                // rest get a small, muted glyph.
                Ui.In(K.Icon(K.DefIcon(type.Id, MapGlyphIcon(type.Kind)), K.Art(type.Id) != null ? 24 : 14, K.Art(type.Id) != null ? Theme.TextPrimary : Theme.TextMuted), row);
                Ui.In(K.Text(I18n.Def("events", type.NameKey), "t-medium", "grow", "nowrap", "ml-8"), row);
                // A zero or negative duration hides the minutes label.
                if (type.DurationMinutes > 0)
                {
                    Ui.In(K.Text(I18n.T("ui.eventsPage.duration", ("minutes", type.DurationMinutes)), "c-muted", "t-12", "ml-8"), row);
                }

                if (!string.IsNullOrEmpty(type.DescriptionKey))
                {
                    Ui.In(K.Text(I18n.Def("eventDescriptions", type.DescriptionKey), "c-2", "t-13", "wrap", "mt-4"), entry);
                }
            }

            // The note follows the whole list, inside the same card.
            Ui.In(K.Text(I18n.T("ui.eventsPage.kindsNote"), "c-muted", "t-12", "wrap", "mt-12"), card);
        }
    }
}
