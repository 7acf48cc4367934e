/*
 * Checks that the first load ends with the Balanced defaults applied, both in the console lines
 * and in the live render settings.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace BetterLab.Tests;

public class StartTests
{
    [Fact]
    public void LoadingTheModAndALevelEndsReadyWithTheDefaultsApplied()
    {
        Assert.Contains("BetterLab ready: ON, preset Balanced, weather Level", Mod.StartLog);
        Assert.Contains("BetterLab status: ON, preset Balanced", Mod.StartLog);

        // Balanced gives a render scale of 1.1 and forced anisotropic filtering. The stack's
        // contrast is checked against 10 + 5.
        Mod.Defaults();
        Assert.Equal(1.1f, Mod.Asset.renderScale, 3);
        Assert.Equal(AnisotropicFiltering.ForceEnable, QualitySettings.anisotropicFiltering);
        Assert.Equal(10f + 5f, Mod.Stack<ColorAdjustments, float>(c => c.contrast));
    }

    [Fact]
    public void ShowStatsNotifiesOnOffThePresetTheRenderScaleAndTheWeather()
    {
        Mod.Defaults();
        var shown = Mod.Run("Show stats");
        // The pattern allows any text between the parts, so only their order and these values are
        // fixed.
        Assert.Matches(@"\[Notification\] BetterLab: ON, preset Balanced; .*render scale 1\.10 .*; weather Level", shown);
    }
}
