/*
 * Runs the mod: at startup it loads settings and the embedded assets, builds the BoneMenu pages
 * and hooks level loads. After that it drives the graphics pipeline, post effects, dynamic
 * resolution and weather every frame. A settings change only raises a dirty flag, and OnUpdate
 * applies all pending changes in one pass. A once-per-second slow tick rechecks the camera and the
 * pipeline asset so the mod can notice changes made by the game. After each level load a coroutine
 * waits two frames and reapplies everything, then reapplies textures three seconds later. Errors
 * are caught around each step and reported through the throttled Warn.
 */
using System;
using System.Collections;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;

using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using MelonCoroutines = MelonLoader.MelonCoroutines;

[assembly: MelonInfo(typeof(BetterLab.Core), "BetterLab", "1.0.0", "BetterLab")]

namespace BetterLab;

public sealed partial class Core : MelonMod
{
    public static Camera Camera { get; private set; }

    /// <summary>
    /// Starts at -10 so that the first warning passes Warn's three-second throttle right after
    /// startup, when realtimeSinceStartup is near 0 (0 - (-10) = 10 &gt; 3).
    /// </summary>
    private static float warnedAt = -10f;
    private static bool started;
    /// <summary>
    /// Starts true so that the first OnUpdate applies the loaded settings once, with no user input
    /// needed.
    /// </summary>
    private static bool dirty = true;
    /// <summary>
    /// Set after a preset is applied so that the next dirty pass reapplies textures even when the
    /// texture mode itself did not change.
    /// </summary>
    private static bool texDirty;
    private static float slowTick;
    /// <summary>
    /// The texture mode that was last applied; OnUpdate compares it with Settings.Textures to
    /// decide whether a texture reapply is needed.
    /// </summary>
    private static TexMode lastTex;

    private static UniversalAdditionalCameraData camData;
    private static bool camPostOrig;

    // live menu widgets, re-synced after preset changes
    private static EnumElement presetEl, resModeEl, msaaEl, shadowsEl, aoEl, ssrEl, texEl, detailEl, bloomEl, bloomQEl, toneEl, godEl;
    private static FloatElement resEl, minResEl, sharpEl, expEl, conEl, satEl, tempEl, vigEl, chromaEl, grainEl;
    private static BoolElement flareEl, glareEl, dirtEl;

    public override void OnInitializeMelon()
    {
        // started is set only at the end, so if any step throws, OnUpdate and OnLateUpdate return
        // at once and the mod stays inert.
        try
        {
            Settings.Init();
            // The handler only marks the state dirty; several changes made in the same frame are
            // applied together in the next OnUpdate.
            Settings.Changed += () => dirty = true;
            lastTex = Settings.Textures;
            Assets.Load();
            BuildMenu();
            Hooking.OnLevelLoaded += _ => MelonCoroutines.Start(AfterLevelLoad());
            started = true;
            LoggerInstance.Msg($"BetterLab ready: {(Settings.Enabled ? "ON" : "OFF")}, preset {Settings.Preset}, weather {Settings.Weather}");
        }
        catch (Exception e) { LoggerInstance.Error("BetterLab could not start: " + e); }
    }

    private static IEnumerator AfterLevelLoad()
    {
        // Weather stays out of the new level's fog until it has captured the level's own.
        Weather.OnLevelLoading();
        yield return null;                      // let the new level's components and camera stack initialize
        yield return null;
        try
        {
            RefreshCamera(force: true);
            Pipeline.Refresh();
            Pipeline.Apply(restoreGame: true);
            // Clears frame samples and starts a four-second grace period, so load hitches are not
            // measured as slow frames and do not lower the resolution.
            DynamicResolution.Reset();
            Weather.OnLevelLoaded();
            // Makes the next OnUpdate also rerun weather settings, the camera post-processing flag
            // and PostFx for the new level.
            dirty = true;
        }
        catch (Exception e) { Warn("level load: " + e); }

        // Settle: levels stream textures in late, so reapply them once after three seconds.
        float until = Time.realtimeSinceStartup + 3f;
        // Waits on realtimeSinceStartup, so a paused game (timeScale 0) does not stretch the three
        // seconds.
        while (Time.realtimeSinceStartup < until)
        {
            yield return null;
        }

        try
        {
            Pipeline.ApplyTextures(force: true);
            // Status(true) adds the pipeline and post-effect descriptions to the line written to
            // the log.
            MelonLogger.Msg("BetterLab status: " + Status(true));
        }
        catch (Exception e) { Warn("level load (late): " + e); }
    }

