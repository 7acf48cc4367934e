/*
 * Tests that each Effects setting reaches the post-processing volume stack and the status text,
 * and how those settings combine with the level's own effect values. Every test first resets
 * through Mod.Defaults, then drives the mod with text commands through Mod.Run and reads the
 * blended stack back through Mod.Stack. Mod.Show joins values with spaces so that several can be
 * checked in one string. Game.Set writes a level effect directly, which lets a test control the
 * value a grade builds on.
 */
using GameHost;
using Il2CppHorizonBasedAmbientOcclusion.Universal;
using Il2CppMK.Glow.URP;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace BetterLab.Tests;

public class EffectsTests
{
    [Fact]
    public void EachEffectShowsInTheVolumeAndInThePostDescription()
    {
        Mod.Defaults();
        // UltraGI is set from the Graphics page, but it shows here as the HBAO intensity, colour
        // bleeding and saturation values in the stack.
        Mod.Run("Effects/Bloom Strong", "Effects/Bloom quality High", "Effects/Lens flare true", "Effects/Glare streaks true", "Effects/Lens dirt true",
            "Effects/God rays Strong", "Effects/Tonemapping ACES", "Effects/Exposure 0.5", "Effects/Contrast 21", "Effects/Saturation -11",
            "Effects/Temperature 10", "Effects/Vignette 0.3", "Effects/Chromatic aberration 0.2", "Effects/Film grain 0.3", "Graphics/Ambient occlusion UltraGI");
        // Bloom Strong reads back as intensity 4.5, and UltraGI reads back as HBAO intensity 2.2
        // with saturation 1.6; lens dirt is checked only as a texture being present.
        Assert.Equal("4.5 High True True True True 2.2 True 1.6 ACES", Mod.Show(Mod.Stack<MKGlow, float>(c => c.bloomIntensity),
            Mod.Stack<MKGlow, Il2CppMK.Glow.Quality>(c => c.quality), Mod.Stack<MKGlow, bool>(c => c.allowLensFlare), Mod.Stack<MKGlow, bool>(c => c.allowGlare),
            Mod.Stack<MKGlow, bool>(c => c.allowLensSurface), Mod.Stack<MKGlow, UnityEngine.Texture>(c => c.lensSurfaceDirtTexture) != null,
            Mod.Stack<HBAO, float>(c => c.intensity), Mod.Stack<HBAO, bool>(c => c.colorBleedingEnabled), Mod.Stack<HBAO, float>(c => c.saturation),
            Mod.Stack<Tonemapping, TonemappingMode>(c => c.mode)));
        // Grades are offsets on the level's values: contrast 21 becomes 31 over the level's 10,
        // saturation -11 becomes -6 over 5, and exposure 0.5 becomes 0.7. Vignette, aberration and
        // grain show as set, and God rays Strong reads back as a fog distance of 80 with a light
        // multiplier of 1.5.
        Assert.Equal("0.7 31 -6 10 0.3 0.2 0.3 80 1.5", Mod.Show(Mod.Stack<ColorAdjustments, float>(c => c.postExposure),
            Mod.Stack<ColorAdjustments, float>(c => c.contrast), Mod.Stack<ColorAdjustments, float>(c => c.saturation), Mod.Stack<WhiteBalance, float>(c => c.temperature),
            Mod.Stack<Vignette, float>(c => c.intensity), Mod.Stack<ChromaticAberration, float>(c => c.intensity), Mod.Stack<FilmGrain, float>(c => c.intensity),
            Mod.Stack<Volumetrics, float>(c => c.FogViewDistance), Mod.Stack<Volumetrics, float>(c => c.GlobalStaticLightMultiplier)));

        // The status line appears only after a level loads and some time passes, so the test runs
        // "level" followed by a wait.
        var status = Mod.Run("level", "wait 4");
        Assert.Contains("post: volume layer PostProcessing (6), priority 100; stack: MKGlow 4.5 qHigh flare True glare True; HBAO 2.2 Highest LitAO bleed True; " +
            "tonemap ACES; volumetric fog 80 m, light x1.50", status);
    }

