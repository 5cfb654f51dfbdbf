using System;
using System.Collections.Generic;
using Priviria.V1;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.DualShock;
namespace Selbevan.Client
{
    // Platform-truthful button glyphs (client-typography.md §10.4,
    // controller-input.md): a pad the Input System reports as DualShock
    // shows PlayStation marks and anything else the Xbox marks. The
    // instance is re-read per glyph rather than cached at one panel's
    // construction, and every hint handed out is remembered so a later
    // controller change can repaint it.
    public static class PadGlyphs
    {
        /// <summary>
        /// The glyph family last painted. It starts false, so Follow repaints nothing until a
        /// DualShock becomes current, because the Xbox marks are already showing.
        /// </summary>
        static bool shownPlayStation;

        // Raised from the update pulse so a controller connected after
        // construction still switches the marks (client-platforms.md §6).
        public static void Follow()
        {
            bool ps = PlayStation;
            // Repaint only on a family change, not on every pulse. This keeps the per-frame cost
            // to one type check.
            if (ps == shownPlayStation) return;
            shownPlayStation = ps;
            // Drop hints whose element has left its panel before repainting, so the list does not
            // keep closed UI alive.
            hints.RemoveAll(h => h.Item1.panel == null);
            foreach (var h in hints)
            {
                var art = Art(h.Item2, h.Item3);
                // When the new art is missing, fall back to None explicitly. Otherwise the other
                // family's mark would stay visible.
                h.Item1.style.backgroundImage = art != null
                    ? new StyleBackground(art)
                    : new StyleBackground(StyleKeyword.None);
            }
        }
        /// <summary>
        /// Each entry is (element, button, dark), everything needed to rebuild the art on a family
        /// change.
        /// </summary>
        static readonly List<(VisualElement, PadButton, bool)> hints = new();
        public static bool PlayStation =>
            Gamepad.current is DualShockGamepad;

        public static string Name(PadButton button, bool playStation)
        {
            if (playStation)
                return button switch
                {
                    PadButton.South => "ps-cross",
                    PadButton.East => "ps-circle",
                    PadButton.West => "ps-square",
                    PadButton.North => "ps-triangle",
                    PadButton.LB => "ps-l1",
                    PadButton.RB => "ps-r1",
                    PadButton.LT => "ps-l2",
                    PadButton.RT => "ps-r2",
                    PadButton.LS => "ps-ls",
                    PadButton.RS => "ps-rs",
                    PadButton.L3 => "ps-l3",
                    PadButton.R3 => "ps-r3",
                    PadButton.Dpad => "ps-dpad",
                    PadButton.DpadUp => "ps-dpad-up",
                    PadButton.DpadDown => "ps-dpad-down",
                    PadButton.DpadLeft => "ps-dpad-left",
                    PadButton.DpadRight => "ps-dpad-right",
                    PadButton.Start => "ps-options",
                    _ => "ps-share",
                };
            return button switch
            {
                PadButton.South => "xbox-a",
                PadButton.East => "xbox-b",
                PadButton.West => "xbox-x",
                PadButton.North => "xbox-y",
                PadButton.LB => "xbox-lb",
                PadButton.RB => "xbox-rb",
                PadButton.LT => "xbox-lt",
                PadButton.RT => "xbox-rt",
                PadButton.LS => "xbox-ls",
                PadButton.RS => "xbox-rs",
                PadButton.L3 => "xbox-ls-click",
                PadButton.R3 => "xbox-rs-click",
                PadButton.Dpad => "xbox-dpad",
                PadButton.DpadUp => "xbox-dpad-up",
                PadButton.DpadDown => "xbox-dpad-down",
                PadButton.DpadLeft => "xbox-dpad-left",
                PadButton.DpadRight => "xbox-dpad-right",
                PadButton.Start => "xbox-menu",
                _ => "xbox-view",
            };
        }

        // `pad-<glyph>`, or `pad-<glyph>-dark` for a surface painted paper
        // behind it (client-assets.md §3.4).
        public static Texture2D Art(PadButton button, bool dark = false) =>
            K.Art("pad-" + Name(button, PlayStation) + (dark ? "-dark" : ""));