    public override void OnUpdate()
    {
        if (!started) return;
        try
        {
            // Uses unscaled time, so the slow tick keeps running while the game is paused.
            if (Time.unscaledTime > slowTick)
            {
                slowTick = Time.unscaledTime + 1f;
                RefreshCamera(force: false);
                // When Refresh reports an asset switch, this tick skips the plain reapply; dirty
                // then makes the pass below do the full apply in the same frame.
                if (Pipeline.Refresh())
                {
                    MelonLogger.Msg("BetterLab: the game switched its pipeline asset (graphics quality changed)");
                    DynamicResolution.Reset();   // different asset -> measure and cap from scratch
                    dirty = true;
                }
                else if (Settings.Enabled) Pipeline.Apply(restoreGame: false); // catch game rebuilds
            }
            if (dirty)
            {
                // Cleared before the work, so if a step throws, the catch only warns and the pass
                // does not run again until the next change.
                dirty = false;
                // When the mod is off, only the pipeline and weather are reverted here; the
                // texture check, weather settings, camera post flag and PostFx below still run.
                if (!Settings.Enabled)
                {
                    Pipeline.RestoreAll();
                    Weather.Disable();
                }
                else
                {
                    Pipeline.Apply(restoreGame: true);
                }
                if (Settings.Textures != lastTex || texDirty)
                {
                    lastTex = Settings.Textures;
                    texDirty = false;
                    Pipeline.ApplyTextures(force: true);
                }
                Weather.SettingsChanged();
                ApplyCameraPost();
                PostFx.Apply();
            }
            DynamicResolution.Update();
            Weather.Update();
            // Outside the dirty pass PostFx is not reapplied, so it is called again on every frame
            // while the weather animates.
            if (Weather.Animating) PostFx.Apply(); // whiteout ramp
        }
        catch (Exception e) { Warn(e.ToString()); }
    }

    public override void OnLateUpdate()
    {
        if (!started) return;
        // Weather gets a late step as well, after all Update calls have run.
        try { Weather.LateUpdate(); }
        catch (Exception e) { Warn(e.ToString()); }
    }

    private static void ApplyCameraPost()
    {
        if (camData == null) return;
        // With the mod on, post-processing is forced on; with it off, the camera gets camPostOrig
        // back. The property is written only when it differs.
        bool want = Settings.Enabled || camPostOrig;
        if (camData.renderPostProcessing != want) camData.renderPostProcessing = want;
    }

    /// <summary>
    /// Builds a slash-joined hierarchy path such as "Root/Child/t". It stops adding parents once
    /// the string reaches 120 characters, so very deep paths lose their root end.
    /// </summary>
    private static string Path(UnityEngine.Transform t)
    {
        string p = t.name;
        var cur = t.parent;
        while (cur != null && p.Length < 120) { p = cur.name + "/" + p; cur = cur.parent; }
        return p;
    }

    // ---- menu ---------------------------------------------------------------------

