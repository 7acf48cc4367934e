/*
 * Tests that Graphics settings write to the URP pipeline asset and to QualitySettings, and that
 * they leave game values alone where the setting is Game and hand everything back when the mod is
 * switched off. Commands go through Mod.Run, which returns the status text that some asserts
 * search. Mod.Asset is whichever pipeline asset is current, and the "frame" and "quality" commands
 * imitate frame times and the game's own switch of quality level.
 */
using UnityEngine;
using Xunit;

namespace BetterLab.Tests;

public class GraphicsTests
{
    [Fact]
    public void TheGraphicsPageReachesThePipelineAssetAndTheQualitySettings()
    {
        Mod.Defaults();
        Mod.Run("Graphics/Resolution mode Fixed", "Graphics/Resolution (max) 1.3", "Graphics/Anti-aliasing (MSAA) X8", "Graphics/Shadows High",
            "Graphics/Reflections (SSR) High", "Graphics/Sharpen (FSR, test) 0.5", "Graphics/Detail distance Far");
        var a = Mod.Asset;
        // Shadows High sets a distance of 100 with 4 cascades and a 4096 shadow map. SSR High
        // enables SSR with 64 steps, and a sharpness of 0.5 selects FSR with the override on.
        Assert.Equal("1.3 8 100 4 _4096 True 64 FSR True 0.5", Mod.Show(a.renderScale, a.msaaSampleCount, a.shadowDistance,
            a.m_ShadowCascadeCount, a.m_MainLightShadowmapResolution, a.m_EnableSSR, a.m_MaxSsrSteps, a.m_UpscalingFilter, a.m_FsrOverrideSharpness, a.m_FsrSharpness));
        Assert.Equal(3f, QualitySettings.lodBias);

        Mod.Run("Graphics/Resolution mode Game", "Graphics/Detail distance Game", "Graphics/Sharpen (FSR, test) 0", "Graphics/Textures Game");
        // Putting the settings back to Game gives scale 1, the Auto filter, a LOD bias of 1.5 and
        // anisotropic Enable; a sharpness of 0 also turns the filter back to Auto.
        Assert.Equal("1 Auto 1.5 Enable", Mod.Show(a.renderScale, a.m_UpscalingFilter, QualitySettings.lodBias, QualitySettings.anisotropicFiltering));
    }

    [Fact]
    public void ASettingLeftAtGameKeepsTheGamesOwnChangeAndAnOverrideCatchesARebuild()
    {
        Mod.Defaults();
        // A game write to a setting left at Game survives the next update.
        Mod.Asset.msaaSampleCount = 8;
        Mod.Run("wait 2");
        Assert.Equal(8, Mod.Asset.msaaSampleCount);
        Mod.Run("Graphics/Anti-aliasing (MSAA) X2");
        // Once MSAA is overridden, the same game write is replaced with 2 within two seconds.
        Mod.Asset.msaaSampleCount = 8;
        Mod.Run("wait 2");
        Assert.Equal(2, Mod.Asset.msaaSampleCount);
        Mod.Run("BetterLab On/Off false");
        // Off returns 4, not the 8 the game wrote earlier.
        Assert.Equal(4, Mod.Asset.msaaSampleCount);
    }

    [Fact]
    public void SharpTexturesBiasEveryMipMappedTextureButLightmapsAndGamePutsThemBack()
    {
        Mod.Defaults();
        var shown = Mod.Run("Graphics/Textures UltraSharp");
        // Two textures get bias -0.6 and anisotropy 16, while the lightmap and the UI font keep 0
        // and 1.
        Assert.Contains("textures UltraSharp: 2 set (mip bias -0.6)", shown);
        foreach (var name in new[] { "Wall_Albedo", "Floor_Normal" })
            Assert.Equal((-0.6f, 16), (Mod.Find<Texture2D>(name).mipMapBias, Mod.Find<Texture2D>(name).anisoLevel));
        foreach (var name in new[] { "Lightmap-0_comp_light", "UI_Font" })
            Assert.Equal((0f, 1), (Mod.Find<Texture2D>(name).mipMapBias, Mod.Find<Texture2D>(name).anisoLevel));

        shown = Mod.Run("Graphics/Textures Game");
        // Game restores the two changed textures to bias 0 and anisotropy 1.
        Assert.Contains("textures Game: 0 set (mip bias 0), 2 restored", shown);
        Assert.Equal((0f, 1), (Mod.Find<Texture2D>("Wall_Albedo").mipMapBias, Mod.Find<Texture2D>("Wall_Albedo").anisoLevel));
    }

    [Fact]
    public void AutoResolutionStepsDownUnderSlowFramesAndBackUpWithinItsRange()
    {
        Mod.Defaults();
        // Slow frames lower the scale one step at a time, first to 1.00 and then to 0.80.
        var shown = Mod.Run("frame 16", "wait 12");
        Assert.Contains("auto resolution -> 1.00 (late frames 100 %", shown);
        Assert.Contains("auto resolution -> 0.80", shown);
        Assert.Equal(0.8f, Mod.Asset.renderScale, 3);

        // Up again, but below the scale where trouble started until a minute after the last drop.
        Mod.Run("frame 8", "wait 20");
        // Fast frames raise the scale only to 0.85 within the first minute after the last drop.
        Assert.Equal(0.85f, Mod.Asset.renderScale, 3);
        shown = Mod.Run("wait 70");
        // After that minute has passed, the headroom step reaches the maximum of 1.1.
        Assert.Contains("auto resolution -> 1.10 (headroom)", shown);
        Assert.Equal(1.1f, Mod.Asset.renderScale, 3);

        // A minimum above the maximum is held at the maximum.
        Mod.Run("Graphics/Auto: min resolution 1.5", "frame 16", "wait 6");
        Assert.Equal(1.1f, Mod.Asset.renderScale, 3);

        Mod.Run("Graphics/Resolution mode Fixed", "frame 16", "wait 6");
        // Fixed mode stops the automatic steps completely, and the scale stays where it was.
        Assert.DoesNotContain("auto resolution", Mod.Run("wait 6"));
        Assert.Equal(1.1f, Mod.Asset.renderScale, 3);
    }

    [Fact]
    public void TheGamesQualitySwitchIsCapturedAndSetAndOffPutsEveryAssetBack()
    {
        Mod.Defaults();
        var high = Mod.Asset;
        Mod.Run("Graphics/Resolution mode Fixed", "Graphics/Shadows Ultra");
        // The "quality" command swaps in a different asset, and the mod detects the swap and
        // writes to the new asset.
        var shown = Mod.Run("quality", "wait 2");
        Assert.Contains("the game switched its pipeline asset", shown);
        var low = Mod.Asset;
        Assert.NotSame(high, low);
        // The new asset gets the current settings: a fixed scale of 1.1 and a shadow distance of
        // 150 for Ultra.
        Assert.Equal("1.1 150", Mod.Show(low.renderScale, low.shadowDistance));

        Mod.Run("BetterLab On/Off false");
        // Off restores both assets to their own earlier values: 0.8 and 40 for the low asset, 1
        // and 80 for the high one.
        Assert.Equal("0.8 40 1 80", Mod.Show(low.renderScale, low.shadowDistance, high.renderScale, high.shadowDistance));
        Mod.Run("quality", "wait 2");
    }
}