        public static VisualElement Hint(PadButton button, string cls = "",
            bool dark = false)
        {
            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("padhint");
            if (cls.Length > 0) icon.AddToClassList(cls);
            var art = Art(button, dark);
            if (art != null) icon.style.backgroundImage = art;
            // Pruning here runs only once the list passes 256 entries, so a typical Hint call
            // stays a plain append. Follow prunes on every repaint regardless.
            if (hints.Count > 256)
                hints.RemoveAll(h => h.Item1.panel == null);
            hints.Add((icon, button, dark));
            return icon;
        }
    }

    // Touch presentation around shared content (client-navigation.md §14):
    // the confirmation sheet's structure, a numeric keyboard and safe-area
    // padding. Mouse-led platforms get none of it
    // (client-desktop-web-platforms.md Platform Affordances).
    public static class PageTouch
    {
        public static bool Touch => SelbevanApp.Touch;
        public static bool Phone => SelbevanApp.Device == DeviceClass.Phone;
        public static bool Tablet => SelbevanApp.Device == DeviceClass.Tablet;

        // Structural state classes (client-theming.md §2.7) on a
        // role-specific root so touch styling applies with no breakpoints
        // (client-platforms.md §2).
        public static T Mark<T>(T root) where T : VisualElement
        {
            if (Touch) root.Cls("touch", Phone ? "phone" : "tablet",
                "mp-touch", Phone ? "mp-phone" : "mp-tablet");
            return root;
        }

        // The system insets (left, top, right, bottom) in the panel's
        // units, scaled by the panel's height against the screen's
        // (client-platforms.md §2). Off a mobile device, the -phone and
        // -tablet arguments approximate those shapes so the rig can be
        // checked in the editor; on an actual device this branch is
        // skipped.
        public static Vector4 Insets(VisualElement attached)
        {
            var panel = attached?.panel?.visualTree;
            if (panel == null || Screen.width == 0 || Screen.height == 0)
                return Vector4.zero;
            // The panel's own height is the reference. The ratio against Screen.height converts
            // screen pixels into panel units.
            float panelHeight = panel.layout.height;
            // Layout is NaN before the first layout pass. Returning zero then lets the polling in
            // SafePadding fill in the real values later.
            if (float.IsNaN(panelHeight) || panelHeight <= 0) return Vector4.zero;
            var safe = SelbevanApp.SafeArea;
            if (!Application.isMobilePlatform)
            {
                if (SelbevanApp.HasArg("-phone"))
                    safe = new Rect(Screen.width * 0.065f, Screen.height * 0.048f,
                        Screen.width * 0.870f, Screen.height * 0.952f);
                else if (SelbevanApp.HasArg("-tablet"))
                    safe = new Rect(0, Screen.height * 0.024f,
                        Screen.width, Screen.height * 0.976f);
            }
            // Example: a panel 1080 high on a 2160-pixel screen gives s = 0.5, so a 100-pixel
            // notch becomes 50 panel units.
            float s = panelHeight / Screen.height;
            return new Vector4(
                safe.xMin * s,
                (Screen.height - safe.yMax) * s,
                (Screen.width - safe.xMax) * s,
                safe.yMin * s);
        }

        // A surface that carries content to its edges inside its own
        // dimensions (client-platforms.md §2) must extend its padding by the
        // system insets, or content lands behind the notch. The figures are
        // polled rather than read on an event: the visual tree publishes no
        // geometry change.
        public static void SafePadding(VisualElement surface, float extra = 0)
        {
            if (!Touch) return;
            // The sentinel can never equal a computed inset, so the first apply always writes the
            // padding.
            Vector4 applied = new Vector4(-1, -1, -1, -1);
            void apply()
            {
                if (surface.panel == null) return;
                var ins = Insets(surface);
                // When the insets are unchanged, the styles are left alone. The 500 ms poll then
                // causes no restyle or relayout.
                if (ins == applied) return;
                applied = ins;
                surface.style.paddingLeft = ins.x + extra;
                surface.style.paddingTop = ins.y + extra;
                surface.style.paddingRight = ins.z + extra;
                surface.style.paddingBottom = ins.w + extra;
            }
            // Deferred to the next scheduler tick, so layout has had a chance to run after
            // attaching. Reattaching also refreshes the padding.
            surface.RegisterCallback<AttachToPanelEvent>(
                a => surface.schedule.Execute(apply));
            // The poll catches rotation and cutout changes that arrive without any event.
            surface.schedule.Execute(apply).Every(500);
        }

