/*
 * Keeps every BetterLab option as a MelonLoader preferences entry and exposes each one as a typed
 * static property. Enum options are stored as their names and parsed back on read, and numeric
 * options are clamped both when read and when written. Each setter ends in Touch, which saves the
 * prefs and raises Changed unless a preset is being applied. Visual setters also switch the stored
 * preset to Custom. Init must run before any property is used, since every entry field is null
 * until it creates them.
 */
using System;
using MelonLoader;

namespace BetterLab;

public static class Settings
{
    private static MelonPreferences_Category cat = null!;
    /// <summary>
    /// Set only while Init runs.
    /// </summary>
    private static bool loading;

    public static void Init()
    {
        loading = true;
        cat = MelonPreferences.CreateCategory("BetterLab", "BetterLab");
        enabled = cat.CreateEntry("Enabled", true, "BetterLab on/off");
        // Every visual default below matches what Presets.Apply writes for Balanced, the default
        // preset here, so a new prefs file starts out consistent with its preset.
        preset = cat.CreateEntry("Preset", "Balanced", "Vanilla, Performance, Balanced, Quality, Ultra, RTX, Custom");
        resMode = cat.CreateEntry("ResolutionMode", "Auto", "Game, Fixed, Auto (dynamic resolution keeps the headset frame rate)");
        resolution = cat.CreateEntry("Resolution", 1.1f, "Render scale (Fixed) or the highest render scale (Auto), 0.5..2");
        minResolution = cat.CreateEntry("MinResolution", 0.8f, "Lowest render scale in Auto mode");
        msaa = cat.CreateEntry("MSAA", "Game", "Game, Off, X2, X4, X8");
        shadows = cat.CreateEntry("Shadows", "Game", "Game, Low, Medium, High, Ultra");
        ao = cat.CreateEntry("AmbientOcclusion", "Game", "Game, Off, Low, Medium, High, UltraGI");
        ssr = cat.CreateEntry("Reflections", "Game", "Screen-space reflections: Game, Off, On, High");
        tex = cat.CreateEntry("Textures", "AF16", "Game, AF16, Sharp, UltraSharp");
        detail = cat.CreateEntry("DetailDistance", "Normal", "LOD distance: Game, Near, Normal, Far, Ultra");
        sharpen = cat.CreateEntry("Sharpen", 0f, "FSR sharpening 0..1 (0 = off)");
        bloom = cat.CreateEntry("Bloom", "Normal", "Game, Off, Soft, Normal, Strong");
        bloomQuality = cat.CreateEntry("BloomQuality", "Medium", "Game, Low, Medium, High, Ultra");
        lensFlare = cat.CreateEntry("LensFlare", false, "");
        glare = cat.CreateEntry("Glare", false, "Anamorphic light streaks");
        lensDirt = cat.CreateEntry("LensDirt", false, "");
        tonemap = cat.CreateEntry("Tonemapping", "Game", "Game, Neutral, ACES, Off");
        exposure = cat.CreateEntry("Exposure", 0f, "EV, -2..2");
        contrast = cat.CreateEntry("Contrast", 5f, "-50..50");
        saturation = cat.CreateEntry("Saturation", 5f, "-50..50");
        temperature = cat.CreateEntry("Temperature", 0f, "-50..50");
        vignette = cat.CreateEntry("Vignette", 0.12f, "0..0.6");
        chroma = cat.CreateEntry("ChromaticAberration", 0f, "0..1");
        grain = cat.CreateEntry("FilmGrain", 0f, "0..1");
        godRays = cat.CreateEntry("GodRays", "Game", "Volumetric light: Game, Off, Normal, Strong");
        weather = cat.CreateEntry("Weather", "Level", "Level, Sunny, Clear, Cloudy, Overcast, Fog, Rain, Storm, Snow, Sunset, Night");
        weatherIntensity = cat.CreateEntry("WeatherIntensity", 1.0f, "0.25..1.5");
        weatherSound = cat.CreateEntry("WeatherSound", true, "Rain, wind and thunder sounds");
        weatherVolume = cat.CreateEntry("WeatherVolume", 0.8f, "0..1");
        lightning = cat.CreateEntry("Lightning", true, "Lightning in storms");
        loading = false;
    }

