/*
 * Builds, drives and tears down the in-game HUD layer for one game session. The constructor
 * subscribes to session events and calls Build, which resets every cached display value and then
 * builds either the phone layout or the desktop sections under Root. Update runs once per frame in
 * a fixed order: it checks the narrow layout and motion setting, ages the toasts, and then, only
 * while playing or reconnecting, refreshes each section, the hit indicator and the red vignette.
 * Log entries, shop results and notices come in through the session events and become system chat
 * lines, floating pickup text or toasts. The fields declared here hold the per-section caches that
 * those build and update methods share.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf.Collections;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;
using static Selbevan.Client.K;
using Color = UnityEngine.Color;
using EventType = UnityEngine.EventType;

namespace Selbevan.Client
{
    /// <summary>The in-game HUD layer: builds and updates every on-screen element, toasts and pickup floats.</summary>
    public partial class Hud
    {
        /// <summary>
        /// Sets every "last shown" cache back to a sentinel (-1, long.MinValue, null or dirty) so
        /// the next Update sees a change and repaints each section. It also syncs the motion-off
        /// class. Build calls it, so Rebuild resets the caches too.
        /// </summary>
        private void ResetMotion()
        {
            motionOff = !HudMotion.On;
            Root.EnableInClassList("motion-off", motionOff);
            hullCount.Reset(); shieldCount.Reset();
            moneyCount.Reset(); walletKnown = false; premiumCount.Reset();
            // -1 means nothing has been shown yet, so the first real hull and shield values always
            // count as a change.
            lastHull = lastShield = -1;
            shieldDown = false;
            hullHitUntil = shieldHitUntil = shieldBreakUntil = shieldBackUntil = 0f;
            slotsDirty = trackerDirty = true;
            knownLevel = 0;
            shownXp = -1f;
            holdHeld = holdRoom = -1;
            energyShown = -1f; energyCapValue = NoFinger;
            // long.MinValue is the sentinel that makes the next sector-label comparison differ and
            // forces a refresh.
            sectorLabelKey = long.MinValue;
            targetDistanceShown = -1;
            noticeShown = null;
            abilityWasCooling = false;
            ResetMoments();
        }

        /// <summary>
        /// Root must exist before Build, because Build adds every element under it. The
        /// subscriptions follow Build, so by then toastBox and the other views exist for the
        /// handlers.
        /// </summary>
        public Hud(GameSession session, SelbevanApp app)
        {
            this.session = session;
            this.app = app;
            Root = Ui.Layer("layer");
            Build();
            session.LogReceived += OnLog;
            session.Notice += ShowNotice;
            session.ShopResultReceived += OnShopResult;
            session.ChatLineAdded += OnChatLine;
            // A social change only marks the tracker dirty; the rebuild waits for the next Update.
            session.SocialChanged += () => trackerDirty = true;
            session.CombatEvents += events =>
            {
                foreach (CombatEvent e in events)
                {
                    // Only hits whose target is our own ship react; hits on other entities are
                    // ignored.
                    if (e.Kind == CombatEventKind.Hit && e.TargetEntityId == session.SelfId)
                    {
                        // direction marker on the rim in the hit-source's world direction;
                        // intensity as a share of own hull + shield
                        if (session.HasSelf && session.TryGetEntity(e.SourceEntityId, out EntityState attacker) && hits != null)
                        {
                            // The direction runs from our ship to the attacker in world units. For
                            // example, an attacker at (120, 40) and self at (100, 40) give (20,
                            // 0). When self, the attacker or the indicator is missing, the else
                            // branch sets a 0.45 full-screen flash instead.
                            Vector2 dir = new Vector2((float)(attacker.X - session.Self.X), (float)(attacker.Y - session.Self.Y));
                            // Damage is taken as a share of hull plus shield. For example, 50
                            // damage against 300 hull and 200 shield gives an intensity of 0.1.
                            float intensity = session.Self.MaxHull > 0
                                ? (float)e.Damage / (session.Self.MaxHull + session.Self.MaxShield) : 0f;
                            hits.Add(e.SourceEntityId, dir, intensity);
                        }
                        else hitFlash = 0.45f;
                    }
                }
            };
        }

        /// <summary>Rebuilds the whole screen from scratch; live toasts and the narrow layout are dropped with it.</summary>
        public void Rebuild()
        {
            // Clearing Root removes the toast elements, so the list is cleared with it. Resetting
            // narrow lets the next Update re-add the class if the window is still small.
            Root.Clear();
            toasts.Clear();
            narrow = false;
            Root.RemoveFromClassList("narrow");
            Build();
        }

        /// <summary>World position → HUD-local coordinates.</summary>
        private Vector2 WorldToHud(Vector2 world)
        {
            // The conversion has two steps: world to panel space through the world view, then
            // panel to Root's local space.
            Vector2 panel = app.World.WorldToPanel(world);
            return Root.WorldToLocal(panel);
        }

        /// <summary>
        /// Shared parts come first: device classes, cleared registries, reset caches, the vignette,
        /// the hit indicator and the waypoint layer. The phone layout then returns early, and the
        /// desktop sections are built in order. Elements added earlier sit beneath later children
        /// of Root.
        /// </summary>
        private void Build()
        {
            phoneHud = SelbevanApp.Device == DeviceClass.Phone;
            Root.EnableInClassList("phone", phoneHud);
            Root.EnableInClassList("tablet", SelbevanApp.Device == DeviceClass.Tablet);
            Root.EnableInClassList("touch", SelbevanApp.Touch);
            // These registries are filled by the section builders, so they are emptied here to
            // stop entries from a previous build from lingering.
            pillParts.Clear(); touchTargets.Clear(); touchRoot = null; stick = null;
            Root.RemoveFromClassList("touch-on");
            ResetMotion();
            vignette = Ui.In(Ui.Cls(new EdgeGlow { Tint = Theme.Danger, Reach = 0.18f }, "vignette"), Root);
            hits = Ui.In(new HitIndicator(), Root);
            // Reapplies the stored bleed offsets to the newly created elements.
            SetBleed(bleedOrigin.x, bleedOrigin.y, bleedRight, bleedBottom);
            BuildWaypoint();

            if (phoneHud) { BuildPhone(); return; }

            // identity & group first
            BuildIdentity();
            BuildTracker();
            BuildTop();
            BuildRadar();
            BuildContext();
            BuildCockpit();
            BuildEnergy();
            BuildMoments();
            BuildAbility();
            BuildDrones();
            BuildDroneBar();
            BuildEvents();
            BuildBoss();
            BuildHandbook();
            BuildDock();
            BuildChat();
            // touchRoot stays null on non-touch devices, and Update checks that before calling
            // UpdateTouchControls.
            if (SelbevanApp.Touch) BuildTouchControls();
            BuildBuild();
        }

        /// <summary>True when the HUD is the small-screen layout — a phone, or a desktop window narrow enough
        /// that the corner banners would meet.</summary>
        public bool Compact { get; private set; }

        public void Update()
        {
            // resolvedStyle.width is NaN before the first layout pass. The check below treats NaN
            // or zero as not small.
            float viewWidth = Root.resolvedStyle.width;
            // Only desktops switch to narrow. For example, a 1200 px window is narrow and a 1300
            // px one is not. Phones reach Compact through phoneHud, and tablets never do.
            bool small = SelbevanApp.Device == DeviceClass.Desktop
                         && !float.IsNaN(viewWidth) && viewWidth > 0f && viewWidth < 1250f;
            // The class is toggled only when the state flips, not every frame.
            if (small != narrow)
            {
                narrow = small;
                Root.EnableInClassList("narrow", narrow);
            }
            Compact = phoneHud || narrow;
            // motionOff should equal !HudMotion.On, so equality here means the setting changed
            // since the last frame.
            if (HudMotion.On == motionOff)
            {
                motionOff = !HudMotion.On;
                Root.EnableInClassList("motion-off", motionOff);
            }
            // toast life runs on frame time, before the phase check — a menu frame has no live state
            for (var i = toasts.Count - 1; i >= 0; i--)
            {
                // Item2 is the absolute expiry time. For example, with an expiry of 10.0, the
                // leave class is added at 9.92 and the toast is removed from 10.0 on. The loop
                // runs backwards so RemoveAt does not skip an entry.
                float left = toasts[i].Item2 - Time.unscaledTime;
                if (left <= 0.12f)
                {
                    if (left > 0f) toasts[i].Item1.AddToClassList("h-toast--leave");
                    else { toasts[i].Item1.RemoveFromHierarchy(); toasts.RemoveAt(i); }
                }
            }
            // Everything below reads live session state, which exists only while playing or
            // reconnecting.
            if (session.Phase != SessionPhase.Playing && session.Phase != SessionPhase.Reconnecting) return;

            // Unscaled time keeps the HUD animating even when Time.timeScale is changed.
            float delta = Time.unscaledDeltaTime;
            PlayerState p = session.Player;

            UpdateIdentity(p);
            UpdateTracker(p);
            UpdateTop();
            UpdateMoments();
            UpdateRadar();
            UpdateContext(p);
            UpdateCockpit(p, delta);
            UpdateEnergy(p);
            UpdateAbilityState(p, delta);
            // Drones need the player state, so they are skipped while it is null.
            if (p != null) UpdateDrones(p);
            UpdateDroneBar();
            UpdateWaypoint(p, delta);
            UpdateEvents(p);
            UpdateBoss();
            UpdateHandbook();
            UpdateBuild(p);
            UpdateDock(p);
            UpdateChat();
            if (touchRoot != null) UpdateTouchControls(p);
            if (phoneHud) UpdatePhone(p);

            if (session.HasSelf)
            {
                // The hit indicator is centred on our ship's HUD position, shifted by the same
                // bleedOrigin offset used in Build.
                hits.Centre = WorldToHud(new Vector2((float)session.Self.X, (float)session.Self.Y)) + bleedOrigin;
            }
            // hit markers reference entities by id — a held marker must drop once self is gone
            if (session.SelfAlive) hits.Tick(session, delta);
            else hits.Clear();

            // fallback flash when no attacker is attributable fades out
            hitFlash = Mathf.MoveTowards(hitFlash, 0f, delta * 1.6f);
            // the screen breathes red when your hull is failing, and pulses while you are in a danger zone
            float hullFrac = session.HasSelf && session.Self.MaxHull > 0
                ? (float)session.Self.Hull / session.Self.MaxHull : 1f;
            // For example, 50 of 300 hull is 0.167, below 0.2, so opacity swings between 0.14 and
            // 0.42 at 4 rad/s. At 0 hull the pulse stops.
            float danger = session.HasSelf && session.Self.Hull > 0 && hullFrac < 0.2f
                ? 0.28f + 0.14f * Mathf.Sin(Time.unscaledTime * 4f) : 0f;
            // The danger zone pulse is slower and weaker, from 0.12 to 0.32.
            bool wild = p != null && p.InDangerZone;
            // Taking the maximum of the flash, the low-hull pulse and the zone pulse means the
            // strongest one shows and they never add up.
            vignette.style.opacity = Mathf.Max(hitFlash, Mathf.Max(danger,
                wild ? 0.22f + 0.10f * Mathf.Sin(Time.unscaledTime * 2.6f) : 0f));
        }

        /// <summary>
        /// Empty text is dropped, and so is any call before the toast column exists. Errors stay 4
        /// s, other notices 3.5 s.
        /// </summary>
        public void ShowNotice(string text, bool isError)
        {
            if (string.IsNullOrEmpty(text) || toastBox == null) return;
            // The enter class is attached here; AddToast schedules its removal.
            var toast = Ui.In(K.Text(text, "h-toast", "glass", "h-toast--enter"), toastBox);
            if (isError) toast.AddToClassList("h-toast--error");
            AddToast(toast, isError ? 4f : 3.5f);
            // errors may offer a handbook tip
            if (isError) OfferHandbookTip(text);
        }

        /// <summary>Adds a toast to the column: the enter class drops after 20 ms so its transition runs,
        /// and the toast leaves after the given seconds. At most three stay.</summary>
        private void AddToast(VisualElement toast, float seconds)
        {
            toast.schedule.Execute(() => toast.RemoveFromClassList("h-toast--enter")).StartingIn(20);
            // The expiry is stored as an absolute unscaled time, which Update compares against.
            toasts.Add((toast, Time.unscaledTime + seconds));
            // a burst must not stack past three
            while (toasts.Count > 3)
            {
                // Index 0 is the oldest toast, and it is removed at once without its leave
                // animation. For example, adding a fourth toast drops the first.
                toasts[0].Item1.RemoveFromHierarchy();
                toasts.RemoveAt(0);
            }
        }

        // ---- events ----

        /// <summary>Shop feedback outside the shop screen: a sale is announced, any other failure as an error.</summary>
        private void OnShopResult(ShopResult result)
        {
            // the shop screen answers its own results
            if (app.Shell != null && app.Shell.IsOpen) return;
            // "ok", an empty reason, or a reason accepted by EnergyRules.NothingToPay count as
            // success. Of those, only a sale is announced.
            if (result.Reason == "ok" || string.IsNullOrEmpty(result.Reason) || EnergyRules.NothingToPay(result.Reason))
            {
                if (result.Kind == ShopActionKind.Sell)
                    ShowNotice(I18n.T("shopResult.sold", ("units", result.Units), ("proceeds", I18n.Number(result.Proceeds))), false);
                return;
            }
            // The reason becomes a translation key. A reason with no entry shows the generic
            // unknown-error text.
            string msg = "shopResult." + result.Reason;
            ShowNotice(I18n.Has(msg) ? I18n.T(msg) : I18n.T("apiError.UNKNOWN_ERROR"), true);
        }

        /// <summary>
        /// Every entry becomes a system chat line first. The switch then adds a float, a toast or a
        /// handler call by code, and codes not listed go to chat only.
        /// </summary>
        private void OnLog(LogEntry e)
        {
            // a completed quest is told by the quests page's own composer when it can
            string text = e.Code == "quest_completed"
                ? QuestsPage.CompletedNotice(session, e.ItemId) ?? ComposeLog(e)
                : ComposeLog(e);
            session.AddSystemLine(text);
            switch (e.Code)
            {
                case "resource_collected":
                    // The item name is resolved through the session from the entry's item id.
                    Float("+" + e.Amount + " " + session.NameOf(e.ItemId), Theme.Success);
                    break;
                case "money_collected":
                    Float(I18n.T("log.pickupMoney", ("count", e.Amount)), Theme.ValueCredits);
                    break;
                case "ammo_collected":
                    Float("+" + e.Amount + " " + session.NameOf(e.ItemId), Theme.TextPrimary);
                    break;
                case "kill":
                    // Kills go to OnKill.
                    OnKill(e);
                    break;
                case "experience_from_resources":
                case "experience_from_quest":
                case "experience_from_achievement":
                    Float(I18n.T("log.pickupExperience", ("count", e.Amount)), Theme.TextSecondary);
                    break;
                case "quest_completed":
                    // The already composed text is passed on so the quest handler reuses it.
                    OnQuestCompleted(e, text);
                    break;
                case "world_event_reward":
                case "anomaly_success":
                case "prestige_gained":
                case "sold":
                case "achievement_completed":
                case "level_up":
                case "refined":
                case "friend_online":
                    // Positive events appear as normal toasts.
                    ShowNotice(text, false);
                    break;
                case "anomaly_timeout":
                case "prestige_lost":
                case "ammo_empty":
                case "cargo_full":
                case "world_event_aborted":
                    // Failures and losses appear as error toasts, which also offers a handbook
                    // tip.
                    ShowNotice(text, true);
                    break;
            }
        }

        /// <summary>Small floating pickup text above the ship.</summary>
        private void Float(string text, Color color)
        {
            // Floats are anchored to our own ship, so none appear without it.
            if (!session.HasSelf) return;
            // consecutive floats within 0.4 s climb instead of stacking; the stagger resets once
            // the burst has gone by
            floatStagger = Time.unscaledTime - lastFloatAt < 0.4f ? floatStagger + 1 : 0;
            lastFloatAt = Time.unscaledTime;
            // Each stagger step lifts the float 18 units from the 34-unit base. For example, the
            // third float in a quick burst has a stagger of 2 and sits 34 + 36 = 70 units off the
            // ship's Y.
            Vector2 at = new Vector2((float)session.Self.X, (float)session.Self.Y - 34f - floatStagger * 18f);
            app.World.FloatText(at, text, color);
        }

        /// <summary>
        /// Composition is delegated to the session's log text.
        /// </summary>
        private string ComposeLog(LogEntry e) => session.LogText(e);

        /// <summary>Local composer for a log line, per code; an unknown code shows raw.</summary>
        private string ComposeLogLegacy(LogEntry e)
        {
            // Amount is the main count for most codes, and the item name is looked up once for the
            // cases that need it.
            long n = e.Amount;
            string item = session.NameOf(e.ItemId);
            switch (e.Code)
            {
                case "resource_collected": return I18n.T("log.resourceCollected", ("count", n), ("name", item));
                case "money_collected": return I18n.T("log.moneyCollected", ("count", n));
                case "ammo_collected": return I18n.T("log.ammoCollected", ("count", n), ("name", item));
                // The fallback name comes from OtherId rather than ItemId.
                case "ammo_empty": return I18n.T("log.ammoEmpty", ("name", item), ("fallback", session.NameOf(e.OtherId)));
                // The proceeds come from Secondary, not Amount.
                case "sold": return I18n.T("log.sold", ("count", n), ("proceeds", e.Secondary));
                case "kill": return I18n.T("log.kill", ("count", n));
                case "level_up": return I18n.T("log.levelUp", ("level", e.Level));
                case "died": return I18n.T("log.died", ("count", n));
                case "cargo_full": return I18n.T("log.cargoFull");
                case "danger_zone_entered": return I18n.T("log.dangerZoneEntered");
                case "prestige_gained": return I18n.T("log.prestigeGained", ("count", n));
                case "prestige_lost": return I18n.T("log.prestigeLost", ("count", n));
                case "experience_from_resources": return I18n.T("log.experienceFromResources", ("count", n));
                case "quest_progress": return I18n.T("log.questProgress", ("count", n), ("name", item));
                case "quest_completed": return I18n.T("log.questCompleted", ("name", item));
                case "experience_from_quest": return I18n.T("log.experienceFromQuest", ("count", n));
                case "achievement_completed": return I18n.T("log.achievementCompleted", ("name", item), ("stage", e.Level));
                case "experience_from_achievement": return I18n.T("log.experienceFromAchievement", ("count", n));
                case "friend_online": return I18n.T("log.friendOnline", ("name", e.PlayerName));
                case "refined": return I18n.T("log.refined", ("count", n), ("name", item));
                case "world_event_reward": return I18n.T("log.worldEventReward",
                    ("money", n), ("xp", e.Secondary));
                case "world_event_aborted": return I18n.T("log.worldEventAborted");
                // Ui.Time formats n as a duration.
                case "anomaly_success": return I18n.T("log.anomalySuccess", ("duration", Ui.Time(n)));
                case "anomaly_timeout": return I18n.T("log.anomalyTimeout", ("duration", Ui.Time(n)));
                default: return e.Code; // unknown code — show it raw
            }
        }

        /// <summary>Display name of the welcome's sector: the instance name key when there is one, else the
        /// sector id camel-cased into a lookup key, falling back to the raw id.</summary>
        private static string SectorName(Welcome welcome)
        {
            // instance names carry ids the client cannot reproduce
            if (!string.IsNullOrEmpty(welcome.InstanceNameKey))
                return I18n.Def("sectors", welcome.InstanceNameKey);
            // For example, "outer_rim.2" loses its dots to become "outer_rim2", splits into
            // "outer" and "rim2", and becomes "outerRim2". Empty segments from doubled underscores
            // are skipped.
            string[] bits = welcome.SectorId.Replace(".", "").Split('_');
            string camel = bits[0];
            for (int i = 1; i < bits.Length; i++)
                if (bits[i].Length > 0) camel += char.ToUpperInvariant(bits[i][0]) + bits[i].Substring(1);
            string named = I18n.Def("sectors", camel);
            // A lookup that returns the key unchanged counts as missing, so the raw sector id is
            // shown.
            return named != camel ? named : welcome.SectorId;
        }

        // ---------------- build ----------------

        private string buildTypeId = "";
        /// <summary>
        /// These strings cache what the build panel last showed, so it is redrawn only when one of
        /// them changes.
        /// </summary>
        private string buildDefaultName = "";
        private string buildProblem = "";
        private string buildSignature = "";
        private string structSignature = "";

        // ---------------- chat (Chat_API) ----------------

        private static readonly ChatChannel[] Channels =
        {
            ChatChannel.Sector, ChatChannel.Faction, ChatChannel.Clan,
            ChatChannel.Group, ChatChannel.Direct, ChatChannel.Unspecified,
        };
        /// <summary>
        /// Six roman numerals.
        /// </summary>
        private static readonly string[] Roman = { "I", "II", "III", "IV", "V", "VI" };
        private ChatChannel chatChannel = ChatChannel.Sector;
        /// <summary>
        /// Unread counts per channel; chatTabCounts holds the label that shows each count on its
        /// tab.
        /// </summary>
        private readonly Dictionary<ChatChannel, int> chatUnread = new Dictionary<ChatChannel, int>();
        private readonly Dictionary<ChatChannel, Label> chatTabCounts = new Dictionary<ChatChannel, Label>();
        /// <summary>
        /// Each sent line is queued as a tuple of channel and two strings.
        /// </summary>
        private readonly Queue<(ChatChannel, string, string)> chatSent = new Queue<(ChatChannel, string, string)>();
        private readonly Queue<string> whisperEchoes = new Queue<string>();          // FIFO: tells resolve in send order
        private readonly Dictionary<long, string> whisperPartner = new Dictionary<long, string>();
        private readonly Dictionary<long, long> chatTimes = new Dictionary<long, long>();
        private readonly HashSet<long> chatReported = new HashSet<long>();
        private string lastWhisperFrom = "";
        private string chatSector = "";
        private string chatMuteReason = "";

        // ---------------- combat (GDD §5) ----------------

        /// <summary>Last hull and shield shown; -1 until the first frame.</summary>
        private int lastHull = -1, lastShield = -1;
        /// <summary>
        /// There are two slot bars, each with its own list of slot views.
        /// </summary>
        private readonly List<SlotView> slotViews1 = new List<SlotView>();
        private readonly List<SlotView> slotViews2 = new List<SlotView>();
        private bool slotsDirty = true;

        /// <summary>The dock offers above the weapon bar and the signature they were built from.</summary>
        private string dockSignature = "";
        private string structureOfferedName = "";
        private readonly List<DockOffer> dockOffers = new List<DockOffer>();

        /// <summary>
        /// Immutable description of one dock offer. Run is the action the offer triggers.
        /// </summary>
        private readonly struct DockOffer
        {
            public readonly string Icon, Title, Detail, Key;
            public readonly int Count;
            public readonly bool Primary;
            public readonly Action Run;
            public DockOffer(string icon, string title, string detail, string key, int count, bool primary, Action run)
            {
                Icon = icon; Title = title; Detail = detail;
                Key = key; Count = count; Primary = primary; Run = run;
            }
        }

        /// <summary>
        /// One weapon-bar slot and the values it last painted.
        /// </summary>
        private class SlotView
        {
            public Button Root;
            /// <summary>The count label of the slot.</summary>
            public Label Count;
            /// <summary>The ammo id this slot shows, or null when the slot is empty.</summary>
            public string AmmoId;
            public bool Infinite;
            public int Index;
            /// <summary>The count last painted.</summary>
            public long Shown = long.MinValue;
        }

        // ---------------- drone bay chips ----------------

        /// <summary>The live parts a drone chip refills each frame.</summary>
        private sealed class ChipParts
        {
            public Label Count;
            public VisualElement Fill;
            public VisualElement Mode;
            public DroneBayPage.RingGauge Ring;   // the health ring
            /// <summary>
            /// -1 forces the first refill of the alive and fitted counts.
            /// </summary>
            public int Alive = -1;
            public int Fitted = -1;
        }

        /// <summary>Three short arcs spinning round a drone's target.</summary>
        private class DroneTargetMark : VisualElement
        {
            private Vector2 at;
            private float radius;
            private bool shown;

            public DroneTargetMark()
            {
                // Ignore keeps the overlay from catching pointer events meant for the world below.
                pickingMode = PickingMode.Ignore;
                AddToClassList("layer");
                // Draw runs whenever UI Toolkit regenerates this element's mesh.
                generateVisualContent += Draw;
            }

            public void Set(Vector2 position, float ringRadius)
            {
                at = position;
                radius = ringRadius;
                shown = true;
                // Requests a redraw with the new position and radius.
                MarkDirtyRepaint();
            }

            public void Hide()
            {
                // An already hidden mark skips the redundant repaint.
                if (!shown) return;
                shown = false;
                MarkDirtyRepaint();
            }

            private void Draw(MeshGenerationContext ctx)
            {
                if (!shown) return;
                Painter2D painter = ctx.painter2D;
                // The spin angle is read at draw time (40°/s), so the arcs move only when
                // something marks the element dirty.
                float spin = Time.unscaledTime * 40f;
                painter.lineCap = LineCap.Round;
                painter.lineWidth = 2f;
                painter.strokeColor = new Color(Theme.TextPrimary.r, Theme.TextPrimary.g, Theme.TextPrimary.b, 0.8f);
                for (int i = 0; i < 3; i++)
                {
                    // Three arcs start 120° apart and each spans 46°, leaving gaps of 74°.
                    float start = spin + i * 120f;
                    painter.BeginPath();
                    painter.Arc(at, radius, Angle.Degrees(start), Angle.Degrees(start + 46f), ArcDirection.Clockwise);
                    painter.Stroke();
                }
            }
        }

        /// <summary>
        /// Pairs each drone bay entry with its chip element.
        /// </summary>
        private readonly List<(DroneBayEntryView Entry, VisualElement Chip)> droneChips = new List<(DroneBayEntryView, VisualElement)>();
        private string dronePicked = "";
        private int droneBarShape = -1;
        private float wheelKeyDownAt = -1f;
        /// <summary>
        /// -1 means no wheel item is chosen.
        /// </summary>
        private int wheelChoice = -1;
        private readonly List<(string Label, string Sub, string Icon, Action Run, Vector2 At, VisualElement Element)> wheelItems
            = new List<(string, string, string, Action, Vector2, VisualElement)>();

        // ---------------- drone remote control ----------------

        private DroneMode droneModeNow = DroneMode.Follow;
        private readonly List<VisualElement> dronePipFills = new List<VisualElement>();
        private readonly List<EntityState> ownDrones = new List<EntityState>();
        private string droneIcon = "";
        /// <summary>
        /// Starts ten seconds in the past, well before any real send time.
        /// </summary>
        private float droneSentAt = -10f;
        private string droneSector = "";

        // ---------------- energy bar (Server.md §4.7, Items.md §6.2) ----------------

        private string energyRefusal = "";
        /// <summary>
        /// -1 means no energy value has been shown yet.
        /// </summary>
        private float energyShown = -1f;
        private float energyTickAt = -1f;
        /// <summary>
        /// NoFinger is the shared sentinel from K, used here as "no cap shown yet".
        /// </summary>
        private int energyCapValue = NoFinger;

        // ---------------- colony event banner (World_Systems §8, Server.md §4.9) ----------------

        private readonly List<EventBanner> evBanners = new List<EventBanner>();
        /// <summary>
        /// Signature of the banners last built, so they are rebuilt only on change.
        /// </summary>
        private string evBannerSignature = "";

        // ---------------- retry, kill and target ----------------

        private string retryPortalId = "";
        private float killPendingSince = -1f;
        private string lastTargetName = "";
        /// <summary>
        /// Starts ten seconds in the past.
        /// </summary>
        private float lastTargetAt = -10f;

        // ---------------- buff orbs ---------------- (GDD §4.11; Servers_API EffectBonuses/Cooldowns)

        private class OrbView
        {
            /// <summary>
            /// One buff orb: its element, glyph, two ring meters and its time label.
            /// </summary>
            public VisualElement Orb, Glyph;
            public RingMeter Ring, Effect;
            // time left on the bonus
            public Label Time;
            public string Icon = "zap";
        }

        // ---------------- quest moments ----------------

        /// <summary>A quest moment row risen above the hotbar, held until a frame time.</summary>
        private sealed class QuestMoment
        {
            /// <summary>
            /// Id names the quest. Until is an unscaled-time deadline, and Leaving marks a row
            /// already on its way out.
            /// </summary>
            public string Id;
            public VisualElement Row;
            public float Until;
            public bool Leaving;
        }
        private readonly List<QuestMoment> questMoments = new List<QuestMoment>();

        // ---------------- ammo chips ----------------

        private readonly Button[] ammoChips = new Button[2];
        private readonly VisualElement[] chipGlyphs = new VisualElement[2];
        private readonly Label[] chipTiers = new Label[2];
        private readonly Label[] chipNames = new Label[2];
        private readonly Label[] chipCounts = new Label[2];
        private readonly List<(Color Dot, string Text, string Detail, string Time)> noticeItems = new List<(Color, string, string, string)>();
        /// <summary>
        /// long.MinValue forces each chip's first count to paint.
        /// </summary>
        private readonly long[] chipShown = { long.MinValue, long.MinValue };
        private readonly string[] chipAmmo = new string[2];

        private sealed class ToastLine
        {
            /// <summary>
            /// One toast line: the main text, an optional detail line and the colour of its dot.
            /// </summary>
            public string Text;
            public string Detail;       // smaller line beneath
            public Color Dot;
        }

        private string rankIconShown = "";
        private string idCardSignature = "";   // what the card was last built from

        // ---------------- quest tracker ---------------- (World_Systems §5.4-5.5, Server §4.10)

        /// <summary>A flag handed over exactly once.</summary>
        public class HoldFlag
        {
            public bool Fired;
            /// <summary>Returns the flag and clears it.</summary>
            public bool Consume() { bool fired = Fired; Fired = false; return fired; }
        }
        /// <summary>
        /// -1 forces the first cargo comparison to differ.
        /// </summary>
        private long holdHeld = -1, holdRoom = -1;
        private float shownXp = -1f;
        private bool trackerDirty = true;

        /// <summary>
        /// The last value shown per quest id.
        /// </summary>
        private readonly Dictionary<string, long> questShown = new Dictionary<string, long>();

        private readonly List<(GroupMemberInfo, VisualElement, VisualElement, Label)> mateRows
            = new List<(GroupMemberInfo, VisualElement, VisualElement, Label)>();

        /// <summary>The sector the pill was last shown for.</summary>
        private string sectorPillFor = "";
        private int targetDistanceShown = -1;

        /// <summary>
        /// Name and kind labels plus a colour, keyed by the pill element.
        /// </summary>
        private readonly Dictionary<VisualElement, (Label Name, Label Kind, Color Color)> pillParts
            = new Dictionary<VisualElement, (Label, Label, Color)>();
        private long sectorLabelKey = long.MinValue;

        private string portalId = "";
        private string portalDestination = "";

        // ---------------- touch controls ----------------

        /// <summary>Touch targets by their element.</summary>
        private readonly Dictionary<VisualElement, TouchTarget> touchTargets = new Dictionary<VisualElement, TouchTarget>();

        /// <summary>Pointers toward the quest target and the picked marker.</summary>
        private readonly WaypointPointer questPointer = new WaypointPointer();

        /// <summary>
        /// One touch target: its callbacks for down, tap, hold and release, the finger on it, and
        /// when it was pressed.
        /// </summary>
        private class TouchTarget
        {
            public VisualElement El;
            public Action Down, Tap, Hold, Released;
            public float DownAt;
            public bool HoldFired;              // hold already ran
            /// <summary>
            /// NoFinger means no finger is on the target.
            /// </summary>
            public int Finger = NoFinger;       // the finger on this target
        }

        private readonly WaypointPointer pickedPointer = new WaypointPointer();

        /// <summary>
        /// Each toast element with its absolute expiry time, oldest first.
        /// </summary>
        private readonly List<(VisualElement, float)> toasts = new List<(VisualElement, float)>();

        private partial class WaypointLayer : VisualElement
        {
            /// <summary>
            /// The pointers this layer draws, fixed when it is created.
            /// </summary>
            private readonly WaypointPointer[] pointers;
            public float Breath = -1f;   // first draw reseats the phase

            public WaypointLayer(params WaypointPointer[] pointers)
            {
                this.pointers = pointers;
                pickingMode = PickingMode.Ignore;
                AddToClassList("layer");
                generateVisualContent += Draw;
            }
        }

        /// <summary>One waypoint pointer's state: its world target, where it is shown and whether it
        /// points off-screen.</summary>
        private class WaypointPointer
        {
            public string Caption = "";
            public bool Active;
            public Vector2 World;   // gate, or the picked marker
            public bool Placed;
            public Vector2 Shown;
            public Vector2 Direction;
            public bool Point;
            public bool SpotVisible;
            public Vector2 Spot;
            public float Alpha;
            public Label Label;
            public long LabelUnits = -1;
            public Color Tint;
        }
    }
}