        // A number pad for numeric entry on touch (client-typography.md §7).
        public static KInput Numeric(KInput input)
        {
            if (Touch)
                input.Field.keyboardType = TouchScreenKeyboardType.NumberPad;
            return input;
        }

        // A touch form carrier over a scrim, with the action row fixed as a
        // unit (client-navigation.md §14). `body` takes the fields,
        // `actions` the buttons in priority order.
        public static VisualElement Sheet(VisualElement host, string title,
            Action onClose, out VisualElement body, out VisualElement actions,
            bool wide = false)
        {
            var scrim = K.Box("mp-sheet-scrim");
            AudioDirector.Watch(scrim);
            scrim.In(host);
            // Only a click landing on the scrim itself closes the sheet. Clicks that bubble up
            // from inside the sheet do not.
            scrim.RegisterCallback<ClickEvent>(e => { if (e.target == scrim) onClose(); });
            var sheet = K.Box("mp-sheet").In(scrim);
            if (wide) sheet.AddToClassList("mp-sheet--wide");
            var head = K.Box("mp-sheet__head").In(sheet);
            K.Text(title, "mp-sheet__title").In(head).enableRichText = false;
            K.IconButton("x", onClose).In(head);
            body = K.Scroll("mp-sheet__body").In(sheet).contentContainer;
            actions = K.Box("mp-sheet__actions").In(sheet);
            return scrim;
        }

        public static Button Action(VisualElement actions, string label,
            Action onClick, K.Tone tone = K.Tone.Secondary, string icon = null) =>
            K.Button(label, onClick, tone, icon: icon).In(actions);

        // A row-sized button that opens a detail sheet (client-navigation.md
        // §14's accepted tradeoff for a small detail region).
        public static T Tap<T>(T row, Action onTap, bool chevron = true)
            where T : VisualElement
        {
            row.AddToClassList("mp-tap");
            // Tap suppression keeps a swipe that ends over a row from also opening that row's
            // sheet.
            row.OnTap(() => { if (!JustSwiped) onTap(); });
            if (chevron)
                K.Icon("chevron-right", 18, Theme.TextMuted)
                    .Cls("ml-8").In(row);
            return row;
        }

        // A navigation swipe never opens anything under the pointer
        // (client-navigation.md §14).
        public static void Swiped() => lastSwipeAt = Time.unscaledTime;
        /// <summary>
        /// The window is 350 ms of unscaled time, so a paused or slowed game still uses real time.
        /// </summary>
        public static bool JustSwiped =>
            Time.unscaledTime - lastSwipeAt < 0.350f;
        /// <summary>
        /// The negative start makes JustSwiped false before any swipe has happened.
        /// </summary>
        static float lastSwipeAt = -10f;
    }

    // Compact interaction menu for a chat name (client-chat.md "Player Panel").
    // Opened from the tokens the chat and leaderboards attach to names; the
    // card is a dialog on its own layer rather than a popup anchored to the
    // name, so it stays until a person decides.
    public class PlayerCard
    {
        public readonly VisualElement Root;
        readonly GameSession session;
        readonly SelbevanApp app;
        VisualElement profileBox;
        /// <summary>
        /// The card is open exactly when its layer holds a dialog, because Close empties the layer.
        /// </summary>
        public bool IsOpen => Root.childCount > 0;