    /// <summary>
    /// Parses the stored name back into the enum. Text that doesn't parse, such as a typo or wrong
    /// letter case (this overload is case-sensitive), yields def instead. def is the getter's
    /// fallback and can differ from the entry default: Textures is created as AF16 but falls back
    /// to Game.
    /// </summary>
    private static T E<T>(MelonPreferences_Entry<string> e, T def) where T : struct, Enum
        => Enum.TryParse<T>(e.Value, out var v) ? v : def;

    /// <summary>
    /// Stores the enum by its name, so the prefs file keeps readable text. custom decides whether
    /// Touch may switch the preset to Custom; only Weather passes false.
    /// </summary>
    private static void SetE<T>(MelonPreferences_Entry<string> e, T v, bool custom = true) where T : struct, Enum
    { e.Value = v.ToString(); Touch(custom); }

    /// <summary>
    /// Wraps Math.Clamp; every caller passes lo below hi.
    /// </summary>
    private static float Clamp(float v, float lo, float hi) => Math.Clamp(v, lo, hi);

    /// <summary>Raised after the prefs are saved so this world can refresh.</summary>
    public static event System.Action? Changed;

    // Change a visual setting: turn the mode into Custom (except when the preset itself is applying it).
    private static void Touch(bool custom)
    {
        // Nothing is saved, switched to Custom or announced while loading is set.
        if (loading) return;
        // Writes the entry directly rather than through the Preset setter, so no second Touch
        // runs. Example: on Quality, setting Contrast to 20 stores Custom here, then saves and
        // raises Changed once.
        if (custom && !Presets.Applying && Preset != Preset.Custom)
            preset.Value = Preset.Custom.ToString();
        // Presets.Apply keeps this false for its whole batch and gets its single save from the
        // final Settings.Preset write.
        if (!Presets.Applying)
        {
            MelonPreferences.Save();
            Changed?.Invoke();
        }
    }

    /// <summary>"Apply now" / "Change" just save the prefs and re-apply; changing a setting does the same on its own.</summary>
    public static void Save()
    {
        // Unlike Touch, this saves and raises Changed whatever the Applying and loading flags are.
        MelonPreferences.Save();
        Changed?.Invoke();
    }

    // ----- entries -----
    private static MelonPreferences_Entry<bool> enabled = null!, lensFlare = null!, glare = null!, lensDirt = null!;
    private static MelonPreferences_Entry<bool> weatherSound = null!, lightning = null!;
    /// <summary>
    /// Enum options are kept as strings so the file shows names; the typed properties below convert
    /// them.
    /// </summary>
    private static MelonPreferences_Entry<string> preset = null!, resMode = null!, msaa = null!, shadows = null!, ao = null!,
        ssr = null!, tex = null!, detail = null!, bloom = null!, bloomQuality = null!, tonemap = null!, godRays = null!, weather = null!;
    private static MelonPreferences_Entry<float> resolution = null!, minResolution = null!, sharpen = null!, exposure = null!,
        contrast = null!, saturation = null!, temperature = null!, vignette = null!, chroma = null!, grain = null!,
        weatherIntensity = null!, weatherVolume = null!;

