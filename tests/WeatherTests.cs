/*
 * Checks the weather system against the live scene. It covers how the asset bundle is extracted,
 * how each weather blends fog, sun, sky, grade and particles over about five seconds, and how they
 * return to the level's own. Each blending test first calls Mod.Defaults, so it starts from Level
 * weather on a fresh level, then waits in game time before reading values.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace BetterLab.Tests;

public class WeatherTests
{
    private static GameObject RainGo => Mod.Find<GameObject>("BetterLab Rain");
    private static ParticleSystem Rain => RainGo.transform.Find("Drops").GetComponent<ParticleSystem>();
    /// <summary>
    /// Single fails if no loop or more than one loop plays that clip, so each weather sound is
    /// expected exactly once.
    /// </summary>
    private static AudioSource Loop(string clip) => Mod.All<AudioSource>().Single(s => s.clip?.name == clip);

    [Fact]
    public void TheBundleIsExtractedUnderItsHashOnceAndOlderOnesGo()
    {
        var dir = Path.Combine(Mod.UserData, "BetterLab");
        // The folder is emptied and seeded with one bundle file in the older naming form. After a
        // fresh start, only the newly extracted file, named by a 12-digit hex hash, may remain.
        Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "betterlab_0123456789AB.bundle"), "an older build");
        var shown = Mod.Example();
        Assert.Contains("BetterLab assets loaded (0 KB): SkyDome, Rain, Snow, bl_rain, bl_rain_heavy, bl_wind, bl_thunder_close, bl_thunder_mid, bl_thunder_far, LensDirt", shown);
        Assert.Contains("weather objects ready (rain 4000/s, snow 1100/s)", Mod.StartLog);
        var file = Assert.Single(Directory.GetFiles(dir));
        Assert.Matches("betterlab_[0-9A-F]{12}.bundle$", file);
    }

    [Fact]
    public void AWeatherBlendsIntoItsLookAndLevelBlendsBackToTheLevelsOwn()
    {
        Mod.Defaults();
        Mod.Run("Weather Rain", "wait 5");
        var sun = Mod.Find<Light>("Sun");
        var dome = Mod.Find<GameObject>("BetterLab SkyDome");
        var cube = Mod.Find<Cubemap>("BetterLab Sky Cube");
        // After five seconds the Rain look is fully in: exponential-squared fog at 0.01, sun
        // dimmed to 0.375, and the sky dome shown at alpha 0.98.
        Assert.Equal("ExponentialSquared 0.01 RGBA(0.500, 0.520, 0.560, 1.000) 0.375 True 0.98", Mod.Show(RenderSettings.fogMode, RenderSettings.fogDensity,
            RenderSettings.fogColor, sun.intensity, dome.activeSelf, dome.GetComponent<MeshRenderer>().sharedMaterial.GetFloat("_SkyAlpha")));
        Assert.NotEqual(default, cube.GetPixel(CubemapFace.PositiveY, 0, 0));
        Assert.Equal("-0.25 70 True", Mod.Show(Mod.Stack<ColorAdjustments, float>(c => c.postExposure), Mod.Stack<Volumetrics, float>(c => c.FogViewDistance),
            RainGo.activeSelf));
        // Rain emits 0.6 × intensity × 4000 per second, here 2400. The emitter sits 12 m above the
        // player's 1.7 m eye point, at (0, 13.7, 0).
        Assert.Equal(0.6f * 4000f, Rain.emissionRate, 1f);
        Assert.Equal(Player(12f), RainGo.transform.position);

        Mod.Run("Weather Snow", "level", "wait 4");
        // Snow survives a level reload: its fog and flakes are back four seconds later, and rain
        // emits nothing.
        Assert.Equal("0.012 0 1100", Mod.Show(RenderSettings.fogDensity, Rain.emissionRate, Mod.Find<GameObject>("BetterLab Snow").transform.Find("Flakes").GetComponent<ParticleSystem>().emissionRate));

        Mod.Run("Weather Level", "wait 6");
        Assert.Equal("0.002 RGBA(0.620, 0.700, 0.780, 1.000) 1.5 False False", Mod.Show(RenderSettings.fogDensity, RenderSettings.fogColor,
            Mod.Find<Light>("Sun").intensity, dome.activeSelf, RainGo.activeSelf));

        // A level's own linear fog comes back when a fog-free weather follows a foggy one.
        Mod.Run("level");
        // This simulates a level whose own fog is linear. Going from Fog to Sunny must hand back
        // that mode, not leave exponential fog behind.
        RenderSettings.fogMode = FogMode.Linear;
        Mod.Run("wait 4", "Weather Fog", "wait 6", "Weather Sunny", "wait 6");
        Assert.Equal("Linear 0.002 RGBA(0.620, 0.700, 0.780, 1.000)", Mod.Show(RenderSettings.fogMode, RenderSettings.fogDensity, RenderSettings.fogColor));
    }

    private static Vector3 Player(float up) => new(0f, 1.7f + up, 0f);

    [Fact]
    public void TurningTheModOffPutsTheLevelsFogAndSunBackAtOnce()
    {
        Mod.Defaults();
        // No wait follows the switch-off, so fog and sun must already be the level's own.
        Mod.Run("Weather Sunset", "wait 6", "BetterLab On/Off false");
        Assert.Equal("0.002 RGBA(0.620, 0.700, 0.780, 1.000) 1.5 RGBA(1.000, 0.950, 0.880, 1.000)",
            Mod.Show(RenderSettings.fogDensity, RenderSettings.fogColor, Mod.Find<Light>("Sun").intensity, Mod.Find<Light>("Sun").color));
    }

    [Fact]
    public void RainLoopsCrossFadeByTheRainAndThunderFollowsLightningByDistanceOver343()
    {
        Mod.Defaults();
        Mod.Run("Weather Storm", "wait 6");
        Assert.Equal("0.007 0.792 0.504", Mod.Show(Loop("bl_rain").volume, Loop("bl_rain_heavy").volume, Loop("bl_wind").volume));

        string shown = "";
        while (!shown.Contains("lightning")) shown = Mod.Run("wait 0.01");
        float strikeAt = Time.time, distance = float.Parse(System.Text.RegularExpressions.Regex.Match(shown, @"lightning (\d+) m away").Groups[1].Value);
        float exposure = Mod.Stack<ColorAdjustments, float>(c => c.postExposure);
        Mod.Run("wait 0.05");
        Assert.True(Mod.Find<Light>("Lightning Light").enabled);
        Assert.True(Mod.Stack<ColorAdjustments, float>(c => c.postExposure) > exposure + 0.1f);
        // Thunder is due after distance ÷ 343 seconds. For a strike 686 m away, it lands 2 s after
        // the flash.
        float due = strikeAt + distance / 343f;
        Mod.Run(FormattableString.Invariant($"wait {due - Time.time + 0.1f}"));
        Assert.Contains(Mod.Find<AudioSource>("Thunder").oneShots, s => Math.Abs(s.at - due) < 0.02f);

        Mod.Run("Weather options/Weather sounds false", "wait 1");
        Assert.All(new[] { "bl_rain", "bl_rain_heavy", "bl_wind" }, c => Assert.False(Loop(c).isPlaying));
        // With lightning off, forty seconds pass without a single strike being printed.
        Assert.DoesNotContain("lightning", Mod.Run("Weather options/Lightning (storm) false", "wait 40"));
    }

    [Fact]
    public void IntensityScalesFogAndRainFullyAndTheGradeUpToItsCap()
    {
        Mod.Defaults();
        Mod.Run("Weather Rain", "Weather intensity 1.5", "wait 6");
        // Fog moves from the level's 0.002 toward Rain's 0.01 by the full intensity: 0.002 + 0.008
        // × 1.5 = 0.014, and at 0.5 it is 0.006. Exposure stays at -0.25 above intensity 1.
        Assert.Equal("0.014 -0.25", Mod.Show(RenderSettings.fogDensity, Mod.Stack<ColorAdjustments, float>(c => c.postExposure)));
        Assert.Equal(0.9f * 4000f, Rain.emissionRate, 1f);
        Mod.Run("Weather intensity 0.5", "wait 6");
        Assert.Equal("0.006 -0.025", Mod.Show(RenderSettings.fogDensity, Mod.Stack<ColorAdjustments, float>(c => c.postExposure)));
        Assert.Equal(0.3f * 4000f, Rain.emissionRate, 1f);
    }

    [Fact]
    public void TheBlendEasesInOverFiveSeconds()
    {
        Mod.Defaults();
        Mod.Run("Weather Fog", "wait 1.25");
        // A quarter of the way through the five seconds, only 0.1575 of the change has been
        // applied (0.0064). At the halfway point it is exactly half, 0.016, and at five seconds it
        // is the full 0.030.
        Assert.Equal(0.002f + (0.030f - 0.002f) * 0.1575f, RenderSettings.fogDensity, 0.0003f);
        Mod.Run("wait 1.25");
        Assert.Equal(0.016f, RenderSettings.fogDensity, 0.0003f);
        Mod.Run("wait 2.5");
        Assert.Equal(0.030f, RenderSettings.fogDensity, 0.00001f);
    }
}