        public PlayerCard(GameSession session, SelbevanApp app)
        {
            this.session = session;
            this.app = app;
            Root = Ui.Layer("layer");
            Root.pickingMode = PickingMode.Ignore;
            // The subscription lasts as long as the card. FillProfile ignores profile answers that
            // arrive while the card is closed or showing someone else.
            app.Profiles.Changed += FillProfile;
        }

        // `report` reports the offending log entry; callers without one
        // omit it.
        public void Open(string name, Action report = null, string detail = null)
        {
            // No card opens for an empty name or for the local player.
            if (string.IsNullOrEmpty(name) || app.Social.IsSelf(name)) return;
            // Only one card is open at a time, so a second Open replaces the first.
            Close();
            var dialog = Ui.In(K.Dialog(I18n.T("ui.player.title"),
                out var body, out var actions, Close,
                SelbevanApp.Device == DeviceClass.Phone ? 400 : 380), Root);
            dialog.RegisterCallback<ClickEvent>(e =>
            { if (e.target == dialog) Close(); });

            var head = K.Row("mb-12").In(body);
            // Social rendering facts (client-presence-social.md
            // "Social Rendering"): level, rank, title and staff marks so the
            // card matches the other presentations of the same person.
            Priviria.V1.PlayerIdentity identity = null;
            // This is a linear scan by exact name. If several identities share a name, the last
            // one wins. With no match, identity stays null and the plain icon is shown.
            foreach (var entry in session.Identities.Values)
                if (entry.Name == name) identity = entry;
            if (identity != null && identity.Level > 0)
                new LevelEmblem(40).Set(identity.Level,
                    Nameplate.Of(identity.Relation), "")
                    .Cls("mr-12").In(head);
            else
                K.Icon("user-round", 26, Theme.TextSecondary)
                    .Cls("mr-12").In(head);
            if (StaffFrame.Is(identity))
            {
                head.AddToClassList("staff-host");
                StaffFrame.Set(head, true, true);
                string mark = StaffRanks.Highest(identity.Badges);
                // The highest staff rank among the badges comes first. The single staff badge is
                // used only when the badges give no rank.
                if (mark.Length == 0 && StaffRanks.IsStaff(identity.StaffBadge))
                    mark = identity.StaffBadge;
                if (mark.Length > 0)
                    StaffFrame.Chip(mark).Cls("mr-8").In(head);
                else if (identity.IsGm || identity.Badges.Contains("gm"))
                {
                    // The gm badge in white, when its art is present.
                    if (K.Art("badge-gm") != null)
                        K.Icon("badge-gm", 22, Color.white).Cls("mr-8").In(head);
                }
            }
            var identityBox = K.Col("grow").In(head);
            identityBox.style.flexShrink = 1;
            SocialActions.Plain(name, "t-20", "t-medium", "nowrap")
                .In(identityBox);
            if (!string.IsNullOrEmpty(detail))
                K.Text(detail, "c-2", "t-13", "wrap").In(identityBox);
            // Chosen title and the achieved rank, so the card answers what
            // the nameplate does (client-presence-social.md).
            if (identity != null && !string.IsNullOrEmpty(identity.ActiveTitleId))
                K.Text(I18n.Def("titles", identity.ActiveTitleId),
                    "c-2", "t-13", "wrap").In(identityBox);
            var ranks = session.Catalogue?.Ranks;
            // Rank is 1-based. Zero, or any value beyond the catalogue, shows no rank row.
            if (identity != null && ranks != null &&
                identity.Rank >= 1 && identity.Rank <= ranks.Count)
            {
                var rank = ranks[identity.Rank - 1];
                var rankRow = K.Row("mt-4").In(identityBox);
                if (K.Art("rank-" + rank.Symbol) != null)
                    K.Icon("rank-" + rank.Symbol, 18, Color.white)
                        .Cls("mr-8").In(rankRow);
                K.Text(I18n.T("nameplate.pvpRank",
                        ("name", I18n.Def("ranks", rank.NameKey))),
                    "c-2", "t-13").In(rankRow);
            }
            head.style.flexShrink = 0;

            // Profile pass (client-presence-social.md "Profile"), answered
            // by the server on demand (profile.md).
            var scroll = K.Scroll("mb-8").In(body);
            // The profile block is capped on phone so the action list below
            // stays reachable.
            scroll.style.maxHeight = SelbevanApp.Device == DeviceClass.Phone
                ? 76 : 280;
            profileBox = scroll;
            // This records whose profile was requested. A late answer for a previously opened name
            // is then discarded.
            profileOf = name;
            K.Text(I18n.T("ui.profile.loading"),
                "c-muted", "t-12").In(scroll);
            // The answer arrives through Profiles.Changed, which replaces the loading line.
            app.Profiles.Request(name);

            Item(body, "ui.chat.whisper", "message-square",
                () => { app.Shell.Close(); app.Hud.OpenWhisper(name); });
            Item(body, "trade.proposeButton", "coins",
                () => app.Trade.Request(name));
            Item(body, "ui.chat.inviteGroup", "users",
                () => app.Social.InviteToGroup(name));
            Item(body, "ui.chat.addFriend", "user-round",
                () => app.Social.SendFriendRequest(name));
            if (report != null)
                Item(body, "chat.report", "flag", report);
            // Player report (user-reports.md); the same player is not
            // reported twice in a session.
            if (!session.Reported.Contains("player:" + name))
                Item(body, "ui.report.player", "flag", () =>
                {
                    session.ReportPlayer(name);
                    // The name is marked only after the report is sent. Reopening the card then
                    // shows "reported" instead of the action.
                    session.Reported.Add("player:" + name);
                    app.Hud.ShowNotice(I18n.T("ui.report.sent"), false);
                });
            else K.Text(I18n.T("chat.reported"), "c-muted", "t-12", "mt-4")
                .In(body);
            // Blocking is a distinct destructive player action, separate
            // from reporting (user-safety.md "Blocking"): confirmed, then
            // the block list authority.
            if (session.HasBlocked(name))
                K.Button(I18n.T("friends.unblock"), () =>
                { app.Social.UnblockPlayer(name); Close(); }).In(actions);
            else
                app.Social.Confirm("player.block." + name,
                    I18n.T("friends.block"), () =>
                    { app.Social.BlockPlayer(name); Close(); }).In(actions);
            TouchText.Guard(dialog);
        }

