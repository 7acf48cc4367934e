/*
 * Checks how settings are saved, read back and switched between presets. Some tests drive the
 * shared game through Mod.Run and read Settings directly. Others start fresh example processes
 * that read and write the same preferences file, so a value the first process saves shows up in
 * the next one's menu widgets.
 */
using BoneLib.BoneMenu;
using Xunit;

namespace BetterLab.Tests;

public class SettingsTests
{
    [Fact]
    public void AChangeFromTheMenuIsSavedAtOnceAndTheNextStartBeginsWithIt()
    {
        // Removing the file makes the first example start from every default, so only the three
        // commands below can put values in it.
        File.Delete(Mod.Prefs);
        Mod.Example("Preset Ultra", "Graphics/Shadows High", "Effects/Contrast 14");
        var saved = File.ReadAllText(Mod.Prefs);
        // Choosing Ultra and then changing Shadows leaves the saved preset as Custom. Tonemapping
        // was never touched, so the ACES that Ultra set is still written out.
        Assert.Contains("Preset = \"Custom\"", saved);
        Assert.Contains("Shadows = \"High\"", saved);
        Assert.Contains("Contrast = 14", saved);
        Assert.Contains("Tonemapping = \"ACES\"", saved);

        // One press from where each widget starts: High goes on to Ultra, 14 to 16.
        var next = Mod.Example("Graphics/Shadows", "Effects/Contrast", "Effects/Tonemapping");
        // This second process only reads the file, so its ready line already reports Custom before
        // any press.
        Assert.Contains("BetterLab ready: ON, preset Custom", next);
        Assert.Contains("menu Graphics/Shadows: Ultra", next);
        Assert.Contains("menu Effects/Contrast: 16", next);
        Assert.Contains("menu Effects/Tonemapping: Off", next);
    }

    [Fact]
    public void AHandEditedNumberReadsBackClampedAndANameThatIsNoMemberAsTheDefault()
    {
        // The file holds a preset name that is no member, a fixed resolution above its range, and
        // a word where Contrast expects a number.
        File.WriteAllText(Mod.Prefs, "[BetterLab]\nPreset = \"Ultimate\"\nResolutionMode = \"Fixed\"\nResolution = 3\nContrast = \"high\"\n");
        var shown = Mod.Example("wait 1", "Show stats", "Effects/Contrast");
        // The unknown preset reads as Balanced, and Resolution 3 is clamped to a render scale of
        // 2.00. Contrast falls back to Balanced's 5, so one press shows 7, the same step of 2 that
        // took 14 to 16.
        Assert.Contains("BetterLab: ON, preset Balanced;", shown);
        Assert.Contains("render scale 2.00", shown);
        Assert.Contains("menu Effects/Contrast: 7", shown);
    }

    [Fact]
    public void APresetWritesExactlyItsValuesMovesTheWidgetsAndReapplyRestoresIt()
    {
        Mod.Defaults();
        // These two effects are set away from Ultra's values first, so the checks below prove that
        // the preset overwrites them: Chroma goes back to 0 and Glare to false.
        Mod.Run("Effects/Chromatic aberration 0.1", "Effects/Glare streaks true");
        var shown = Mod.Run("Preset Ultra");
        Assert.Contains("[Notification] BetterLab: Preset Ultra: max quality: supersampling, ultra shadows, long detail distance, lens flares", shown);
        Assert.Contains("textures UltraSharp:", shown);
        Assert.Equal((Preset.Ultra, ResMode.Auto, 1.4f, 1.0f, Msaa.X4, Quality4.Ultra, AoMode.High, Reflections.High, TexMode.UltraSharp, Detail.Ultra),
            (Settings.Preset, Settings.ResMode, Settings.Resolution, Settings.MinResolution, Settings.Msaa, Settings.Shadows, Settings.Ao, Settings.Ssr, Settings.Textures, Settings.Detail));
        Assert.Equal((BloomMode.Normal, Quality4.Ultra, true, false, false, ToneMap.ACES, 0.15f, 10f, 10f, 0f, 0.15f, 0f, 0f, GodRays.Normal),
            (Settings.Bloom, Settings.BloomQuality, Settings.LensFlare, Settings.Glare, Settings.LensDirt, Settings.Tonemap, Settings.Exposure,
             Settings.Contrast, Settings.Saturation, Settings.Temperature, Settings.Vignette, Settings.Chroma, Settings.Grain, Settings.GodRays));
        // The menu widgets must move along with Settings, not just the stored values.
        Assert.Equal(1.4f, Mod.Menu<FloatElement>("Graphics/Resolution (max)").Value);
        Assert.Equal(ToneMap.ACES, Mod.Menu<EnumElement>("Effects/Tonemapping").Value);
        Assert.False(Mod.Menu<BoolElement>("Effects/Glare streaks").Value);

        // Changing Shadows by hand switches the preset to Custom. Reapply then brings back
        // Balanced's whole set: shadows Game, textures AF16, contrast 5, with the Shadows widget
        // following.
        Mod.Run("Graphics/Shadows Low");
        shown = Mod.Run("Reapply preset");
        Assert.Contains("Preset Balanced restored", shown);
        Assert.Contains("textures AF16:", shown);
        Assert.Equal((Preset.Balanced, Quality4.Game, TexMode.AF16, 5f), (Settings.Preset, Settings.Shadows, Settings.Textures, Settings.Contrast));
        Assert.Equal(Quality4.Game, Mod.Menu<EnumElement>("Graphics/Shadows").Value);
    }

    [Fact]
    public void GraphicsAndEffectsSwitchToCustomWeatherNeverDoesAndChoosingCustomKeepsTheValues()
    {
        Mod.Defaults();
        // Weather type, intensity, volume and lightning all change here, yet the preset stays
        // Balanced.
        Mod.Run("Weather Snow", "Weather intensity 1.5", "Weather options/Weather volume 0.5", "Weather options/Lightning (storm) false");
        Assert.Equal(Preset.Balanced, Settings.Preset);
        // A Graphics change such as detail distance does switch the preset to Custom.
        Mod.Run("Graphics/Detail distance Far");
        Assert.Equal(Preset.Custom, Settings.Preset);
        Mod.Run("Effects/Contrast 9");

        var preset = Mod.Menu<EnumElement>("Preset");
        // One press moves the widget from RTX on to Custom. Choosing Custom leaves the hand-set
        // contrast 9 and Far detail as they were, and saturation keeps Balanced's 5.
        preset.Value = Preset.RTX;
        preset.Press();
        Assert.Equal(Preset.Custom, preset.Value);
        Assert.Equal((9f, Detail.Far, 5f), (Settings.Contrast, Settings.Detail, Settings.Saturation));
    }
}