    /// <summary>
    /// Enabled, Preset and the weather setters pass false to Touch: they save and notify but never
    /// switch the preset to Custom, which lets the Preset setter store any preset, Custom included.
    /// </summary>
    public static bool Enabled { get => enabled.Value; set { enabled.Value = value; Touch(false); } }
    public static Preset Preset { get => E(preset, Preset.Balanced); set { preset.Value = value.ToString(); Touch(false); } }
    public static ResMode ResMode { get => E(resMode, ResMode.Auto); set => SetE(resMode, value); }
    /// <summary>
    /// Clamped on both sides: a hand-edited 3.0 reads as 2, and writing 0.3 stores 0.5.
    /// </summary>
    public static float Resolution { get => Clamp(resolution.Value, 0.5f, 2f); set { resolution.Value = Clamp(value, 0.5f, 2f); Touch(true); } }
    public static float MinResolution { get => Clamp(minResolution.Value, 0.5f, 2f); set { minResolution.Value = Clamp(value, 0.5f, 2f); Touch(true); } }
    public static Msaa Msaa { get => E(msaa, Msaa.Game); set => SetE(msaa, value); }
    public static Quality4 Shadows { get => E(shadows, Quality4.Game); set => SetE(shadows, value); }
    public static AoMode Ao { get => E(ao, AoMode.Game); set => SetE(ao, value); }
    public static Reflections Ssr { get => E(ssr, Reflections.Game); set => SetE(ssr, value); }
    public static TexMode Textures { get => E(tex, TexMode.Game); set => SetE(tex, value); }
    public static Detail Detail { get => E(detail, Detail.Game); set => SetE(detail, value); }
    public static float Sharpen { get => Clamp(sharpen.Value, 0, 1); set { sharpen.Value = Clamp(value, 0, 1); Touch(true); } }
    public static BloomMode Bloom { get => E(bloom, BloomMode.Game); set => SetE(bloom, value); }
    public static Quality4 BloomQuality { get => E(bloomQuality, Quality4.Game); set => SetE(bloomQuality, value); }
    public static bool LensFlare { get => lensFlare.Value; set { lensFlare.Value = value; Touch(true); } }
    public static bool Glare { get => glare.Value; set { glare.Value = value; Touch(true); } }
    public static bool LensDirt { get => lensDirt.Value; set { lensDirt.Value = value; Touch(true); } }
    public static ToneMap Tonemap { get => E(tonemap, ToneMap.Game); set => SetE(tonemap, value); }
    public static float Exposure { get => Clamp(exposure.Value, -2, 2); set { exposure.Value = Clamp(value, -2, 2); Touch(true); } }
    public static float Contrast { get => Clamp(contrast.Value, -50, 50); set { contrast.Value = Clamp(value, -50, 50); Touch(true); } }
    public static float Saturation { get => Clamp(saturation.Value, -50, 50); set { saturation.Value = Clamp(value, -50, 50); Touch(true); } }
    public static float Temperature { get => Clamp(temperature.Value, -50, 50); set { temperature.Value = Clamp(value, -50, 50); Touch(true); } }
    public static float Vignette { get => Clamp(vignette.Value, 0, 0.6f); set { vignette.Value = Clamp(value, 0, 0.6f); Touch(true); } }
    public static float Chroma { get => Clamp(chroma.Value, 0, 1); set { chroma.Value = Clamp(value, 0, 1); Touch(true); } }
    public static float Grain { get => Clamp(grain.Value, 0, 1); set { grain.Value = Clamp(value, 0, 1); Touch(true); } }
    public static GodRays GodRays { get => E(godRays, GodRays.Game); set => SetE(godRays, value); }
    /// <summary>
    /// custom: false keeps weather choices apart from the visual preset; Presets.Apply never writes
    /// these weather entries either.
    /// </summary>
    public static WeatherType Weather { get => E(weather, WeatherType.Level); set => SetE(weather, value, custom: false); }
    /// <summary>
    /// Clamped to 0.25..1.5, so a stored 0 reads as 0.25.
    /// </summary>
    public static float WeatherIntensity { get => Clamp(weatherIntensity.Value, 0.25f, 1.5f); set { weatherIntensity.Value = Clamp(value, 0.25f, 1.5f); Touch(false); } }
    public static bool WeatherSound { get => weatherSound.Value; set { weatherSound.Value = value; Touch(false); } }
    public static float WeatherVolume { get => Clamp(weatherVolume.Value, 0, 1); set { weatherVolume.Value = Clamp(value, 0, 1); Touch(false); } }
    public static bool Lightning { get => lightning.Value; set { lightning.Value = value; Touch(false); } }
}