        // QA: exercise the report path without the card.
        public void DevReportPlayer(string name)
        {
            session.ReportPlayer(name);
            session.Reported.Add("player:" + name);
        }

        /// <summary>
        /// The card closes before the action runs, so anything the action opens is not covered by
        /// this layer.
        /// </summary>
        void Item(VisualElement into, string key, string icon, Action run) =>
            K.Button(I18n.T(key), () => { Close(); run(); },
                    K.Tone.Secondary, K.Size.L, icon)
                .Cls("pc-item").In(into);

        string profileOf = "";

        void FillProfile()
        {
            // An answer that arrives after Close, or after the dialog left its panel, is dropped.
            if (profileBox == null || profileBox.panel == null) return;
            var view = app.Profiles.Other;
            // The names are compared ignoring case, matching how names may come back from the
            // server.
            if (view == null ||
                !string.Equals(app.Profiles.OtherName, profileOf,
                    StringComparison.OrdinalIgnoreCase)) return;
            profileBox.Clear();
            if (!string.IsNullOrEmpty(view.Reason))
            {
                var row = K.Row().In(profileBox);
                // Private profiles get a lock icon and every other reason gets a person icon. A
                // reason with no translation falls back to the generic error text.
                K.Icon(view.Reason == "profile_private"
                        ? "lock" : "user-round", 14, Theme.TextMuted)
                    .Cls("mr-8").In(row);
                K.Text(I18n.Has("profileReason." + view.Reason)
                        ? I18n.T("profileReason." + view.Reason)
                        : I18n.T("apiError.UNKNOWN_ERROR"),
                    "c-2", "t-13", "wrap", "grow").In(row);
            }
            else
            {
                // The shared renderer (client-presence-social.md
                // "Profile").
                ProfileParts.Head(session, view, profileBox);
                ProfileParts.Showcase(session, view, profileBox);
                ProfileParts.Stats(app.Profiles, view, profileBox);
                // The note appears only when both the showcase and the stats are empty. Head alone
                // does not count as content.
                if (view.Showcase.Count == 0 && view.Stats.Count == 0)
                    K.Text(I18n.T("ui.profile.emptyOther"),
                        "c-muted", "t-12", "wrap", "mt-4").In(profileBox);
            }
        }

