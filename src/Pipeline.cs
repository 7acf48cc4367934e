/*
 * Pushes the user's graphics choices onto the current URP pipeline asset and Unity quality
 * settings, and can put the game's own values back. Snapshots of the game's values are held per
 * asset in origs, keyed by native pointer, and O picks the one for the current asset. Apply either
 * overrides each group from Settings or, when the mod is off or a setting is Game, writes the
 * snapshot back. Texture mip bias and anisotropy are handled separately per texture, with their
 * first-seen values kept in texOrig. RestoreAll resets every snapshotted asset and then reruns
 * both paths; Describe builds a one-line diagnostic.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace BetterLab;

public static partial class Pipeline
{
    private static UniversalRenderPipelineAsset asset;
    /// <summary>
    /// Keyed by the asset's native pointer, so lookups match the underlying object rather than a
    /// particular managed wrapper.
    /// </summary>
    private static readonly Dictionary<IntPtr, Orig> origs = new();
    private static AnisotropicFiltering origAniso;
    /// <summary>
    /// -1 means no LOD bias captured yet; Apply's lod &gt; 0 check then keeps it from ever being
    /// written.
    /// </summary>
    private static float origLodBias = -1f;
    private static float appliedLod = -1f;
    /// <summary>
    /// -1 never equals a cast AnisotropicFiltering value, so the first Apply pass always writes.
    /// </summary>
    private static int appliedAniso = -1;
    /// <summary>
    /// Holds the bias and aniso level each texture had before this class first changed it; cleared
    /// once written back.
    /// </summary>
    private static readonly Dictionary<IntPtr, (Texture2D tex, float bias, int aniso)> texOrig = new();
    /// <summary>
    /// Starts at Game, so unforced ApplyTextures calls return at once until a non-Game mode is
    /// chosen.
    /// </summary>
    private static TexMode texApplied = TexMode.Game;
    private static bool qualityCaptured;

    public static UniversalRenderPipelineAsset Asset => asset;
    public static string AssetName => asset != null ? asset.name : "none";
    /// <summary>
    /// Null when there is no asset or no snapshot for it; Apply then returns and GameRenderScale
    /// falls back to 1.
    /// </summary>
    private static Orig O => asset != null && origs.TryGetValue(asset.Pointer, out var o) ? o : null;

    public static float GameRenderScale => O?.renderScale ?? 1f;

    public static void SetRenderScale(float s)
    {
        // The 0.004 tolerance skips writes for tiny differences, such as 0.750 against 0.752.
        if (asset != null && Mathf.Abs(asset.renderScale - s) > 0.004f) asset.renderScale = s;
    }

    public static void Apply(bool restoreGame = true)
    {
        // Refresh runs first so asset and O refer to the asset in use now.
        Refresh();
        var o = O;
        // Returning here also skips the LOD and anisotropy block below.
        if (asset == null || o == null) return;
        bool on = Settings.Enabled;
        try
        {
            // With restoreGame false, Game mode leaves the current scale alone; modes other than
            // Game and Fixed never change it here.
            if (!on || Settings.ResMode == ResMode.Game)
            {
                if (restoreGame) SetRenderScale(o.renderScale);
            }
            else if (Settings.ResMode == ResMode.Fixed)
            {
                SetRenderScale(Settings.Resolution);
            }

            // Msaa.Game and any unmapped value fall back to the snapshot sample count.
            int msaa = on ? Settings.Msaa switch
            {
                Msaa.Off => 1,
                Msaa.X2 => 2,
                Msaa.X4 => 4,
                Msaa.X8 => 8,
                _ => o.msaa
            } : o.msaa;
            // On a non-restoring pass only an explicit user count is written, so a count chosen by
            // the game is left in place.
            if (asset.msaaSampleCount != msaa && (restoreGame || (on && Settings.Msaa != Msaa.Game)))
                asset.msaaSampleCount = msaa;

            // Presets climb in distance, cascades and map size; High gives 100 m, 4 cascades,
            // border 0.0667, 4096 maps and 8 lights per object.
            var q = on ? Settings.Shadows : Quality4.Game;
            switch (q)
            {
                case Quality4.Low: SetShadows(30f, 2, 0.1f, ShadowResolution._1024, ShadowResolution._1024, 4, true); break;
                case Quality4.Medium: SetShadows(50f, 3, 0.1f, ShadowResolution._2048, ShadowResolution._2048, 6, true); break;
                case Quality4.High: SetShadows(100f, 4, 0.0667f, ShadowResolution._4096, ShadowResolution._4096, 8, true); break;
                case Quality4.Ultra: SetShadows(150f, 4, 0.05f, ShadowResolution._4096, ShadowResolution._4096, 8, true); break;
                default:
                    // The whole shadow snapshot is written back only when restoreGame is set.
                    if (restoreGame) SetShadows(o.shadowDistance, o.cascades, o.cascadeBorder,
                        o.mainShadowRes, o.addShadowRes, o.lightsPerObject, o.soft);
                    break;
            }

            // On marches 35 steps with hit radius 0.025; High marches 64 steps with 0.02.
            var r = on ? Settings.Ssr : Reflections.Game;
            switch (r)
            {
                case Reflections.Off: asset.m_EnableSSR = false; break;
                case Reflections.On:
                    asset.m_EnableSSR = true;
                    asset.m_MaxSsrSteps = 35;
                    asset.m_SsrMinMip = 0;
                    asset.m_SsrHitRadius = 0.025f;
                    break;
                case Reflections.High:
                    asset.m_EnableSSR = true;
                    asset.m_MaxSsrSteps = 64;
                    asset.m_SsrMinMip = 0;
                    asset.m_SsrHitRadius = 0.02f;
                    break;
                default:
                    if (restoreGame)
                    {
                        asset.m_EnableSSR = o.ssr;
                        asset.m_MaxSsrSteps = o.ssrSteps;
                        asset.m_SsrMinMip = o.ssrMinMip;
                        asset.m_SsrHitRadius = o.ssrHit;
                    }
                    break;
            }

            // Sharpness switches the upscaling filter to FSR and overrides
            // its sharpness.
            float sharp = on ? Settings.Sharpen : 0f;
            // Values up to 0.01 count as off; the snapshot filter, stored as an int, is then cast
            // back.
            if (sharp > 0.01f)
            {
                asset.m_UpscalingFilter = UpscalingFilterSelection.FSR;
                asset.m_FsrOverrideSharpness = true;
                asset.m_FsrSharpness = sharp;
            }
            else if (restoreGame)
            {
                asset.m_UpscalingFilter = (UpscalingFilterSelection)o.upscaling;
                asset.m_FsrOverrideSharpness = o.fsrOverride;
                asset.m_FsrSharpness = o.fsrSharp;
            }
        }
        catch (Exception e) { Core.Warn("pipeline: " + e.Message); }
        // LOD/aniso are plain quality settings, independent of the URP asset.
        try
        {
            // Larger LOD bias keeps detailed meshes out to greater distances; Game uses
            // origLodBias.
            float lod = on ? Settings.Detail switch
            {
                Detail.Near => 1.2f,
                Detail.Normal => 2f,
                Detail.Far => 3f,
                Detail.Ultra => 4.5f,
                _ => origLodBias,
            } : origLodBias;
            bool gameLod = !on || Settings.Detail == Detail.Game;
            // Writes only a positive bias that differs from the last one written by more than
            // 0.001, and on non-restoring passes only a user choice.
            if (lod > 0f && Mathf.Abs(appliedLod - lod) > 0.001f && (restoreGame || !gameLod))
            {
                QualitySettings.lodBias = lod;
                appliedLod = lod;
            }
            var t = on ? Settings.Textures : TexMode.Game;
            // Every TexMode other than Game forces anisotropic filtering on.
            var aniso = t == TexMode.Game ? origAniso : AnisotropicFiltering.ForceEnable;
            if (appliedAniso != (int)aniso && (restoreGame || t != TexMode.Game))
            {
                QualitySettings.anisotropicFiltering = aniso;
                appliedAniso = (int)aniso;
            }
        }
        catch (Exception e) { Core.Warn("quality: " + e.Message); }
    }

    /// <summary>
    /// Only shadow distance is compared with a tolerance; the other six fields are written
    /// unconditionally.
    /// </summary>
    private static void SetShadows(float dist, int cascades, float border,
        ShadowResolution main, ShadowResolution add, int lights, bool soft)
    {
        if (Mathf.Abs(asset.shadowDistance - dist) > 0.01f) asset.shadowDistance = dist;
        asset.m_ShadowCascadeCount = cascades;
        asset.m_CascadeBorder = border;
        asset.m_MainLightShadowmapResolution = main;
        asset.m_AdditionalLightsShadowmapResolution = add;
        asset.m_AdditionalLightsPerObjectLimit = lights;
        asset.m_SoftShadowsSupported = soft;
    }

    /// <summary>Texture detail: TexMode mip bias + anisotropic filtering.</summary>
    public static void ApplyTextures(bool force = false)
    {
        var mode = Settings.Enabled ? Settings.Textures : TexMode.Game;
        // Non-Game modes rescan on every call, so textures loaded since the last pass also get the
        // bias.
        if (!force && mode == texApplied && mode == TexMode.Game) return;
        texApplied = mode;
        // Sharp gives -0.3 and UltraSharp -0.6; a negative bias picks sharper mip levels.
        float bias = mode switch { TexMode.Sharp => -0.3f, TexMode.UltraSharp => -0.6f, _ => 0f };
        int set = 0, restored = 0;
        try
        {
            if (mode == TexMode.Game)
            {
                // Only recorded textures are restored, skipping destroyed ones; clearing lets the
                // next non-Game pass record fresh originals.
                foreach (var kv in texOrig)
                {
                    var t = kv.Value.tex;
                    if (t == null) continue;
                    t.mipMapBias = kv.Value.bias;
                    t.anisoLevel = kv.Value.aniso;
                    restored++;
                }
                texOrig.Clear();
            }
            else
            {
                // Il2CppType.Of supplies the IL2CPP type, and FindObjectsOfTypeAll also returns
                // loaded textures outside any scene.
                foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Texture2D>()))
                {
                    var tex = o.TryCast<Texture2D>();
                    // A texture with one mip level has nothing for the bias to select between.
                    if (tex == null || tex.mipmapCount <= 1) continue;
                    var n = tex.name;
                    // Textures named like lightmaps are skipped by name, case-insensitively.
                    if (n.StartsWith("Lightmap", StringComparison.OrdinalIgnoreCase) ||
                        n.Contains("_lightmap", StringComparison.OrdinalIgnoreCase)) continue;
                    // Only the first sighting is recorded, so repeated passes keep the true
                    // original bias and aniso level instead of the ones set here.
                    if (!texOrig.ContainsKey(tex.Pointer))
                        texOrig[tex.Pointer] = (tex, tex.mipMapBias, tex.anisoLevel);
                    tex.mipMapBias = bias;
                    // Raises anisotropy to at least 16 and never lowers a higher level.
                    if (tex.anisoLevel < 16) tex.anisoLevel = 16;
                    set++;
                }
            }
        }
        catch (Exception e) { Core.Warn("textures: " + e.Message); }
        // set counts textures changed on this pass and restored counts those written back.
        MelonLogger.Msg($"BetterLab: textures {mode}: {set} set (mip bias {bias}), {restored} restored");
    }

    /// <summary>
    /// Each snapshot is written back in its own try, so one failing asset does not stop the rest.
    /// </summary>
    public static void RestoreAll()
    {
        foreach (var o in origs.Values)
        {
            var a = o.asset;
            if (a == null) continue;
            try
            {
                if (Mathf.Abs(a.renderScale - o.renderScale) > 0.004f) a.renderScale = o.renderScale;
                if (a.msaaSampleCount != o.msaa) a.msaaSampleCount = o.msaa;
                // Shadow distance is written here without the tolerance SetShadows uses.
                a.shadowDistance = o.shadowDistance;
                a.m_ShadowCascadeCount = o.cascades;
                a.m_CascadeBorder = o.cascadeBorder;
                a.m_MainLightShadowmapResolution = o.mainShadowRes;
                a.m_AdditionalLightsShadowmapResolution = o.addShadowRes;
                a.m_AdditionalLightsPerObjectLimit = o.lightsPerObject;
                a.m_SoftShadowsSupported = o.soft;
                a.m_EnableSSR = o.ssr;
                a.m_MaxSsrSteps = o.ssrSteps;
                a.m_SsrMinMip = o.ssrMinMip;
                a.m_SsrHitRadius = o.ssrHit;
                a.m_UpscalingFilter = (UpscalingFilterSelection)o.upscaling;
                a.m_FsrOverrideSharpness = o.fsrOverride;
                a.m_FsrSharpness = o.fsrSharp;
            }
            catch (Exception e) { Core.Warn("restore: " + e.Message); }
        }
        // Apply then reapplies current Settings to the active asset, so while the mod is enabled
        // its choices return on top of the reset.
        Apply(restoreGame: true);
        // force makes ApplyTextures run even in Game mode, so recorded texture values are written
        // back.
        ApplyTextures(force: true);
    }

    public static string Describe()
    {
        if (asset == null) return "no URP asset";
        var sb = new System.Text.StringBuilder();
        sb.Append($"'{asset.name}': scale {asset.renderScale:0.00}, MSAA {asset.msaaSampleCount}, HDR {asset.supportsHDR}, ");
        sb.Append($"shadows {asset.shadowDistance:0} m x{asset.m_ShadowCascadeCount} {asset.m_MainLightShadowmapResolution}, soft {asset.m_SoftShadowsSupported}, ");
        sb.Append($"lights/object {asset.m_AdditionalLightsPerObjectLimit}, SSR {asset.m_EnableSSR} ({asset.m_MaxSsrSteps} steps), ");
        sb.Append($"opaque tex {asset.m_RequireOpaqueTexture} ({asset.m_OpaqueDownsampling}), depth tex {asset.m_RequireDepthTexture}, ");
        sb.Append($"upscaling {asset.m_UpscalingFilter}, grading {asset.m_ColorGradingMode}, volume update {asset.m_VolumeFrameworkUpdateMode}");
        try
        {
            // Lists each renderer's features, marking null entries and inactive ones with (off).
            var rdl = asset.m_RendererDataList;
            for (int i = 0; rdl != null && i < rdl.Length; i++)
            {
                var rd = rdl[i];
                if (rd == null) continue;
                sb.Append($"; renderer {i} '{rd.name}' features:");
                var feats = rd.rendererFeatures;
                for (int f = 0; feats != null && f < feats.Count; f++)
                {
                    var feat = feats[f];
                    sb.Append(feat == null ? " (null)" : $" {feat.name}{(feat.isActive ? "" : "(off)")}");
                }
                var urd = rd.TryCast<UniversalRendererData>();
                // Only UniversalRendererData carries postProcessData; NO flags a renderer without
                // it.
                if (urd != null) sb.Append($", post data {(urd.postProcessData != null ? "yes" : "NO")}");
            }
        }
        catch (Exception e) { sb.Append("; renderers: " + e.Message); }
        // These are the last values written by Apply, still -1 before the first write.
        try { sb.Append($"; lodBias {appliedLod}, aniso {(AnisotropicFiltering)appliedAniso}"); }
        catch (Exception e) { sb.Append("; quality: " + e.Message); }
        return sb.ToString();
    }

    /// <summary>
    /// One asset's game values, taken before any override; upscaling is kept as an int and cast
    /// back when written.
    /// </summary>
    private sealed class Orig
    {
        public UniversalRenderPipelineAsset asset;
        public float renderScale, shadowDistance, cascadeBorder, ssrHit, fsrSharp;
        public int msaa, cascades, lightsPerObject, ssrSteps, ssrMinMip, upscaling;
        public ShadowResolution mainShadowRes, addShadowRes;
        public bool soft, ssr, fsrOverride;
    }
}