    private static void BuildMenu()
    {
        // Each widget's callback only writes a Settings property; applying the value is left to
        // the dirty pass. Float widgets take start value, step, min and max, so Resolution moves
        // in steps of 0.05 between 0.5 and 2.
        var root = Page.Root.CreatePage("BetterLab", new Color(0.30f, 0.85f, 1f), 0, true);

        root.CreateBool("BetterLab On/Off", Color.green, Settings.Enabled, v => { Settings.Enabled = v; Notify("BetterLab " + (v ? "ON" : "OFF (game graphics)")); });
        presetEl = root.CreateEnum("Preset", new Color(1f, 0.8f, 0.2f), Settings.Preset, (Enum v) =>
        {
            var p = (Preset)v;
            // Choosing Custom keeps the current values and stores Custom; only named presets overwrite them.
            if (p == Preset.Custom) { Settings.Preset = p; return; }
            // A named preset writes many settings at once, so SyncMenu pushes them back into the
            // widgets and texDirty forces the texture reapply.
            Presets.Apply(p);
            SyncMenu();
            texDirty = true;
            Notify($"Preset {p}: {Presets.Describe(p)}", 5f);
        });
        root.CreateEnum("Weather", new Color(0.6f, 0.8f, 1f), Settings.Weather, (Enum v) => { Settings.Weather = (WeatherType)v; Notify("Weather: " + v); });
        root.CreateFloat("Weather intensity", new Color(0.6f, 0.8f, 1f), Settings.WeatherIntensity, 0.25f, 0.25f, 1.5f, v => Settings.WeatherIntensity = v);

        var gfx = root.CreatePage("Graphics", Color.white, 0, true);
        resModeEl = gfx.CreateEnum("Resolution mode", Color.white, Settings.ResMode, (Enum v) => Settings.ResMode = (ResMode)v);
        resEl = gfx.CreateFloat("Resolution (max)", Color.white, Settings.Resolution, 0.05f, 0.5f, 2f, v => Settings.Resolution = v);
        minResEl = gfx.CreateFloat("Auto: min resolution", Color.white, Settings.MinResolution, 0.05f, 0.5f, 2f, v => Settings.MinResolution = v);
        msaaEl = gfx.CreateEnum("Anti-aliasing (MSAA)", Color.white, Settings.Msaa, (Enum v) => Settings.Msaa = (Msaa)v);
        shadowsEl = gfx.CreateEnum("Shadows", Color.white, Settings.Shadows, (Enum v) => Settings.Shadows = (Quality4)v);
        aoEl = gfx.CreateEnum("Ambient occlusion", Color.white, Settings.Ao, (Enum v) => Settings.Ao = (AoMode)v);
        ssrEl = gfx.CreateEnum("Reflections (SSR)", Color.white, Settings.Ssr, (Enum v) => Settings.Ssr = (Reflections)v);
        texEl = gfx.CreateEnum("Textures", Color.white, Settings.Textures, (Enum v) => Settings.Textures = (TexMode)v);
        detailEl = gfx.CreateEnum("Detail distance", Color.white, Settings.Detail, (Enum v) => Settings.Detail = (Detail)v);
        sharpEl = gfx.CreateFloat("Sharpen (FSR, test)", Color.yellow, Settings.Sharpen, 0.1f, 0f, 1f, v => Settings.Sharpen = v);

        var fx = root.CreatePage("Effects", Color.white, 0, true);
        bloomEl = fx.CreateEnum("Bloom", Color.white, Settings.Bloom, (Enum v) => Settings.Bloom = (BloomMode)v);
        bloomQEl = fx.CreateEnum("Bloom quality", Color.white, Settings.BloomQuality, (Enum v) => Settings.BloomQuality = (Quality4)v);
        flareEl = fx.CreateBool("Lens flare", Color.white, Settings.LensFlare, v => Settings.LensFlare = v);
        glareEl = fx.CreateBool("Glare streaks", Color.white, Settings.Glare, v => Settings.Glare = v);
        dirtEl = fx.CreateBool("Lens dirt", Color.white, Settings.LensDirt, v => Settings.LensDirt = v);
        godEl = fx.CreateEnum("God rays", Color.white, Settings.GodRays, (Enum v) => Settings.GodRays = (GodRays)v);
        toneEl = fx.CreateEnum("Tonemapping", Color.white, Settings.Tonemap, (Enum v) => Settings.Tonemap = (ToneMap)v);
        expEl = fx.CreateFloat("Exposure", Color.white, Settings.Exposure, 0.1f, -2f, 2f, v => Settings.Exposure = v);
        conEl = fx.CreateFloat("Contrast", Color.white, Settings.Contrast, 2f, -50f, 50f, v => Settings.Contrast = v);
        satEl = fx.CreateFloat("Saturation", Color.white, Settings.Saturation, 2f, -50f, 50f, v => Settings.Saturation = v);
        tempEl = fx.CreateFloat("Temperature", Color.white, Settings.Temperature, 2f, -50f, 50f, v => Settings.Temperature = v);
        vigEl = fx.CreateFloat("Vignette", Color.white, Settings.Vignette, 0.02f, 0f, 0.6f, v => Settings.Vignette = v);
        chromaEl = fx.CreateFloat("Chromatic aberration", Color.white, Settings.Chroma, 0.02f, 0f, 1f, v => Settings.Chroma = v);
        grainEl = fx.CreateFloat("Film grain", Color.white, Settings.Grain, 0.05f, 0f, 1f, v => Settings.Grain = v);

        var wx = root.CreatePage("Weather options", new Color(0.6f, 0.8f, 1f), 0, true);
        wx.CreateBool("Weather sounds", Color.white, Settings.WeatherSound, v => Settings.WeatherSound = v);
        wx.CreateFloat("Weather volume", Color.white, Settings.WeatherVolume, 0.1f, 0f, 1f, v => Settings.WeatherVolume = v);
        wx.CreateBool("Lightning (storm)", Color.white, Settings.Lightning, v => Settings.Lightning = v);

        root.CreateFunction("Show stats", Color.white, () => Notify(Status(false), 8f));
        root.CreateFunction("Reapply preset", Color.yellow, () =>
        {
            // Custom has no stored values to restore, so this falls back to Balanced.
            var p = Settings.Preset == Preset.Custom ? Preset.Balanced : Settings.Preset;
            Presets.Apply(p);
            SyncMenu();
            texDirty = true;
            Notify("Preset " + p + " restored");
        });
    }