        public void Close()
        {
            // Clearing profileBox also invalidates FillProfile for any answer still pending.
            Root.Clear();
            profileBox = null;
        }
    }

    // Data and Privacy decision (client-settings.md): presented before
    // crash reporting and anonymous statistics are active.
    public class PrivacyPrompt
    {
        public readonly VisualElement Root;
        // Both off unless the player chose otherwise (client-settings.md).
        bool crash, stats;
        public bool IsOpen => Root.childCount > 0;

        /// <summary>
        /// The layer always exists, but the dialog opens only while Telemetry says a decision is
        /// due.
        /// </summary>
        public PrivacyPrompt()
        {
            Root = Ui.Layer("layer");
            if (Telemetry.Due) Open();
        }

        void Open()
        {
            // On phone the dialog is narrower and the intro line keeps a
            // smaller bottom gap.
            bool phone = SelbevanApp.Device == DeviceClass.Phone;
            // The dialog gets no close callback, so it can only end through Decline or Save.
            var dialog = Ui.In(K.Dialog(I18n.T("ui.privacy.title"),
                out var body, out var actions, null,
                phone ? 400 : 460), Root);
            K.Text(I18n.T("ui.privacy.intro"), "c-2", "wrap",
                phone ? "mb-8" : "mb-12").In(body);
            Switch(body, I18n.T("ui.privacy.crash"), I18n.T("ui.privacy.crashHint"),
                v => crash = v);
            Switch(body, I18n.T("ui.privacy.stats"), I18n.T("ui.privacy.statsHint"),
                v => stats = v);
            // The privacy policy of record (client-data-lifecycle.md), as a
            // plain link: the platform's button class is removed.
            var link = new Button(
                () => Application.OpenURL(SelbevanApp.LegalUrl("datenschutz")))
                { text = I18n.T("ui.privacy.policy") };
            // Removing the platform class drops the default button chrome, so the control renders
            // as the link style.
            link.RemoveFromClassList("unity-button");
            link.Cls("a-link").In(body);
            // Without this, the link would stretch across the column.
            link.style.alignSelf = Align.FlexStart;
            K.Button(I18n.T("ui.privacy.decline"),
                () => Answer(false, false)).Cls("mr-8").In(actions);
            K.Button(I18n.T("ui.privacy.save"), () => Answer(crash, stats)).In(actions);
            TouchText.Guard(dialog);
        }

        static void Switch(VisualElement into, string label, string hint,
            Action<bool> pick)
        {
            var row = K.Box("row", "o-row").In(into);
            var text = K.Col("grow").In(row);
            // A column of a row takes capacity from the row's shrink pool
            // instead of holding its natural width (design-system.md §6.12):
            text.style.flexShrink = 1;
            text.style.flexBasis = 0;
            K.Text(label, "t-14").In(text);
            K.Text(hint, "c-muted", "t-12", "wrap").In(text);
            // Tab id "1" means on and every other id means off.
            var tabs = new KTabs(id => pick(id == "1"), false);
            tabs.AddToClassList("o-seg");
            tabs.Add("0", I18n.T("ui.off"))
                .Add("1", I18n.T("ui.on"));
            // The initial selection is made without notifying, so pick is not called and the field
            // keeps its default.
            tabs.Select("0", false);
            tabs.In(row);
        }

        void Answer(bool allowCrash, bool allowStats)
        {
            // Decline passes false for both, whatever the switches show.
            Telemetry.Set(allowCrash, allowStats);
            // Emptying the layer closes the dialog, and IsOpen turns false.
            Root.Clear();
        }
    }
}
