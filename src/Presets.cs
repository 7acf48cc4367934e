/*
 * Turns a named preset into concrete values in Settings: Apply resets every visual setting to a
 * baseline, then overrides the ones the chosen preset changes, and Describe returns a one-line
 * text per preset. While Apply writes, the Applying flag tells Settings.Touch neither to switch
 * the preset to Custom nor to save, so the batch is written quietly. One save follows when
 * Settings.Preset is set at the end. The weather entries are never written here.
 */
namespace BetterLab;

public static class Presets
{
    /// <summary>
    /// True only inside Apply's try block; Settings.Touch reads it.
    /// </summary>
    public static bool Applying { get; private set; }

    /// <summary>
    /// Custom, and any other value without its own arm, gets the last arm.
    /// </summary>
    public static string Describe(Preset p) => p switch
    {
        Preset.Vanilla => "the game as it is (weather still works)",
        Preset.Performance => "more FPS: lower resolution with auto scaling, no AO and reflections, short shadows",
        Preset.Balanced => "better picture at the same FPS: auto resolution, AF16, finer bloom, light color grading",
        Preset.Quality => "sharper and richer: higher resolution, ACES, better shadows, AO and reflections",
        Preset.Ultra => "max quality: supersampling, ultra shadows, long detail distance, lens flares",
        Preset.RTX => "fake ray tracing: supersampling, GI-like AO color bleeding, high reflections, glare, lens dirt",
        _ => "your own settings",
    };

    /// <summary>Writes a mode's look into the settings. Picking a preset is just choosing FPS / quality;
    /// the weather sets the sky, clouds, fog and rain.</summary>
    public static void Apply(Preset p)
    {
        // Custom has no values of its own, so neither any setting nor the stored preset changes.
        if (p == Preset.Custom) return;
        Applying = true;
        try
        {
            // Every preset gets this baseline first, so nothing from an earlier preset or a hand
            // edit survives. Vanilla has no case below and keeps exactly this. Most entries go
            // back to Game, zero or false, while Resolution and MinResolution get 1.1 and 0.8.
            Settings.ResMode = ResMode.Game; Settings.Resolution = 1.1f; Settings.MinResolution = 0.8f;
            Settings.Msaa = Msaa.Game; Settings.Shadows = Quality4.Game;
            Settings.Ao = AoMode.Game; Settings.Ssr = Reflections.Game;
            Settings.Textures = TexMode.Game; Settings.Detail = Detail.Game; Settings.Sharpen = 0f;
            Settings.Bloom = BloomMode.Game; Settings.BloomQuality = Quality4.Game;
            Settings.LensFlare = false; Settings.Glare = false; Settings.LensDirt = false;
            Settings.Tonemap = ToneMap.Game; Settings.Exposure = 0f; Settings.Contrast = 0f;
            Settings.Saturation = 0f; Settings.Temperature = 0f; Settings.Vignette = 0f;
            Settings.Chroma = 0f; Settings.Grain = 0f; Settings.GodRays = GodRays.Game;

            // Each case overrides part of the baseline, and anything it doesn't name keeps its
            // baseline value. Balanced, for example, leaves Msaa, Shadows, Ao and Ssr at Game.
            switch (p)
            {
                case Preset.Performance:
                    // Only Performance lowers the floor to 0.7 and turns god rays off.
                    Settings.ResMode = ResMode.Auto; Settings.Resolution = 1.0f; Settings.MinResolution = 0.7f;
                    Settings.Msaa = Msaa.X2; Settings.Shadows = Quality4.Low;
                    Settings.Ao = AoMode.Off; Settings.Ssr = Reflections.Off;
                    Settings.Detail = Detail.Near; Settings.Bloom = BloomMode.Soft; Settings.BloomQuality = Quality4.Low;
                    Settings.GodRays = GodRays.Off;
                    break;
                case Preset.Balanced:
                    Settings.ResMode = ResMode.Auto; Settings.Resolution = 1.1f; Settings.MinResolution = 0.8f;
                    Settings.Textures = TexMode.AF16; Settings.Detail = Detail.Normal;
                    Settings.Bloom = BloomMode.Normal; Settings.BloomQuality = Quality4.Medium;
                    Settings.Contrast = 5f; Settings.Saturation = 5f; Settings.Vignette = 0.12f;
                    break;
                case Preset.Quality:
                    Settings.ResMode = ResMode.Auto; Settings.Resolution = 1.25f; Settings.MinResolution = 0.9f;
                    Settings.Msaa = Msaa.X4; Settings.Shadows = Quality4.High;
                    Settings.Ao = AoMode.High; Settings.Ssr = Reflections.On;
                    Settings.Textures = TexMode.Sharp; Settings.Detail = Detail.Far;
                    Settings.Bloom = BloomMode.Normal; Settings.BloomQuality = Quality4.High;
                    Settings.Tonemap = ToneMap.ACES; Settings.Exposure = 0.15f;
                    Settings.Contrast = 8f; Settings.Saturation = 8f; Settings.Vignette = 0.15f;
                    Settings.GodRays = GodRays.Normal;
                    break;
                case Preset.Ultra:
                    Settings.ResMode = ResMode.Auto; Settings.Resolution = 1.4f; Settings.MinResolution = 1.0f;
                    Settings.Msaa = Msaa.X4; Settings.Shadows = Quality4.Ultra;
                    Settings.Ao = AoMode.High; Settings.Ssr = Reflections.High;
                    Settings.Textures = TexMode.UltraSharp; Settings.Detail = Detail.Ultra;
                    Settings.Bloom = BloomMode.Normal; Settings.BloomQuality = Quality4.Ultra;
                    Settings.LensFlare = true; Settings.Tonemap = ToneMap.ACES; Settings.Exposure = 0.15f;
                    Settings.Contrast = 10f; Settings.Saturation = 10f; Settings.Vignette = 0.15f;
                    Settings.GodRays = GodRays.Normal;
                    break;
                case Preset.RTX:
                    // Only RTX uses UltraGI AO and Strong bloom and turns Glare, LensDirt and
                    // Chroma on.
                    Settings.ResMode = ResMode.Auto; Settings.Resolution = 1.5f; Settings.MinResolution = 1.0f;
                    Settings.Msaa = Msaa.X4; Settings.Shadows = Quality4.Ultra;
                    Settings.Ao = AoMode.UltraGI; Settings.Ssr = Reflections.High;
                    Settings.Textures = TexMode.UltraSharp; Settings.Detail = Detail.Ultra;
                    Settings.Bloom = BloomMode.Strong; Settings.BloomQuality = Quality4.Ultra;
                    Settings.LensFlare = true; Settings.Glare = true; Settings.LensDirt = true;
                    Settings.Tonemap = ToneMap.ACES; Settings.Exposure = 0.2f;
                    Settings.Contrast = 12f; Settings.Saturation = 12f; Settings.Vignette = 0.2f;
                    Settings.Chroma = 0.06f; Settings.GodRays = GodRays.Strong;
                    break;
            }
        }
        finally { Applying = false; }
        // This runs after the finally has cleared Applying, so this setter's Touch saves and
        // raises Changed once for the whole preset. If a setter above throws, this line is skipped
        // and the stored preset stays as it was.
        Settings.Preset = p;
    }
}