    [Fact]
    public void OffHandsEveryParameterBackToTheLevel()
    {
        Mod.Defaults();
        // Off settings are mixed with overrides here, so that Off on BetterLab must clear both
        // kinds.
        Mod.Run("Effects/Bloom Off", "Effects/God rays Off", "Effects/Tonemapping ACES", "Graphics/Ambient occlusion High", "Effects/Film grain 0.5");
        // With God rays Off, the stack shows the level's own fog distance of 200.
        Assert.Equal(200f, Mod.Stack<Volumetrics, float>(c => c.FogViewDistance));
        Mod.Run("Weather Fog", "wait 6");
        // Weather Fog changes the level, and after the wait the stack follows it to 20; Bloom Off
        // gives intensity 0.
        Assert.Equal("0 20", Mod.Show(Mod.Stack<MKGlow, float>(c => c.bloomIntensity), Mod.Stack<Volumetrics, float>(c => c.FogViewDistance)));

        Mod.Run("BetterLab On/Off false");
        // Reads every public field of every component in the mod's profile through reflection and
        // counts the VolumeParameters still marked as overridden, so any parameter left overridden
        // fails the test.
        var overridden = Mod.Ours.sharedProfile.components.SelectMany(c => c.GetType().GetFields().Select(f => f.GetValue(c)))
            .OfType<VolumeParameter>().Count(p => p.overrideState);
        Assert.Equal(0, overridden);
        // Once the mod is off, the stack shows only level values: bloom 2, fog 200, contrast 10
        // and tonemapping None.
        Assert.Equal("2 200 10 None", Mod.Show(Mod.Stack<MKGlow, float>(c => c.bloomIntensity), Mod.Stack<Volumetrics, float>(c => c.FogViewDistance),
            Mod.Stack<ColorAdjustments, float>(c => c.contrast), Mod.Stack<Tonemapping, TonemappingMode>(c => c.mode)));
    }

    [Fact]
    public void AGradeIsTheLevelsValuePlusTheOffsetWithinItsClampsAndTheLevelsVignetteIsAFloor()
    {
        Mod.Defaults();
        // The level's contrast is raised to 90, so that the +21 offset would pass the upper clamp.
        Game.Set(Mod.LevelEffect<ColorAdjustments>().contrast, 90f);
        Game.Set(Mod.LevelEffect<Vignette>().intensity, 0.4f);
        Game.Set(Mod.LevelEffect<Volumetrics>().FogViewDistance, 50f);
        Mod.Run("Effects/Contrast 21", "Effects/Saturation 13", "Effects/God rays Normal");
        // 90 + 21 is held at 100, and 5 + 13 gives 18. The vignette stays at the level's 0.4,
        // above the requested 0.3. With the level fog at 50, God rays Normal reads 40.
        Assert.Equal("100 18 0.4 40", Mod.Show(Mod.Stack<ColorAdjustments, float>(c => c.contrast), Mod.Stack<ColorAdjustments, float>(c => c.saturation),
            Mod.Stack<Vignette, float>(c => c.intensity), Mod.Stack<Volumetrics, float>(c => c.FogViewDistance)));

        // With the level fog at 1000, God rays Normal reads 150, so the result does not simply
        // follow the level value.
        Game.Set(Mod.LevelEffect<Volumetrics>().FogViewDistance, 1000f);
        Mod.Run("Effects/Vignette 0.5");
        // A vignette above the level's floor is used as set.
        Assert.Equal("0.5 150", Mod.Show(Mod.Stack<Vignette, float>(c => c.intensity), Mod.Stack<Volumetrics, float>(c => c.FogViewDistance)));
    }

    [Fact]
    public void GameLeavesTheLevelsOwnValue()
    {
        Mod.Defaults();
        // Each value written here is one that a Game setting must leave unchanged.
        Game.Set(Mod.LevelEffect<Tonemapping>().mode, TonemappingMode.Neutral);
        Game.Set(Mod.LevelEffect<MKGlow>().quality, Il2CppMK.Glow.Quality.Low);
        Game.Set(Mod.LevelEffect<HBAO>().intensity, 0.9f);
        Mod.Run("Effects/Bloom quality Game", "Effects/Bloom Game", "Effects/God rays Game", "wait 1");
        // Every Game setting keeps the level's value: tonemapping Neutral, quality Low and HBAO
        // 0.9. Bloom stays at the level's 2 and fog at 200, and the HBAO mode and normals stay at
        // Normal and Reconstruct4Samples.
        Assert.Equal("Neutral Low 2 0.9 Normal Reconstruct4Samples 200", Mod.Show(Mod.Stack<Tonemapping, TonemappingMode>(c => c.mode),
            Mod.Stack<MKGlow, Il2CppMK.Glow.Quality>(c => c.quality), Mod.Stack<MKGlow, float>(c => c.bloomIntensity), Mod.Stack<HBAO, float>(c => c.intensity),
            Mod.Stack<HBAO, HBAO.Mode>(c => c.mode), Mod.Stack<HBAO, HBAO.PerPixelNormals>(c => c.perPixelNormals), Mod.Stack<Volumetrics, float>(c => c.FogViewDistance)));
    }
}
