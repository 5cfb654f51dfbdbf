/*
 * holds every graphics, window, frame-rate and volume setting as static fields, saves them under
 * gfx.* and audio.volume PlayerPrefs keys, and pushes them into URP, the main camera, the bloom
 * volume and quality settings. Load only fills the fields from prefs and a preset; nothing reaches
 * the renderer until Apply runs. a preset change goes through Use, then Save and Apply. AutoTick
 * takes a frame time on each call, keeps a smoothed frame rate, and steps the preset down when the
 * game keeps missing its target. battery mode and an open menu override values at apply time
 * without losing the chosen preset. the memory properties read profiler recorders that are started
 * lazily, and VramBreakdown estimates graphics memory per category.
 */
using System;
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Selbevan.Client
{
    /// <summary>
    /// graphics, window and frame-rate settings: presets, their PlayerPrefs keys, and applying them to URP and the main camera.
    /// </summary>
    public static class Gfx
    {
        /// <summary>
        /// the numeric values are what gets stored under gfx.preset. AutoTick steps down by
        /// subtracting one, so Low through Ultra must stay consecutive.
        /// </summary>
        public enum Preset { Low = 0, Balanced = 1, High = 2, Ultra = 3, Custom = 4 }

        /// <summary>
        /// indexed by the Nebula level clamped to 0..4. VramBreakdown uses it as the nebula buffer
        /// height, and level 0 means no buffer.
        /// </summary>
        public static readonly int[] NebulaHeights = { 0, 135, 270, 540, 1080 };

        public static int FpsLimit = 60;
        public static bool SaveInBackground = true;
        public static float RenderScale = 0.75f;
        public static int Upscale = 1;
        public static int AntiAliasing = 1;
        public static bool Hdr = true;
        public static int Bloom = 2;
        public static float BloomIntensity = 1f;
        public static int Nebula = 2;
        public static float NebulaBrightness = 1f;
        public static bool Dust = true;
        public static int Particles = 2;
        public static bool Trails = true;
        public static float Shake = 1f;
        public static bool DamageNumbers = true;
        public static int Glass = 1;
        public static bool Motion = true;
        public static int Animations = 2;
        public static bool VideoBackdrops = true;
        public static bool Auto = true;
        public static float Volume = 1f;
        public static Preset Current = Preset.Balanced;
        public static bool VSync;
        public static int Stats;
        public static bool TexturesHalf;
        public static bool Battery;
        public static bool Unthrottled;
        public static UnityEngine.Rendering.Universal.Bloom BloomComponent;
        public static bool LegacyNebula;
        /// <summary>
        /// every condition must hold: backdrops on, animations not off, preset not Low, battery
        /// mode off, and the device not a phone.
        /// </summary>
        public static bool VideoAllowed =>
            VideoBackdrops && Animations > 0 && Current != Preset.Low
            && !Battery && SelbevanApp.Device != DeviceClass.Phone;
        /// <summary>
        /// raised by AutoTick after a step down, with the preset it stepped to.
        /// </summary>
        public static event Action<Preset> AutoLowered;
        public static event Action Changed;
        /// <summary>
        /// -1 means the bloom volume's own intensity has not been captured yet. Apply stores it
        /// once so later calls scale from the designed value instead of compounding.
        /// </summary>
        static float designedBloom = -1f;
        static bool focused = true;
        /// <summary>
        /// exponential average of the frame rate used by AutoTick. it starts at 60 so the first
        /// slow frames do not count as slow at once.
        /// </summary>
        static float smoothed = 60f;

        // window mode 0 = native full screen, 1 = full screen window, 2 = windowed
        public static int WindowMode => PlayerPrefs.GetInt("gfx.windowMode", 0);

        /// <summary>
        /// maps the stored mode to a unity mode per platform. on windows, mode 0 is exclusive full
        /// screen; on mac, mode 1 is a maximized window; elsewhere both are a full screen window.
        /// </summary>
        static FullScreenMode NativeMode(int mode)
        {
            var mac = Application.platform == RuntimePlatform.OSXPlayer;
            var windows = Application.platform == RuntimePlatform.WindowsPlayer;
            if (mode == 2) return FullScreenMode.Windowed;
            if (mode == 1) return mac ? FullScreenMode.MaximizedWindow : FullScreenMode.FullScreenWindow;
            return windows ? FullScreenMode.ExclusiveFullScreen : FullScreenMode.FullScreenWindow;
        }

        public static void ApplyWindowMode()
        {
            var mode = WindowMode;
            var w = Display.main.systemWidth;
            var h = Display.main.systemHeight;
            if (mode == 2)
            {
                // windowed size is 16:9, at most 900 high and 80% of the display height. for
                // 2560x1440: height min(900, 1152) = 900, width min(1600, 2304) = 1600. for
                // 1366x768: height 614, width min(1091, 1229) = 1091.
                var wh = Mathf.Min(900, Mathf.RoundToInt(h * 0.8f));
                var ww = Mathf.Min(wh * 16 / 9, Mathf.RoundToInt(w * 0.9f));
                Screen.SetResolution(ww, wh, FullScreenMode.Windowed);
            }
            else
            {
                // full screen modes use the display's native size.
                Screen.SetResolution(w, h, NativeMode(mode));
            }
            Debug.Log($"[selbevan] window mode {mode} requested: display {w}x{h}, {NativeMode(mode)}");
        }

        /// <summary>
        /// only so the player log shows what the window actually ended up as.
        /// </summary>
        public static void LogWindow()
        {
            Debug.Log($"[selbevan] window is {Screen.width}x{Screen.height}, {Screen.fullScreenMode}, full screen {Screen.fullScreen}");
        }

        public static void SetWindowMode(int mode)
        {
            // out-of-range modes are clamped before saving, and the prefs are written to disk
            // before the window changes.
            PlayerPrefs.SetInt("gfx.windowMode", Mathf.Clamp(mode, 0, 2));
            PlayerPrefs.Save();
            ApplyWindowMode();
        }

        public static void Load()
        {
            // with no saved preset, the device default from DefaultPreset is used.
            Current = (Preset)PlayerPrefs.GetInt("gfx.preset", (int)DefaultPreset());
            // auto adjustment defaults on only when no preset was ever saved. a saved preset
            // without gfx.auto turns it off.
            Auto = PlayerPrefs.GetInt("gfx.auto", PlayerPrefs.HasKey("gfx.preset") ? 0 : 1) == 1;
            Battery = PlayerPrefs.GetInt("gfx.battery", 0) == 1;
            // a custom preset starts from the device default's values, so any custom key missing
            // below falls back to those.
            Use(Current == Preset.Custom ? DefaultPreset() : Current);
            // Use has replaced Current by this point, so the stored preset is read again to decide
            // whether the saved custom values apply.
            if (Current == Preset.Custom || PlayerPrefs.GetInt("gfx.preset", -1) == (int)Preset.Custom)
            {
                Current = Preset.Custom;
                RenderScale = PlayerPrefs.GetFloat("gfx.scale", RenderScale);
                Upscale = PlayerPrefs.GetInt("gfx.upscale", Upscale);
                AntiAliasing = PlayerPrefs.GetInt("gfx.aa2", AntiAliasing);
                Hdr = PlayerPrefs.GetInt("gfx.hdr", Hdr ? 1 : 0) == 1;
                Bloom = PlayerPrefs.GetInt("gfx.bloom2", Bloom);
                Nebula = PlayerPrefs.GetInt("gfx.nebula", Nebula);
                Dust = PlayerPrefs.GetInt("gfx.dust", Dust ? 1 : 0) == 1;
                Particles = PlayerPrefs.GetInt("gfx.particles", Particles);
                Trails = PlayerPrefs.GetInt("gfx.trails", Trails ? 1 : 0) == 1;
                Glass = PlayerPrefs.GetInt("gfx.glass", Glass);
                TexturesHalf = PlayerPrefs.GetInt("gfx.texHalf", TexturesHalf ? 1 : 0) == 1;
            }
            // battery mode renders with Low's values but keeps the chosen preset in Current, so
            // turning battery off can restore it.
            if (Battery)
            {
                var kept = Current;
                Use(Preset.Low);
                Current = kept;
            }
            // these settings are read whatever the preset is, because no preset sets them.
            FpsLimit = PlayerPrefs.GetInt("gfx.fps", 60);
            VSync = PlayerPrefs.GetInt("gfx.vsync", 0) == 1;
            SaveInBackground = PlayerPrefs.GetInt("gfx.bgsave", 1) == 1;
            Stats = PlayerPrefs.GetInt("gfx.stats", 0);
            BloomIntensity = PlayerPrefs.GetFloat("gfx.bloomIntensity", 1f);
            NebulaBrightness = PlayerPrefs.GetFloat("gfx.nebulaBrightness", 1f);
            Shake = PlayerPrefs.GetFloat("gfx.shakeAmount", 1f);
            DamageNumbers = PlayerPrefs.GetInt("gfx.damageNumbers", 1) == 1;
            Motion = PlayerPrefs.GetInt("gfx.motion", 1) == 1;
            Animations = Mathf.Clamp(PlayerPrefs.GetInt("gfx.animations", 2), 0, 2);
            VideoBackdrops = PlayerPrefs.GetInt("gfx.video", 1) == 1;
            // volume is clamped to 0..1 and pushed to the audio listener at once; the graphics
            // values still wait for Apply.
            Volume = Mathf.Clamp01(PlayerPrefs.GetFloat("audio.volume", 1f));
            AudioListener.volume = Volume;
        }

        /// <summary>
        /// glass is forced off on WebGL whatever the setting says.
        /// </summary>
        public static int EffectiveGlass =>
            Application.platform == RuntimePlatform.WebGLPlayer ? 0 : Glass;

        public static Preset DefaultPreset()
        {
            var web = SelbevanApp.IsWeb;
            // phones, tablets and touch browsers get Low if they run in a browser or report under
            // 7000 MB of system memory or 3000 MB of graphics memory; otherwise Balanced.
            if (Application.isMobilePlatform || (web && SelbevanApp.Touch))
            {
                var weak = web || SystemInfo.systemMemorySize < 7000
                    || SystemInfo.graphicsMemorySize < 3000;
                return weak ? Preset.Low : Preset.Balanced;
            }
            // desktop browsers always get Balanced. native desktops get High only with at least
            // 6000 MB of graphics memory and 12000 MB of system memory.
            if (SelbevanApp.IsWeb) return Preset.Balanced;
            if (SystemInfo.graphicsMemorySize < 6000 || SystemInfo.systemMemorySize < 12000)
                return Preset.Balanced;
            return Preset.High;
        }

        // twenty seconds below three quarters of the target rate before it steps the preset down, one step at a time.
        static float slowFor;
        // after a drop it waits thirty seconds before watching again.
        static float autoQuietUntil;
        /// <summary>
        /// returns true only on the call that lowered the preset.
        /// </summary>
        public static bool AutoTick(float deltaTime)
        {
            // any of these states pauses watching and resets the slow timer. excluding Low and
            // Custom also means Current - 1 below never goes under Low.
            if (!Auto || Battery || Unthrottled || MenuOpen || !focused || deltaTime <= 0f
                || Current == Preset.Low || Current == Preset.Custom)
            {
                slowFor = 0f;
                return false;
            }
            // during the quiet period neither the average nor the timer changes.
            if (Time.unscaledTime < autoQuietUntil) return false;
            // each call moves the average 5% toward this frame's rate.
            smoothed = Mathf.Lerp(smoothed, 1f / deltaTime, 0.05f);
            // the target is the frame limit but never above 60. an unlimited (0) or higher limit
            // gives 60 and a threshold of 45; a limit of 30 gives 22.5.
            var wanted = Mathf.Min(60f, FpsLimit > 0 ? FpsLimit : 60f);
            // one frame at or above the threshold resets the timer, so only 20 seconds of
            // continuous slowness count. at a steady 40 fps against 60, that is about 800 frames.
            slowFor = smoothed < wanted * 0.75f ? slowFor + deltaTime : 0f;
            if (slowFor < 20f) return false;
            slowFor = 0f;
            autoQuietUntil = Time.unscaledTime + 30f;
            // for example, Ultra steps to High. the step is saved and applied at once.
            Use(Current - 1);
            Save();
            Apply();
            AutoLowered?.Invoke(Current);
            return true;
        }

        public static void SetBattery(bool on)
        {
            Battery = on;
            var kept = Current;
            // turning battery off restores the kept preset's values. a custom preset gets the
            // device default's values, because the saved custom values are not reread here.
            // nothing is saved or applied.
            Use(on ? Preset.Low : kept == Preset.Custom ? DefaultPreset() : kept);
            Current = kept;
        }

        /// <summary>
        /// sets Current first. Custom has no case, so Use(Custom) changes only Current and leaves
        /// every value as it was.
        /// </summary>
        public static void Use(Preset preset)
        {
            Current = preset;
            switch (preset)
            {
                case Preset.Low:
                    RenderScale = 0.5f;
                    Upscale = 0;
                    AntiAliasing = 0;
                    Hdr = false;
                    Bloom = 0;
                    Nebula = 1;
                    Dust = false;
                    Particles = 1;
                    Trails = false;
                    Glass = 0;
                    TexturesHalf = true;
                    break;
                case Preset.Balanced:
                    RenderScale = 0.75f;
                    Upscale = 1;
                    AntiAliasing = 1;
                    Hdr = true;
                    Bloom = 1;
                    Nebula = 2;
                    Dust = true;
                    Particles = 2;
                    Trails = true;
                    Glass = 1;
                    TexturesHalf = false;
                    break;
                case Preset.High:
                    RenderScale = 1f;
                    Upscale = 0;
                    AntiAliasing = 1;
                    Hdr = true;
                    Bloom = 2;
                    Nebula = 3;
                    Dust = true;
                    Particles = 2;
                    Trails = true;
                    Glass = 1;
                    TexturesHalf = false;
                    break;
                case Preset.Ultra:
                    RenderScale = 1f;
                    Upscale = 0;
                    AntiAliasing = 2;
                    Hdr = true;
                    Bloom = 2;
                    Nebula = 4;
                    Dust = true;
                    Particles = 2;
                    Trails = true;
                    Glass = 2;
                    TexturesHalf = false;
                    break;
            }
        }

        /// <summary>
        /// turning Auto off as well keeps AutoTick from ever replacing hand-picked values.
        /// </summary>
        public static void MarkCustom()
        {
            Current = Preset.Custom;
            Auto = false;
        }

        /// <summary>
        /// writes every persisted value, including the custom keys, whatever the preset is, then
        /// flushes PlayerPrefs to disk.
        /// </summary>
        public static void Save()
        {
            PlayerPrefs.SetInt("gfx.preset", (int)Current);
            PlayerPrefs.SetInt("gfx.fps", FpsLimit);
            PlayerPrefs.SetInt("gfx.vsync", VSync ? 1 : 0);
            PlayerPrefs.SetFloat("gfx.scale", RenderScale);
            PlayerPrefs.SetInt("gfx.upscale", Upscale);
            PlayerPrefs.SetInt("gfx.aa2", AntiAliasing);
            PlayerPrefs.SetInt("gfx.hdr", Hdr ? 1 : 0);
            PlayerPrefs.SetInt("gfx.bloom2", Bloom);
            PlayerPrefs.SetFloat("gfx.bloomIntensity", BloomIntensity);
            PlayerPrefs.SetInt("gfx.nebula", Nebula);
            PlayerPrefs.SetFloat("gfx.nebulaBrightness", NebulaBrightness);
            PlayerPrefs.SetInt("gfx.dust", Dust ? 1 : 0);
            PlayerPrefs.SetInt("gfx.particles", Particles);
            PlayerPrefs.SetInt("gfx.trails", Trails ? 1 : 0);
            PlayerPrefs.SetFloat("gfx.shakeAmount", Shake);
            PlayerPrefs.SetInt("gfx.damageNumbers", DamageNumbers ? 1 : 0);
            PlayerPrefs.SetInt("gfx.motion", Motion ? 1 : 0);
            PlayerPrefs.SetInt("gfx.animations", Animations);
            PlayerPrefs.SetInt("gfx.video", VideoBackdrops ? 1 : 0);
            PlayerPrefs.SetInt("gfx.texHalf", TexturesHalf ? 1 : 0);
            PlayerPrefs.SetInt("gfx.auto", Auto ? 1 : 0);
            PlayerPrefs.SetInt("gfx.battery", Battery ? 1 : 0);
            PlayerPrefs.SetInt("gfx.glass", Glass);
            PlayerPrefs.SetInt("gfx.bgsave", SaveInBackground ? 1 : 0);
            PlayerPrefs.SetInt("gfx.stats", Stats);
            PlayerPrefs.SetFloat("audio.volume", Volume);
            AudioListener.volume = Volume;
            PlayerPrefs.Save();
        }

        /// <summary>
        /// while a menu is open, Apply lowers render scale and turns off HDR, post-processing and
        /// FSR.
        /// </summary>
        public static bool MenuOpen { get; private set; }

        public static void SetMenuOpen(bool open)
        {
            // Apply runs only when the state actually changes.
            if (MenuOpen == open) return;
            MenuOpen = open;
            Apply();
        }

        /// <summary>
        /// an open menu caps the scale at 0.34 with no lower bound; otherwise it is clamped to
        /// 0.3..1. a RenderScale of 0.75 gives 0.34 in a menu, and 0.2 gives 0.2 in a menu but 0.3
        /// outside it.
        /// </summary>
        public static float EffectiveScale =>
            MenuOpen ? Mathf.Min(RenderScale, 0.34f) : Mathf.Clamp(RenderScale, 0.3f, 1f);

        /// <summary>
        /// pushes the current fields into the renderer, the camera, the bloom volume and texture
        /// quality, then raises Changed. the URP asset, main camera and bloom component are each
        /// skipped when null.
        /// </summary>
        public static void Apply()
        {
            ApplyFrameRate();
            var asset = UniversalRenderPipeline.asset;
            if (asset != null)
            {
                asset.renderScale = EffectiveScale;
                // FSR is used only when upscaling is chosen and the image really is downscaled,
                // outside menus, and not on WebGL. everything else uses linear filtering.
                var fsr = Upscale == 1 && RenderScale < 0.99f && !MenuOpen
                    && Application.platform != RuntimePlatform.WebGLPlayer;
                asset.upscalingFilter = fsr ? UpscalingFilterSelection.FSR : UpscalingFilterSelection.Linear;
            }
            var cam = Camera.main;
            if (cam != null)
            {
                var data = cam.GetUniversalAdditionalCameraData();
                cam.allowHDR = Hdr && !MenuOpen;
                // post-processing runs only when bloom or anti-aliasing needs it.
                data.renderPostProcessing = !MenuOpen && (Bloom > 0 || AntiAliasing > 0);
                // level 2 is SMAA, level 1 is FXAA, and anything else is none.
                data.antialiasing = AntiAliasing == 2 ? AntialiasingMode.SubpixelMorphologicalAntiAliasing
                    : AntiAliasing == 1 ? AntialiasingMode.FastApproximateAntialiasing
                    : AntialiasingMode.None;
                data.antialiasingQuality = AntialiasingQuality.High;
            }
            if (BloomComponent != null)
            {
                // the first call with a bloom component captures its intensity. for example, a
                // designed 0.8 with BloomIntensity 1.5 gives 1.2, and the multiplier is clamped to
                // 0..2.
                if (designedBloom < 0f) designedBloom = BloomComponent.intensity.value;
                BloomComponent.active = Bloom > 0;
                BloomComponent.intensity.Override(designedBloom * Mathf.Clamp(BloomIntensity, 0f, 2f));
                BloomComponent.highQualityFiltering.Override(Bloom >= 2);
            }
            // a limit of 1 skips the top mip level, so textures render at half width and height.
            QualitySettings.globalTextureMipmapLimit = TexturesHalf ? 1 : 0;
            Changed?.Invoke();
        }

        public static void SetFocused(bool hasFocus)
        {
            focused = hasFocus;
            ApplyFrameRate();
        }

        static void ApplyFrameRate()
        {
            // an unfocused window drops to 15 fps with vsync off, unless background saving is off
            // or Unthrottled is set.
            if (!focused && SaveInBackground && !Unthrottled)
            {
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = 15;
                return;
            }
            // battery mode turns vsync off and caps the rate at 30 unless Unthrottled. a limit of
            // 0 or less gives -1, the platform default.
            QualitySettings.vSyncCount = VSync && !Battery ? 1 : 0;
            Application.targetFrameRate = Battery && !Unthrottled ? 30 : FpsLimit > 0 ? FpsLimit : -1;
        }

        /// <summary>
        /// memory counters read by the Vram and Ram properties, each keeping only its latest
        /// sample.
        /// </summary>
        static ProfilerRecorder gfxUsed;
        static ProfilerRecorder gfxReserved;
        static ProfilerRecorder systemUsed;
        static ProfilerRecorder totalUsed;
        static ProfilerRecorder managedUsed;
        static bool recording;

        static void StartRecorders()
        {
            // the recorders start once, on the first read of any property that needs them.
            if (recording) return;
            recording = true;
            var memory = ProfilerCategory.Memory;
            gfxUsed = ProfilerRecorder.StartNew(memory, "Gfx Used Memory", 1, ProfilerRecorderOptions.Default);
            gfxReserved = ProfilerRecorder.StartNew(memory, "Gfx Reserved Memory", 1, ProfilerRecorderOptions.Default);
            systemUsed = ProfilerRecorder.StartNew(memory, "System Used Memory", 1, ProfilerRecorderOptions.Default);
            totalUsed = ProfilerRecorder.StartNew(memory, "Total Used Memory", 1, ProfilerRecorderOptions.Default);
            managedUsed = ProfilerRecorder.StartNew(memory, "GC Used Memory", 1, ProfilerRecorderOptions.Default);
        }

        /// <summary>
        /// a recorder that is not valid reads as 0, so callers treat 0 as unknown.
        /// </summary>
        static long Read(ProfilerRecorder recorder) => recorder.Valid ? recorder.LastValue : 0;

        static long Native(int which) => 0;

        /// <summary>
        /// true when VramMeasured reads a positive figure.
        /// </summary>
        public static bool VramExact => VramMeasured > 0;

        public static long VramMeasured
        {
            get
            {
                var native = Native(0);
                if (native > 0) return native;
                StartRecorders();
                // never negative.
                return Math.Max(Read(gfxUsed), 0);
            }
        }

        public static long VramReserved
        {
            get
            {
                StartRecorders();
                return Math.Max(Read(gfxReserved), 0);
            }
        }

        public static long RamProcess
        {
            get
            {
                var native = Native(2);
                if (native > 0) return native;
                StartRecorders();
                var used = Read(systemUsed);
                // uses total used memory when system used memory reads 0.
                return used > 0 ? used : Read(totalUsed);
            }
        }

        public static long RamEngine
        {
            get
            {
                StartRecorders();
                return Read(totalUsed);
            }
        }

        public static long RamScripts
        {
            get
            {
                StartRecorders();
                return Read(managedUsed);
            }
        }

        /// <summary>
        /// the long cast comes before the multiply, so large sizes in MB turn into bytes without
        /// int overflow. 16384 MB gives 17179869184.
        /// </summary>
        public static long RamInstalled => (long)SystemInfo.systemMemorySize * 1024 * 1024;

        public static long VramAvailable
        {
            get
            {
                // WebGL reports no graphics memory here, so this gives 0.
                if (Application.platform == RuntimePlatform.WebGLPlayer) return 0;
                var native = Native(1);
                return native > 0 ? native : SystemInfo.graphicsMemorySize * 1024L * 1024L;
            }
        }

        /// <summary>
        /// estimates graphics memory in bytes for each category under a ui.vram.* text key, from
        /// the screen size and the current settings. only the textures entry is measured.
        /// </summary>
        public static List<(string, long)> VramBreakdown()
        {
            // width and height are at least 1, so a zero-sized screen cannot divide by zero in the
            // nebula term.
            long w = Mathf.Max(1, Screen.width);
            long h = Mathf.Max(1, Screen.height);
            var scale = EffectiveScale;
            var rw = (long)(w * scale);
            var rh = (long)(h * scale);
            // 8 bytes per pixel with HDR, 4 without.
            long bpp = Hdr ? 8 : 4;
            var parts = new List<(string, long)>();
            // three RGBA8 buffers at full resolution. 1920x1080 gives 24883200 bytes.
            parts.Add(("ui.vram.display", w * h * 4 * 3));
            // one color and one 4-byte buffer at render resolution. at 0.75, 1920x1080 renders at
            // 1440x810, which gives 13996800 bytes with HDR.
            var world = rw * rh * bpp + rw * rh * 4;
            // a downscaled image adds a full-resolution color buffer for the upscale. with HDR at
            // 1920x1080 that is 16588800 bytes.
            if (scale < 0.99f) world += w * h * bpp;
            parts.Add(("ui.vram.world", world));
            long post = 0;
            // post-processing adds one render-sized color buffer. SMAA adds two more 4-byte
            // buffers, and bloom adds about 0.67 or 0.34 of a color buffer by its level.
            if (Bloom > 0 || AntiAliasing > 0) post += rw * rh * bpp;
            if (AntiAliasing == 2) post += rw * rh * 4 * 2;
            if (Bloom > 0) post += (long)(rw * rh * bpp * (Bloom >= 2 ? 0.67f : 0.34f));
            parts.Add(("ui.vram.post", post));
            var nebulaHeight = NebulaHeights[Mathf.Clamp(Nebula, 0, 4)];
            // the nebula buffer keeps the screen's aspect at its preset height. level 2 at
            // 1920x1080 is 480x270 at 8 bytes, or 1036800 bytes.
            var nebula = Nebula > 0 ? (long)((double)nebulaHeight * w / h) * nebulaHeight * 8 : 0;
            parts.Add(("ui.vram.nebula", nebula));
            // half a screen buffer for the interface, plus one or two full buffers for glass
            // levels 1 and 2.
            var ui = w * h * 4 / 2 + (Glass == 2 ? w * h * 4 * 2 : Glass == 1 ? w * h * 4 : 0);
            parts.Add(("ui.vram.interface", ui));
            parts.Add(("ui.vram.textures", (long)Texture.currentTextureMemory));
            // a fixed 96 MiB for everything not listed.
            parts.Add(("ui.vram.other", 96L * 1024 * 1024));
            return parts;
        }

        /// <summary>
        /// the sum of all VramBreakdown entries, in bytes.
        /// </summary>
        public static long VramEstimate()
        {
            long total = 0;
            foreach (var (_, bytes) in VramBreakdown()) total += bytes;
            return total;
        }
    }
}
