/*
 * Builds the options page as a tree of UI Toolkit elements and rebuilds it from scratch on each
 * Refresh. Refresh picks the tab from the shell's NavTab or the stored tab field, draws the tab
 * strip and hands a scrolling column to one tab builder. The builders share small row helpers
 * (Row, Choice, Toggle, Slide, ResetRow) whose handlers write into Gfx, Audio or PlayerPrefs and
 * then call Commit. Commit saves, applies quality, and then either rebuilds the page or only
 * resyncs the preset strip and the memory panel. Only the graphics tab keeps element references
 * between calls: vramBox and presetTabs, which Refresh clears before each build.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// Options: language, graphics, HUD, audio and controls, plus the account and info tabs.
    /// </summary>
    public class OptionsPage : DeckPage
    {
        /// <summary>
        /// Current tab id, kept across rebuilds. Any id that no branch of Refresh matches falls
        /// through to the General builder.
        /// </summary>
        string tab = "general";
        /// <summary>
        /// Whether the advanced graphics section is expanded. GraphicsTab also treats it as open
        /// whenever the preset is Custom.
        /// </summary>
        bool advancedOpen;
        /// <summary>
        /// Holds the memory and device panel. It is set only while the graphics tab is built and is
        /// null otherwise, so UpdateVram and the repeating timer do nothing.
        /// </summary>
        VisualElement vramBox;
        /// <summary>
        /// Preset strip of the graphics tab, null on other tabs. Commit(false) reselects it so the
        /// strip follows edits that switch the preset to Custom.
        /// </summary>
        KTabs presetTabs;
        /// <summary>
        /// Sets the tab and redraws at once. Refresh maps "account" and "info" back to "general"
        /// unless NavTab itself names them.
        /// </summary>
        public void DevTab(string id) { tab = id; Refresh(); }
        /// <summary>
        /// Supplied once by the constructor. Its Root is re-added to the freshly cleared page on
        /// every build of the account tab.
        /// </summary>
        readonly AccountCard accountCard;
        /// <summary>
        /// Created on the first visit to the account tab and reused afterwards.
        /// </summary>
        DevicesCard devices;

        public override string Id => "options";
        public override string Icon => "settings";

        public OptionsPage(GameSession session, SelbevanApp app, AccountCard account) : base(session, app) => accountCard = account;

        public override void Refresh()
        {
            // Removes every element from the previous build, so each control below is recreated
            // and reads its value fresh from settings.
            Root.Clear();
            Header(I18n.T("ui.page.options"), Root);

            bool touch = SelbevanApp.Touch;
            // The account and info tabs are chosen by navigation alone and get no tab strip.
            if (NavTab == "account") tab = "account";
            else if (NavTab == "info") tab = "info";
            else
            {
                // When navigation leaves account or info, the stored tab falls back to general so
                // the strip has a valid entry to select.
                if (tab == "account" || tab == "info") tab = "general";
                // Picking a tab stores its id and rebuilds the whole page, which also recreates
                // this strip with the new selection.
                var tabs = new KTabs(id =>
                {
                    tab = id;
                    Refresh();
                }, Narrow);
                tabs.Add("general", I18n.T("ui.general"));
                tabs.Add("graphics", I18n.T(Narrow ? "ui.gfx.title" : "ui.options.graphics"));
                tabs.Add("hud", I18n.T("ui.options.hud"));
                tabs.Add("audio", I18n.T("ui.options.audio"));
                tabs.Add("controls", I18n.T("ui.controls"));
                tabs.Select(tab, false);
                Root.Add(tabs.Cls(Narrow ? "mb-8" : "mb-18", "no-shrink"));
                // On wide layouts the strip keeps its natural width at the start of the row
                // instead of stretching across it.
                if (!Narrow) tabs.style.alignSelf = Align.FlexStart;
            }

            // Two panes: a scrolling left column for the controls and, on desktop graphics only, a
            // side column for the memory panel.
            var panes = K.Box("d-cols").In(Root);
            var left = K.Scroll("d-col").In(panes).contentContainer;
            // Cleared before each build so neither the timer nor Commit touches elements from an
            // earlier graphics build.
            vramBox = null;
            presetTabs = null;
            VisualElement side;
            if (tab == "graphics")
            {
                GraphicsTab(left);
                // On touch the memory panel becomes an inline card below the controls; on other
                // devices it goes into a glass side column with its own scroll.
                if (touch)
                {
                    left.Add(K.Section(I18n.T("ui.mobile.memory")));
                    side = vramBox = K.Card("mb-8").In(left);
                }
                else
                {
                    side = K.Box("d-side", "glass").In(panes);
                    vramBox = K.Scroll().In(side).contentContainer;
                }
            }
            else
            {
                // Every non-graphics tab returns early, which skips the memory meter and its
                // timer.
                if (tab == "hud") HudTab(left);
                else if (tab == "audio") AudioTab(left);
                else if (tab == "controls") Controls(left);
                else if (tab == "account") AccountTab(left);
                else if (tab == "info") InfoTab(left);
                else General(left);
                return;
            }

            // Fills the panel at once, then repeats every 500 ms. Each repeat runs only while the
            // panel is attached, the shell is open and this page is the current one.
            UpdateVram();
            side.schedule.Execute(() =>
            {
                if (vramBox != null && vramBox.panel != null && App.Shell.IsOpen && App.Shell.CurrentId == Id) UpdateVram();
            }).Every(500);
        }

        /// <summary>
        /// The spacer pushes the reset button to the right. It runs the tab's reset lambda, then
        /// Commit(true), which saves and rebuilds so every control shows the restored value.
        /// </summary>
        void ResetRow(VisualElement into, System.Action reset)
        {
            var bar = K.Box("row", "mb-18").In(into);
            bar.Add(K.Spacer());
            bar.Add(K.Button(I18n.T("ui.options.reset"), () =>
            {
                reset();
                Commit(true);
            }, K.Tone.Ghost, K.Size.S, "rotate-cw"));
        }

        /// <summary>
        /// Saves settings, then applies quality. With rebuild false the existing controls stay in
        /// place, because a rebuild would replace a slider that is still being dragged. Only the
        /// preset strip and the memory panel are resynced.
        /// </summary>
        void Commit(bool rebuild)
        {
            Gfx.Save();
            App.ApplyQuality();
            if (rebuild) Refresh();
            else
            {
                // Automatic mode maps to id "9"; otherwise the current preset's enum value is used
                // as the id.
                presetTabs?.Select(Gfx.Auto ? "9" : ((int)Gfx.Current).ToString(), false);
                UpdateVram();
            }
        }

        VisualElement Row(VisualElement into, string label, string hint)
        {
            // The label column grows and can shrink from a zero basis, so long labels and hints
            // wrap instead of pushing the control out. The row is returned so callers can append
            // their control.
            var row = K.Box("row", "o-row").In(into);
            var text = K.Col("grow").In(row); text.style.flexShrink = 1; text.style.flexBasis = 0;
            text.Add(K.Text(label, "t-14"));
            if (hint != null) text.Add(K.Text(hint, "c-muted", "t-12", "wrap"));
            return row;
        }

        /// <summary>A segmented choice.</summary>
        KTabs Choice(VisualElement into, string label, string[] options, int current, System.Action<int> pick, string hint = null, bool rebuild = false)
        {
            // Option ids are the option indices as strings. The handler parses the index, passes
            // it to pick, then commits with the rebuild flag.
            var row = Row(into, label, hint);
            var seg = new KTabs(id =>
            {
                pick(int.Parse(id));
                Commit(rebuild);
            }, false);
            seg.AddToClassList("o-seg");
            for (int i = 0; i < options.Length; i++) seg.Add(i.ToString(), options[i]);
            // Out-of-range values are clamped before selection. For example, current 5 with three
            // options selects "2", and -1 selects "0".
            seg.Select(Mathf.Clamp(current, 0, options.Length - 1).ToString(), false);
            row.Add(seg);
            return seg;
        }

        void Toggle(VisualElement into, string label, bool current, System.Action<bool> pick, string hint = null)
        {
            // Off and on map to indices 0 and 1. Toggle always uses Commit(false), because
            // Choice's rebuild argument keeps its default here.
            Choice(into, label, new[] { I18n.T("ui.off"), I18n.T("ui.on") }, current ? 1 : 0, i => pick(i == 1), hint);
        }

        /// <summary>
        /// Slider with a live value label. The label text always comes from format, so callers
        /// decide units and rounding.
        /// </summary>
        void Slide(VisualElement into, string label, float min, float max, float step, float current, System.Func<float, string> format, System.Action<float> pick, string hint = null)
        {
            var row = Row(into, label, hint);
            var value = K.Text(format(current), "o-value", "t-mono").In(row);
            var slider = new Slider(min, max) { value = current };
            row.Add(slider.Cls("o-slider"));
            slider.RegisterValueChangedCallback(evt =>
            {
                // Snaps the stored value and the label to the step, though the slider's own value
                // is not changed. Example: step 0.05 and raw 0.437 give Round(8.74) = 9, so 0.45.
                float v = Mathf.Round(evt.newValue / step) * step;
                value.text = format(v);
                pick(v);
                Commit(false);
            });
        }

        /// <summary>
        /// Example: 0.456 becomes "46 %".
        /// </summary>
        static string Percent(float v) => $"{Mathf.RoundToInt(v * 100f)} %";

        // ---- tabs ---------------------------------------------------------------------------------
        // Quality leads with the one question that matters — how much your hardware works — and the
        // detail sits behind one honest button.

        void GraphicsTab(VisualElement left)
        {
            // Localized level names, reused by several choices below.
            string off = I18n.T("ui.off"), low = I18n.T("ui.gfx.low"), mid = I18n.T("ui.gfx.medium"), high = I18n.T("ui.gfx.high"), ultra = I18n.T("ui.gfx.ultra");

            left.Add(K.Section(I18n.T("ui.gfx.preset"), true));
            var card = K.Card("mb-8").In(left);
            // Id 9 turns automatic mode on and applies the default preset. Ids 0–3 pin the preset
            // with that enum value. Id 4 only marks the current values as custom. Battery saver is
            // reapplied afterwards so it stays on top of the new preset's values.
            presetTabs = new KTabs(id =>
            {
                int i = int.Parse(id);
                if (i == 9) { Gfx.Auto = true; Gfx.Use(Gfx.DefaultPreset()); }
                else if (i < 4) { Gfx.Auto = false; Gfx.Use((Gfx.Preset)i); }
                else Gfx.MarkCustom();
                if (Gfx.Battery) Gfx.SetBattery(true);
                Commit(true);
            }, true);
            // Add returns the strip, so the entries chain in display order.
            presetTabs.Add("9", I18n.T("ui.gfx.auto")).Add("0", low).Add("1", I18n.T("ui.gfx.balanced")).Add("2", high).Add("3", ultra).Add("4", I18n.T("ui.gfx.custom"));
            // 9 means automatic; below four a preset is pinned.
            presetTabs.Select(Gfx.Auto ? "9" : ((int)Gfx.Current).ToString(), false);
            card.Add(presetTabs);
            // In automatic mode the hint names the preset in use. Any preset other than Low,
            // Balanced or High is shown with the ultra label.
            if (Gfx.Auto) card.Add(K.Text(I18n.T("ui.gfx.autoHint") + "  ·  " + (Gfx.Current == Gfx.Preset.Low ? low : Gfx.Current == Gfx.Preset.Balanced ? I18n.T("ui.gfx.balanced") : Gfx.Current == Gfx.Preset.High ? high : ultra), "c-2", "t-12", "wrap", "mt-8"));
            // The pick lambda rebuilds the page itself. Toggle's own Commit(false) then runs
            // against the new page and saves again.
            Toggle(card, I18n.T("ui.gfx.batterySaver"), Gfx.Battery, v =>
            {
                Gfx.SetBattery(v);
                Commit(true);
            }, I18n.T("ui.gfx.batterySaverHint"));
            card.Add(K.Text(I18n.T("ui.gfx.presetHint"), "c-muted", "t-12", "wrap", "mt-8"));

            string device = DeviceName(), platform = PlatformName();
            var recommended = Gfx.DefaultPreset();
            // Only Low gets its own name; any other recommended preset is shown as balanced.
            string recommendedName = recommended == Gfx.Preset.Low ? low : I18n.T("ui.gfx.balanced");
            var row = K.Box("row", "mt-8").In(card); row.style.alignItems = Align.Center;
            var note = K.Text(I18n.T("ui.gfx.detected", ("device", device), ("platform", platform), ("preset", recommendedName)), "c-2", "t-12", "wrap", "grow", "mr-8").In(row);
            note.style.flexShrink = 1; note.style.flexBasis = 0;
            // The button appears only while the current preset differs from the recommendation.
            // Use changes the preset but leaves the Auto flag as it is.
            if (Gfx.Current != recommended)
                row.Add(K.Button(I18n.T("ui.gfx.useRecommended"), () => { Gfx.Use(recommended); Commit(true); }, K.Tone.Secondary, K.Size.S));
            if (SelbevanApp.Touch) card.Add(K.Text(I18n.T("ui.gfx.batteryHint"), "c-muted", "t-12", "wrap", "mt-4"));

            left.Add(K.Section(I18n.T("ui.gfx.frameRate")));
            var pace = K.Card("mb-8").In(left);
            FrameRate(pace);
            Window(left);

            // Everything the presets decide, in one place each — with the detail one button away.
            var open = advancedOpen || Gfx.Current == Gfx.Preset.Custom;
            var advancedRow = K.Box("row", "mb-8").In(left);
            advancedRow.style.alignItems = Align.Center;
            var advancedText = K.Col("grow").In(advancedRow); advancedText.style.flexShrink = 1; advancedText.style.flexBasis = 0;
            advancedText.Add(K.Text(I18n.T("ui.options.advanced"), "k-section"));
            advancedText.Add(K.Text(I18n.T("ui.options.advancedHint"), "c-muted", "t-12", "wrap"));
            // When the section is closed, the button opens it. When it is open and the preset is
            // Custom, the button is disabled, because the section is forced open anyway. In every
            // other open case the button collapses it.
            K.Button(I18n.T(open ? "ui.options.hide" : "ui.options.show"), () =>
            {
                advancedOpen = !open;
                if (open && Gfx.Current == Gfx.Preset.Custom) advancedOpen = false;
                Refresh();
            }, K.Tone.Secondary, K.Size.S).In(advancedRow).SetEnabled(!open || Gfx.Current != Gfx.Preset.Custom);
            // Most controls here call MarkCustom, so editing them switches the preset to Custom
            // and Commit(false) moves the strip to match. Bloom intensity, nebula brightness,
            // animations and video backdrops change without marking Custom.
            if (open)
            {
                left.Add(K.Section(I18n.T("ui.gfx.rendering")));
                var rendering = K.Card("mb-8").In(left);
                // The label shows the percentage and the resulting world resolution. Example: 0.5
                // on a 1920×1080 window gives "50 %  ·  960 × 540".
                Slide(rendering, I18n.T("ui.gfx.scale"), 0.3f, 1f, 0.05f, Gfx.RenderScale,
                    v => $"{Percent(v)}  ·  {Mathf.RoundToInt(Screen.width * v)} × {Mathf.RoundToInt(Screen.height * v)}",
                    v => { Gfx.RenderScale = v; Gfx.MarkCustom(); }, I18n.T("ui.gfx.scaleHint"));
                Choice(rendering, I18n.T("ui.gfx.upscale"), new[] { I18n.T("ui.gfx.upscaleSoft"), I18n.T("ui.gfx.upscaleSharp") }, Gfx.Upscale, i => { Gfx.Upscale = i; Gfx.MarkCustom(); }, I18n.T("ui.gfx.upscaleHint"));
                // Stored as the option index: 0 off, 1 FXAA, 2 SMAA.
                Choice(rendering, I18n.T("ui.gfx.aa"), new[] { off, "FXAA", "SMAA" }, Gfx.AntiAliasing, i => { Gfx.AntiAliasing = i; Gfx.MarkCustom(); }, I18n.T("ui.gfx.aaHint"));
                Toggle(rendering, I18n.T("ui.gfx.hdr"), Gfx.Hdr, v => { Gfx.Hdr = v; Gfx.MarkCustom(); }, I18n.T("ui.gfx.hdrHint"));
                Choice(rendering, I18n.T("ui.gfx.bloom"), new[] { off, I18n.T("ui.gfx.fast"), high }, Gfx.Bloom, i => { Gfx.Bloom = i; Gfx.MarkCustom(); }, I18n.T("ui.gfx.bloomHint"));
                Slide(rendering, I18n.T("ui.gfx.bloomIntensity"), 0f, 2f, 0.05f, Gfx.BloomIntensity, Percent, v => Gfx.BloomIntensity = v, I18n.T("ui.gfx.bloomIntensityHint"));

                left.Add(K.Section(I18n.T("ui.gfx.backdrop")));
                var backdrop = K.Card("mb-8").In(left);
                Choice(backdrop, I18n.T("ui.gfx.nebula"), new[] { off, low, mid, high, ultra }, Gfx.Nebula, i => { Gfx.Nebula = i; Gfx.MarkCustom(); }, I18n.T("ui.gfx.nebulaHint"));
                Slide(backdrop, I18n.T("ui.gfx.nebulaBrightness"), 0.4f, 1.6f, 0.05f, Gfx.NebulaBrightness, Percent, v => Gfx.NebulaBrightness = v, I18n.T("ui.gfx.nebulaBrightnessHint"));
                Toggle(backdrop, I18n.T("ui.gfx.dust"), Gfx.Dust, v => { Gfx.Dust = v; Gfx.MarkCustom(); }, I18n.T("ui.gfx.dustHint"));

                left.Add(K.Section(I18n.T("ui.gfx.effects")));
                var effects = K.Card("mb-8").In(left);
                Choice(effects, I18n.T("ui.gfx.particles"), new[] { off, I18n.T("ui.gfx.reduced"), I18n.T("ui.gfx.full") }, Gfx.Particles, i => { Gfx.Particles = i; Gfx.MarkCustom(); }, I18n.T("ui.gfx.particlesHint"));
                // The index maps inversely to the flag: index 0 (half) sets TexturesHalf true.
                Choice(effects, I18n.T("ui.gfx.textures"), new[] { I18n.T("ui.gfx.texturesHalf"), I18n.T("ui.gfx.texturesFull") }, Gfx.TexturesHalf ? 0 : 1, i => { Gfx.TexturesHalf = i == 0; Gfx.MarkCustom(); }, I18n.T("ui.gfx.texturesHint"));
                Toggle(effects, I18n.T("ui.gfx.trails"), Gfx.Trails, v => { Gfx.Trails = v; Gfx.MarkCustom(); }, I18n.T("ui.gfx.trailsHint"));
                Choice(effects, I18n.T("ui.gfx.animations"), new[] { I18n.T("ui.gfx.animationsOff"), I18n.T("ui.gfx.reduced"), I18n.T("ui.gfx.animationsOn") }, Gfx.Animations, i => Gfx.Animations = i, I18n.T("ui.gfx.animationsHint"));
                Toggle(effects, I18n.T("ui.gfx.video"), Gfx.VideoBackdrops, v => Gfx.VideoBackdrops = v);
            }
            // Restores the device's default preset but keeps Glass, which belongs to the HUD tab.
            // It also resets frame pacing, background saving and both intensity sliders, and
            // collapses the advanced section.
            ResetRow(left, () =>
            {
                var was = Gfx.Glass;
                Gfx.Use(Gfx.DefaultPreset());
                Gfx.Glass = was;
                Gfx.FpsLimit = 60; Gfx.VSync = false; Gfx.SaveInBackground = true;
                Gfx.BloomIntensity = 1; Gfx.NebulaBrightness = 1;
                advancedOpen = false;
            });
        }

        void HudTab(VisualElement left)
        {
            left.Add(K.Section(I18n.T("ui.options.hud"), true));
            var card = K.Card("mb-8").In(left);
            Toggle(card, I18n.T("ui.gfx.motion"), Gfx.Motion, v => Gfx.Motion = v, I18n.T("ui.gfx.motionHint"));
            Toggle(card, I18n.T("ui.gfx.damageNumbers"), Gfx.DamageNumbers, v => Gfx.DamageNumbers = v, I18n.T("ui.gfx.damageNumbersHint"));
            Slide(card, I18n.T("ui.gfx.shake"), 0, 1.5f, 0.05f, Gfx.Shake, Percent, v => Gfx.Shake = v, I18n.T("ui.gfx.shakeHint"));
            // The glass choice is not offered on the web build.
            if (!SelbevanApp.IsWeb) Choice(card, I18n.T("ui.gfx.glass"), new[] { I18n.T("ui.off"), I18n.T("ui.gfx.glassMenus"), I18n.T("ui.gfx.glassAll") }, Gfx.Glass, i => { Gfx.Glass = i; Gfx.MarkCustom(); }, I18n.T("ui.gfx.glassHint"));
            Choice(card, I18n.T("ui.gfx.stats"), new[] { I18n.T("ui.off"), "FPS", I18n.T("ui.gfx.statsFull") }, Gfx.Stats, i => Gfx.Stats = i, I18n.T("ui.gfx.statsHint"));
            // Glass is left as it is, so this reset covers only motion, damage numbers, shake and
            // the stats overlay.
            ResetRow(left, () =>
            {
                Gfx.Motion = true; Gfx.DamageNumbers = true; Gfx.Shake = 1; Gfx.Stats = 0;
            });
        }

        void AudioTab(VisualElement left)
        {
            left.Add(K.Section(I18n.T("ui.options.audio"), true));
            var master = K.Card("mb-8").In(left);
            // The master volume is stored in Gfx, separately from the per-group mix below.
            Slide(master, I18n.T("ui.audio.volume"), 0, 1, 0.05f, Gfx.Volume, Percent, v => Gfx.Volume = v, I18n.T("ui.audio.volumeHint"));

            left.Add(K.Section(I18n.T("ui.audio.mix"), false));
            var channels = K.Card("mb-8").In(left);
            foreach (var group in new[] { AudioDirector.Group.Music, AudioDirector.Group.Effects, AudioDirector.Group.Interface, AudioDirector.Group.Ambience })
            {
                // Copy used by the slider and mute closures below.
                var captured = group;
                // The key is built from the group name. For example, Music gives "ui.audio.music"
                // and the hint key "ui.audio.musicHint".
                string key = "ui.audio." + captured.ToString().ToLowerInvariant();
                // Reads the current level from the static AudioDirector and writes through the
                // App.Audio instance. Slide's Commit(false) still runs afterwards.
                Slide(channels, I18n.T(key), 0, 1, 0.05f, AudioDirector.Volume(captured), Percent,
                    v => App.Audio.SetVolume(captured, v), I18n.T(key + "Hint"));
                // Muting rebuilds the page after the change is applied.
                Toggle(channels, I18n.T("ui.audio.mute", ("name", I18n.T(key))), AudioDirector.Muted(captured),
                    on => { App.Audio.SetMuted(captured, on); Commit(true); });
            }
            // Resets master volume to 1. For each group it deletes the "audio.volume." + group
            // name preference and unmutes the group.
            ResetRow(left, () =>
            {
                Gfx.Volume = 1;
                foreach (var group in new[] { AudioDirector.Group.Music, AudioDirector.Group.Effects, AudioDirector.Group.Interface, AudioDirector.Group.Ambience })
                {
                    PlayerPrefs.DeleteKey("audio.volume." + group.ToString());
                    App.Audio.SetMuted(group, false);
                }
            });
        }

        // ---- frame rate -----------------------------------------------------------------------------
        void FrameRate(VisualElement card)
        {
            // Touch devices get a few large buttons instead of a slider.
            if (SelbevanApp.Touch)
            {
                Row(card, I18n.T("ui.gfx.fps"), I18n.T("ui.gfx.fpsHint"));
                // 30 / 60 always; 120 only when the display refreshes at 100 Hz or more.
                var chips = K.Box("row", "wrap-row", "mb-8").In(card);
                var rates = new System.Collections.Generic.List<int> { 30, 60 };
                // Example: a 90 Hz display offers 30 and 60; a 120 Hz display also offers 120.
                if (Screen.currentResolution.refreshRateRatio.value >= 100f) rates.Add(120);
                foreach (var rate in rates)
                {
                    int fps = rate;
                    // The button for the current limit is drawn in the primary tone; choosing one
                    // saves and rebuilds so the highlight moves.
                    chips.Add(K.Button(fps + " fps", () => { Gfx.FpsLimit = fps; Commit(true); },
                        Gfx.FpsLimit == fps ? K.Tone.Primary : K.Tone.Secondary, K.Size.M).Cls("mr-8", "mb-8"));
                }
                return;
            }
            // A stored limit of 0 means unlimited and places the slider at its 240 maximum. The
            // slider snaps to whole frames between 15 and 240.
            Slide(card, I18n.T("ui.gfx.fps"), 15, 240, 1, Gfx.FpsLimit > 0 ? Gfx.FpsLimit : 240,
                v => Gfx.FpsLimit > 0 ? $"{Mathf.RoundToInt(v)} fps" : I18n.T("ui.gfx.unlimited"),
                v => Gfx.FpsLimit = Mathf.RoundToInt(v), I18n.T("ui.gfx.fpsHint"));
            var fpsRow = K.Box("row", "wrap-row", "mb-12").In(card);
            // Preset buttons, where 0 stands for unlimited. A button is highlighted only on an
            // exact match with the stored limit.
            foreach (int fps in new[] { 30, 60, 90, 120, 144, 0 })
            {
                int captured = fps;
                fpsRow.Add(K.Button(fps > 0 ? fps.ToString() : I18n.T("ui.gfx.unlimited"), () => { Gfx.FpsLimit = captured; Commit(true); },
                    Gfx.FpsLimit == fps ? K.Tone.Primary : K.Tone.Secondary, K.Size.S).Cls("mr-8"));
            }
            // VSync and background saving are offered only on non-touch devices.
            Toggle(card, I18n.T("ui.gfx.vsync"), Gfx.VSync, v => Gfx.VSync = v, I18n.T("ui.gfx.vsyncHint"));
            Toggle(card, I18n.T("ui.gfx.background"), Gfx.SaveInBackground, v => Gfx.SaveInBackground = v, I18n.T("ui.gfx.backgroundHint"));
        }

        // ---- live meter ----------------------------------------------------------------------------

        static string Mb(long bytes) => I18n.Number((long)System.Math.Round(bytes / 1048576.0)) + " MB";

        /// <summary>
        /// Rebuilds the whole panel on every call, both from Refresh and Commit and from the 500 ms
        /// timer.
        /// </summary>
        void UpdateVram()
        {
            if (vramBox == null) return;
            vramBox.Clear();

            // Parts are (text key, bytes) pairs. Their sum is the explained total shown as the
            // split heading.
            var parts = Gfx.VramBreakdown();
            long explained = 0;
            foreach (var (_, bytes) in parts) explained += bytes;
            long measured = Gfx.VramMeasured, available = Gfx.VramAvailable;
            // Uses the measured figure when one exists and falls back to the sum of the parts
            // otherwise.
            long total = measured > 0 ? measured : explained;
            Meter(I18n.T(measured > 0 ? "ui.vram.titleMeasured" : "ui.vram.title"), total, available);
            if (measured <= 0) vramBox.Add(K.Text(I18n.T("ui.vram.noExact"), "c-muted", "t-12", "wrap", "mt-4"));
            // The reserved figure appears only when a measurement exists and reservation exceeds
            // it.
            if (measured > 0 && Gfx.VramReserved > measured) vramBox.Add(K.KeyValue(I18n.T("ui.vram.reserved"), Mb(Gfx.VramReserved)));
            // A non-positive available figure selects the browser note. Otherwise macOS or touch
            // devices get the unified-memory note and the rest get the dedicated note.
            vramBox.Add(K.Text(I18n.T(available <= 0 ? "ui.vram.browser" : SystemInfo.operatingSystemFamily == OperatingSystemFamily.MacOSX || SelbevanApp.Touch ? "ui.vram.unified" : "ui.vram.dedicated"), "c-muted", "t-12", "wrap", "mt-8", "mb-18"));
            Meter(I18n.T("ui.ram.title"), Gfx.RamProcess, Gfx.RamInstalled);
            if (Gfx.RamEngine > 0) vramBox.Add(K.KeyValue(I18n.T("ui.ram.engine"), Mb(Gfx.RamEngine)));
            if (Gfx.RamScripts > 0) vramBox.Add(K.KeyValue(I18n.T("ui.ram.scripts"), Mb(Gfx.RamScripts)));

            vramBox.Add(K.Text(I18n.T("ui.vram.split", ("total", Mb(explained))), "c-muted", "t-12", "mt-18", "mb-4"));
            // Parts with zero bytes are left out of the list.
            foreach (var (key, bytes) in parts)
                if (bytes > 0) vramBox.Add(K.KeyValue(I18n.T(key), Mb(bytes)));

            vramBox.Add(K.Divider().Cls("mt-12", "mb-12"));
            vramBox.Add(K.KeyValue(I18n.T("ui.gfx.gpu"), SystemInfo.graphicsDeviceName));
            vramBox.Add(K.KeyValue(I18n.T("ui.gfx.window"), Screen.width + " × " + Screen.height));
            vramBox.Add(K.KeyValue(I18n.T("ui.gfx.worldRes"), Mathf.RoundToInt(Screen.width * Gfx.RenderScale) + " × " + Mathf.RoundToInt(Screen.height * Gfx.RenderScale)));
            vramBox.Add(K.KeyValue(I18n.T("ui.gfx.nowFps"), App.Fps + " fps  ·  " + App.FrameMs.ToString("0.0") + " ms"));
        }

        /// <summary>
        /// Fraction thresholds set the figure colour. Example: 3000 of 4000 MB is 0.75 and shows
        /// the warning colour; above 0.9 it shows danger. A total of 0 gives fraction 0 and draws
        /// neither the "of" text nor the bar.
        /// </summary>
        void Meter(string title, long used, long total)
        {
            float fraction = total > 0 ? used / (float)total : 0;
            vramBox.Add(K.Text(title, "c-muted", "t-12"));
            var row = K.Box("row-end", "mt-4").In(vramBox);
            var figure = K.Text(Mb(used), "t-30", "t-light").In(row);
            figure.style.color = fraction > 0.9f ? Theme.Danger : fraction > 0.7f ? Theme.Warning : Theme.TextPrimary;
            if (total > 0)
            {
                row.Add(K.Text(I18n.T("ui.vram.of", ("total", Mb(total))) + "  ·  " + (fraction * 100f).ToString("0.0") + " %", "c-2", "ml-8", "mb-4"));
                // The bar is clamped to full. The text beside it still shows the real share, so
                // 4500 of 4000 MB reads 112.5 %.
                new KBar(null, KBar.Tone.Accent, showNumbers: false).Cls("mt-8", "mb-8").In(vramBox).Set(Mathf.Clamp01(fraction), 1);
            }
        }

        void Window(VisualElement left)
        {
            // Window controls are shown only on desktop builds.
            if (SelbevanApp.Touch || SelbevanApp.IsWeb) return;
            left.Add(K.Section(I18n.T("ui.gfx.windowSection")));
            var card = K.Card("mb-8").In(left);
            Row(card, I18n.T("ui.gfx.mode"), I18n.T("ui.gfx.modeHint"));
            var modes = new KTabs(id =>
            {
                // Mode ids: 0 fullscreen, 1 borderless, 2 windowed.
                Gfx.SetWindowMode(int.Parse(id));
                // The window resizes asynchronously; show the new resolution once it lands.
                Root.schedule.Execute(Refresh).StartingIn(500);
            }, true);
            modes.Add("0", I18n.T("ui.gfx.fullscreen")).Add("1", I18n.T("ui.gfx.borderless")).Add("2", I18n.T("ui.gfx.windowed"));
            modes.Select(Gfx.WindowMode.ToString(), false);
            card.Add(modes.Cls("mb-12"));

            card.Add(K.Text(I18n.T("ui.gfx.resolution"), "t-14", "mb-8"));
            // Each size is keyed as width shifted into the high 32 bits and height in the low 32.
            // For example, 1920×1080 becomes 1920·2^32 + 1080, so equal sizes collapse to one
            // entry.
            var unique = new System.Collections.Generic.HashSet<long>();
            var list = new System.Collections.Generic.List<(int, int)>
            {
                (Display.main.systemWidth, Display.main.systemHeight)
            };
            // The display's native size is always listed first and claims its key before any other
            // entry.
            unique.Add((long)list[0].Item1 << 32 | (uint)list[0].Item2);
            foreach (var resolution in Screen.resolutions)
                if (resolution.width >= 1024 && unique.Add((long)resolution.width << 32 | (uint)resolution.height)) list.Add((resolution.width, resolution.height));
            foreach (var common in new[] { (2560, 1440), (1920, 1080), (1600, 900), (1280, 720) })
                if (common.Item1 <= Display.main.systemWidth && unique.Add((long)common.Item1 << 32 | (uint)common.Item2)) list.Add(common);
            // Sorted by pixel area, largest first. For example, 2560×1440 comes before 1920×1080.
            list.Sort((a, b) => (b.Item1 * b.Item2).CompareTo(a.Item1 * a.Item2));

            var row = K.Box("row", "wrap-row").In(card);
            foreach (var resolution in list)
            {
                int w = resolution.Item1, h = resolution.Item2;
                // The button for the current window size uses the primary tone.
                bool current = Screen.width == w && Screen.height == h;
                row.Add(K.Button(w + " × " + h, () =>
                {
                    // Keeps the current fullscreen mode and changes only the size.
                    Screen.SetResolution(w, h, Screen.fullScreenMode);
                    // The window resizes asynchronously; show the new resolution once it lands.
                    Root.schedule.Execute(Refresh).StartingIn(500);
                }, current ? K.Tone.Primary : K.Tone.Secondary, K.Size.S).Cls("mr-8", "mb-8"));
            }
            card.Add(K.Text(I18n.T("ui.gfx.resolutionHint"), "c-muted", "t-12", "wrap"));
        }

        // ---- general --------------------------------------------------------------------------------

        void General(VisualElement left)
        {
            left.Add(K.Section(I18n.T("ui.language"), true));
            var card = K.Card("mb-8").In(left);
            // The strip offers the locale ids "de" and "en" and passes the chosen id to
            // App.SetLocale.
            var seg = new KTabs(id => App.SetLocale(id), true);
            seg.Add("de", "Deutsch").Add("en", "English");
            seg.Select(I18n.Locale, false);
            card.Add(seg);

            left.Add(K.Section(I18n.T("ui.options.device"), false));
            var device = K.Card("mb-8").In(left);
            device.Add(K.KeyValue(I18n.T("ui.options.device"), DeviceName()));
            device.Add(K.KeyValue(I18n.T("ui.options.platform"), PlatformName()));
            device.Add(K.Text(I18n.T("ui.options.deviceHint"), "c-muted", "t-12", "wrap", "mt-8"));
        }

        /// <summary>
        /// Anything other than phone or tablet is reported as desktop.
        /// </summary>
        static string DeviceName() => I18n.T(SelbevanApp.Device == DeviceClass.Phone ? "ui.gfx.device.phone" : SelbevanApp.Device == DeviceClass.Tablet ? "ui.gfx.device.tablet" : "ui.gfx.device.desktop");

        /// <summary>
        /// Web builds are split into installed web app and browser. Other builds are split into
        /// touch app and desktop.
        /// </summary>
        static string PlatformName() => I18n.T(SelbevanApp.IsWeb ? (WebDevice.Installed ? "ui.gfx.platform.webApp" : "ui.gfx.platform.web") : SelbevanApp.Touch ? "ui.gfx.platform.app" : "ui.gfx.platform.desktop");

        void AccountTab(VisualElement left)
        {
            // The shared card is re-added after Root.Clear, and Show is called on every build.
            left.Add(accountCard.Root);
            accountCard.Show();
            devices ??= new DevicesCard(Session);
            left.Add(devices.Root);
            devices.Show();
            left.Add(K.Section(I18n.T("ui.privacy.title")));
            var card = K.Card("mb-8").In(left);
            // Telemetry.Set takes both flags, so each toggle passes the other flag unchanged.
            Toggle(card, I18n.T("ui.privacy.crash"), Telemetry.Crash, v => Telemetry.Set(v, Telemetry.Stats), I18n.T("ui.privacy.crashHint"));
            Toggle(card, I18n.T("ui.privacy.stats"), Telemetry.Stats, v => Telemetry.Set(Telemetry.Crash, v), I18n.T("ui.privacy.statsHint"));
        }

        void InfoTab(VisualElement left)
        {
            left.Add(K.Section(I18n.T("ui.options.info"), true));
            var card = K.Card("mb-8").In(left);
            card.Add(K.KeyValue(I18n.T("ui.server"), Session.Api.BaseUrl));
            card.Add(K.KeyValue(I18n.T("ui.options.ping"), Session.PingMs + " ms"));
            card.Add(K.KeyValue(I18n.T("ui.options.release"), SelbevanApp.VersionLabel));
            // The installed build number is appended only when it is positive.
            card.Add(K.KeyValue(I18n.T("ui.options.client"), SelbevanApp.ReleaseLabel("stable", Application.version, "") + (App.Updates.InstalledBuild > 0 ? "  ·  " + App.Updates.InstalledBuild : "")));
            if (!SelbevanApp.IsWeb)
            {
                // Any update state not listed maps to a dash.
                var state = App.Updates.Current switch
                {
                    Updater.State.Checking => I18n.T("ui.update.checking"),
                    Updater.State.UpToDate => I18n.T("ui.update.current"),
                    Updater.State.Available => I18n.T("ui.update.available"),
                    Updater.State.Downloading => I18n.T("ui.update.downloading", ("percent", Mathf.RoundToInt(App.Updates.Progress * 100))),
                    Updater.State.Ready => I18n.T("ui.update.ready"),
                    Updater.State.Failed => I18n.T("ui.update.failed"),
                    _ => "–"
                };
                var row = K.Box("row", "mt-8").In(card);
                row.Add(K.Text(I18n.T("ui.update.title"), "c-2", "grow"));
                row.Add(K.Text(state, "mr-8"));
                row.Add(K.Button(I18n.T("ui.update.check"), () =>
                {
                    App.Updates.CheckNow();
                    // One refresh 2.5 s later shows the result of the check; later progress
                    // appears only on another rebuild.
                    Root.schedule.Execute(Refresh).StartingIn(2500);
                }, K.Tone.Secondary, K.Size.S));
            }
            var actions = K.Box("row", "wrap-row", "mt-12").In(card);
            actions.Add(K.Button(I18n.T("ui.feedback"), () =>
            {
                // Closes the shell before opening the feedback form.
                App.Shell.Close();
                App.Feedback.Open();
            }, K.Tone.Secondary, K.Size.M, "message-square").Cls("mr-8", "mb-8"));
            actions.Add(K.Button(I18n.T("ui.controls"), () =>
            {
                // Stores the controls tab first, so the build triggered by opening the options
                // page shows it unless NavTab names account or info.
                tab = "controls"; App.Shell.Open("system.options");
            }, K.Tone.Secondary, K.Size.M, "keyboard").Cls("mr-8", "mb-8"));
            if (App.Handbook.Available) actions.Add(K.Button(I18n.T("ui.handbook.open"), () => App.Shell.Open("system.handbook"), K.Tone.Secondary, K.Size.M, "book-open").Cls("mr-8", "mb-8"));

            var hintsCard = K.Card("mb-8").In(left);
            Toggle(hintsCard, I18n.T("ui.options.hints"), HandbookStore.HintsOn,
                v => { HandbookStore.HintsOn = v; PlayerPrefs.Save(); }, I18n.T("ui.options.hintsHint"));

            // The support section appears only when the app reports it open.
            if (SelbevanApp.SupportOpen)
            {
                left.Add(K.Section(I18n.T("ui.support.section")));
                left.Add(new SupportCard(Session.Api, SelbevanApp.Support).Root);
            }
        }

        // ---- controls -------------------------------------------------------------------------------

        void Controls(VisualElement left)
        {
            if (SelbevanApp.Touch)
            {
                left.Add(K.Section(I18n.T("ui.controls"), true));
                var touchCard = K.Card("mb-8").In(left);
                // Stored as an int preference, where 1 is on; it defaults to 0 when the key is
                // missing, and is saved at once.
                Toggle(touchCard, I18n.T("ui.options.mapTapFlies"),
                    PlayerPrefs.GetInt("map.tapFlies", 0) == 1,
                    v => { PlayerPrefs.SetInt("map.tapFlies", v ? 1 : 0); PlayerPrefs.Save(); },
                    I18n.T("ui.options.mapTapFliesHint"));
                var touchReference = K.Card("mb-8").In(left);
                // A fixed reference list of icon and text pairs. Each text wraps beside its icon.
                foreach (var (glyph, key) in new[]
                {
                    ("rocket", "ui.touch.stick"), ("crosshair", "ui.touch.fire"), ("flame", "ui.touch.fire2"),
                    ("zap", "ui.touch.boost"), ("target", "ui.touch.target"), ("package", "ui.touch.ammo"),
                    ("grip-vertical", "ui.touch.menu"), ("message-square", "ui.touch.chat")
                })
                {
                    var line = K.Box("row", "mb-8").In(touchReference); line.style.alignItems = Align.Center;
                    line.Add(K.Icon(glyph, 20, Theme.TextSecondary).Cls("mr-12"));
                    var phrase = K.Text(I18n.T(key), "c-2", "wrap", "grow").In(line);
                    phrase.style.flexShrink = 1; phrase.style.flexBasis = 0;
                }
                return;
            }

            left.Add(K.Section(I18n.T("ui.controls"), true));
            var card = K.Card("mb-8").In(left);
            // WheelScroll.Set receives the snapped value directly. The range is 0.5 to 2 in steps
            // of 0.1.
            Slide(card, I18n.T("ui.options.scrollSpeed"), 0.5f, 2f, 0.1f, WheelScroll.Speed, Percent, WheelScroll.Set, I18n.T("ui.options.scrollSpeedHint"));

            var shortcuts = K.Card("mb-8").In(left);
            // A fixed list of key labels with the text key for each action.
            foreach (var (key, label) in new[]
            {
                ("W A S D", "ui.key.steer"), ("Space", "ui.key.fire1"), ("Q", "ui.key.fire2"),
                ("E", "ui.key.next"), ("Esc", "ui.key.clear"), ("1 – 0", "ui.key.ammo"),
                ("R", "ui.key.ability"), ("F", "ui.key.portal"), ("Tab", "ui.key.launcher"),
                ("Enter", "ui.key.chat")
            })
            {
                var row = K.Box("row", "mb-8").In(shortcuts);
                row.Add(K.Text(I18n.T(label), "grow", "c-2"));
                row.Add(K.Key(key));
            }

            // Every hotkey that sits on a navigation destination, read from the tree itself — so a
            // shortcut added later cannot be missing from this page. Menu, search and step have no
            // destination of their own and follow by hand.
            left.Add(K.Section(I18n.T("ui.menu"), false));
            var nav = K.Card().In(left);
            // Lists every node of the shell tree that has a hotkey and is currently shown. Child
            // nodes are labelled "Parent › Child".
            foreach (var node in App.Shell.Tree.All)
                if (node.Hotkey.Length > 0 && node.Shown())
                {
                    var row = K.Box("row", "mb-8").In(nav);
                    row.Add(K.Text(node.Parent != null ? node.Parent.Label + " › " + node.Label : node.Label, "grow", "c-2"));
                    row.Add(K.Key(node.Hotkey));
                }
            // Menu, search and step have no tree node, so their rows are drawn by hand after the
            // tree entries.
            var menu = K.Box("row", "mb-8").In(nav);
            menu.Add(K.Text(I18n.T("ui.nav.menu"), "grow", "c-2"));
            menu.Add(K.Key("Tab"));
            var search = K.Box("row", "mb-8").In(nav);
            search.Add(K.Text(I18n.T("ui.nav.search"), "grow", "c-2"));
            search.Add(K.Key("/"));
            var step = K.Box("row", "mb-8").In(nav);
            step.Add(K.Text(I18n.T("ui.nav.keys.step"), "grow", "c-2"));
            step.Add(K.Key("Q").Cls("mr-8"));
            step.Add(K.Key("E").Cls("mr-8"));
            step.Add(K.Key("1 – 7"));
        }
    }
}