    private static void SyncMenu()
    {
        // A widget that throws stops the sync at that point; widgets after it keep their old
        // values until the next sync.
        try
        {
            presetEl.Value = Settings.Preset;
            resModeEl.Value = Settings.ResMode;
            resEl.Value = Settings.Resolution;
            minResEl.Value = Settings.MinResolution;
            msaaEl.Value = Settings.Msaa;
            shadowsEl.Value = Settings.Shadows;
            aoEl.Value = Settings.Ao;
            ssrEl.Value = Settings.Ssr;
            texEl.Value = Settings.Textures;
            detailEl.Value = Settings.Detail;
            sharpEl.Value = Settings.Sharpen;
            bloomEl.Value = Settings.Bloom;
            bloomQEl.Value = Settings.BloomQuality;
            flareEl.Value = Settings.LensFlare;
            glareEl.Value = Settings.Glare;
            dirtEl.Value = Settings.LensDirt;
            godEl.Value = Settings.GodRays;
            toneEl.Value = Settings.Tonemap;
            expEl.Value = Settings.Exposure;
            conEl.Value = Settings.Contrast;
            satEl.Value = Settings.Saturation;
            tempEl.Value = Settings.Temperature;
            vigEl.Value = Settings.Vignette;
            chromaEl.Value = Settings.Chroma;
            grainEl.Value = Settings.Grain;
        }
        catch (Exception e) { Warn("menu sync: " + e.Message); }
    }

    // ---- misc ----------------------------------------------------------------------

    private static string Status(bool full)
    {
        // FPS comes from the last frame alone, and is 0 when the frame delta is 0.
        float fps = Time.unscaledDeltaTime > 0 ? 1f / Time.unscaledDeltaTime : 0f;
        string s = $"{(Settings.Enabled ? "ON" : "OFF")}, preset {Settings.Preset}; {fps:0} FPS (headset {DynamicResolution.RefreshRate:0} Hz), "
                 + $"render scale {(Pipeline.Asset != null ? Pipeline.Asset.renderScale : 0f):0.00}";
        if (DynamicResolution.Active)
        {
            // Shows the auto range as min..max, the last window's median frame time and its share
            // of late frames.
            s += $" auto [{Settings.MinResolution:0.00}..{Settings.Resolution:0.00}], frame {DynamicResolution.LastMedianMs:0.0} ms, late {DynamicResolution.LateShare:P0}";
        }
        s += "; " + Weather.Describe();
        if (full) s += "\n  pipeline: " + Pipeline.Describe() + "\n  post: " + PostFx.Describe();
        return s;
    }

    public static void Notify(string text, float seconds = 2.5f)
    {
        MelonLogger.Msg(text);
        // A failed popup is ignored; the message has already been written to the log above.
        try { Notifier.Send(new Notification { Title = "BetterLab", Message = text, Type = NotificationType.Information, PopupLength = seconds, ShowTitleOnPopup = true }); }
        catch (Exception) { }
    }

    public static void Debug(string text) => MelonLogger.Msg("BetterLab: " + text);

    public static void Warn(string text)
    {
        // Allows at most one warning every three seconds and drops the rest instead of queueing
        // them. For example, warnings at 10.0 s and 11.5 s log only the first; a warning at 13.1 s
        // logs again.
        if (Time.realtimeSinceStartup - warnedAt > 3f) { warnedAt = Time.realtimeSinceStartup; MelonLogger.Warning("BetterLab: " + text); }
    }
}
