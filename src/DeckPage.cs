using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// A page in the command shell.
    /// </summary>
    public abstract class DeckPage : IDeckPage
    {
        public abstract string Id { get; }
        public abstract string Icon { get; }

        /// <summary>Redo Root from current state.</summary>
        public abstract void Refresh();

        /// <summary>Whether the page can be offered at all.</summary>
        public virtual bool Available => true;

        public VisualElement Root { get; } = new VisualElement();

        protected readonly GameSession Session;
        protected readonly SelbevanApp App;

        protected DeckPage(GameSession session, SelbevanApp app)
        {
            Session = session;
            App = app;
        }

        /// <summary>The page's own tab last asked for through OpenTab.</summary>
        public string NavTab { get; private set; } = "";

        public virtual void Show() => Refresh();

        /// <summary>Phone-width body: one column, scrolling as a whole.</summary>
        protected static bool Narrow => SelbevanApp.Device == DeviceClass.Phone;

        /// <summary>Squarer boxes on a tablet.</summary>
        protected static bool Tall => SelbevanApp.Device == DeviceClass.Tablet;

        /// <summary>
        /// Steps back inside the page; false when the page has nothing to step back to.
        /// </summary>
        public virtual bool Back() => false;

        /// <summary>
        /// Two equal reading columns: one where there is room, one column at a time where there is
        /// not. Everything that packs boxes side by side uses this, so the choice is made once.
        /// </summary>
        protected void Columns(VisualElement into, out VisualElement left, out VisualElement right)
        {
            // On a phone both halves sit in one scroll view, one under the other, so the page
            // scrolls as a whole; elsewhere each column scrolls on its own.
            if (Narrow)
            {
                VisualElement col = Ui.In(K.Scroll("grow"), into).contentContainer;
                left = Ui.In(K.Box(), col);
                // The top margin separates the second column from the first once they are stacked.
                right = Ui.In(K.Box("mt-18"), col);
                return;
            }
            VisualElement pair = Ui.In(K.Box("d-cols"), into);
            left = Ui.In(K.Scroll("d-col"), pair).contentContainer;
            right = Ui.In(K.Scroll("d-col", "ml-12"), pair).contentContainer;
        }

        /// <summary>
        /// A row for the column's own heading and controls.
        /// </summary>
        protected VisualElement ActionBar(VisualElement into) => Ui.In(K.Box("d-actionbar"), into);

        /// <summary>
        /// The page's heading slot: the shell's own while this page is the current one, a detached
        /// one otherwise.
        /// </summary>
        protected VisualElement Header(string title, VisualElement into)
        {
            // Only the page the shell currently shows may write into the shell's heading; a page
            // refreshed in the background gets a slot that is never attached.
            if (App.Shell is { } a && a.CurrentId == Id)
                return a.PageSlot();
            return CommandShell.HeaderSlot(null);
        }

        /// <summary>A fixed balance readout.</summary>
        protected static VisualElement Balance(string icon, string value, Color color) =>
            CommandShell.BalanceChip(icon, value, color);

        /// <summary>Remembers which of this page's own tabs to show.</summary>
        public virtual void OpenTab(string tab) => NavTab = tab ?? "";

        protected static VisualElement TabStrip(KTabs tabs, VisualElement into)
        {
            // Without touch the tabs are placed as they are; only touch devices get the
            // hidden-scrollbar strip that is swiped sideways.
            if (!SelbevanApp.Touch)
            {
                Ui.In(tabs, into);
                return tabs;
            }

            ScrollView strip = new ScrollView(ScrollViewMode.Horizontal)
            {
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                verticalScrollerVisibility = ScrollerVisibility.Hidden
            };
            // The "d-hscroll" class also makes Swipe ignore gestures that start on this strip, so
            // scrolling the tabs does not step the page.
            Ui.In(strip.Cls("d-tabstrip", "d-hscroll"), into);
            Ui.In(tabs, strip.contentContainer);
            // Waits 30 ms so the strip has been laid out before the active tab is scrolled into
            // view.
            strip.schedule.Execute(() =>
            {
                VisualElement active = tabs.Q<VisualElement>(null, "k-tab--active");
                // Scrolling into a container that never got laid out logs a layout warning.
                if (active != null && strip.panel != null) strip.ScrollTo(active);
            }).StartingIn(30);
            return strip;
        }

        /// <summary>One swipe-scrolled row of boxes.</summary>
        protected static VisualElement CardStrip(VisualElement into, params string[] classes)
        {
            ScrollView strip = new ScrollView(ScrollViewMode.Horizontal)
            {
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                verticalScrollerVisibility = ScrollerVisibility.Hidden
            };
            Ui.In(strip.Cls("d-cardstrip", "d-hscroll").Cls(classes), into);
            return strip.contentContainer;
        }

        /// <summary>
        /// Turns a horizontal swipe over <paramref name="area"/> into a step through it. Clicks stay
        /// clicks: a drag that never passes the threshold lets go untouched. Controls that scroll the
        /// page or own a gesture of their own (sliders, inputs, the sector map, swipe strips) opt out.
        /// </summary>
        protected static void Swipe(VisualElement area, Action<int> step)
        {
            // Without touch no callbacks are registered at all.
            if (!SelbevanApp.Touch) return;
            int pointer = -1;
            bool blocked = false;
            Vector2 start = default;
            float startedAt = 0f;

            // Trickle-down sees the pointer before any child handles it, so the gesture is
            // recorded even over buttons.
            area.RegisterCallback<PointerDownEvent>(evt =>
            {
                pointer = evt.pointerId;
                start = evt.position;
                startedAt = Time.unscaledTime;
                blocked = false;
                // Walks from the touched element up to the area; any slider, text field, sector
                // map or swipe strip on the way blocks this gesture.
                for (VisualElement v = evt.target as VisualElement; v != null && v != area; v = v.parent)
                    if (v is Slider || v is TextField || v is SectorMapView || v.ClassListContains("d-hscroll"))
                        blocked = true;
            }, TrickleDown.TrickleDown);
            area.RegisterCallback<PointerUpEvent>(evt =>
            {
                // Only the pointer that started the gesture can finish it; a second finger lifting
                // is ignored.
                if (evt.pointerId != pointer) return;
                pointer = -1;
                if (blocked) return;
                Vector2 delta = (Vector2)evt.position - start;
                // A swipe must take at most 0.6 s, move at least 90 px sideways and drift
                // vertically by no more than half the sideways distance. A 120 px move left with
                // 50 px of vertical drift counts (50 ≤ 60); the same move with 70 px drift does
                // not.
                if (Time.unscaledTime - startedAt > 0.6f || Mathf.Abs(delta.x) < 90f
                    || Mathf.Abs(delta.y) > Mathf.Abs(delta.x) * 0.5f) return;
                // Dragging left moves forward (+1), dragging right moves back (-1).
                step(delta.x < 0 ? 1 : -1);
            }, TrickleDown.TrickleDown);
        }

        /// <summary>One step through a list of page ids, stopping at either end. Unknown ids restart.</summary>
        protected static string StepId(IReadOnlyList<string> ids, string current, int dir)
        {
            // When the current id is not in the list the index stays 0; with duplicates the last
            // match wins.
            int i = 0;
            for (int k = 0; k < ids.Count; k++)
                if (ids[k] == current) i = k;
            // Clamping stops at the first and last id instead of wrapping; an empty list returns
            // the current id unchanged.
            return ids.Count > 0 ? ids[Mathf.Clamp(i + dir, 0, ids.Count - 1)] : current;
        }
    }
}
