using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace BetterLab;

public static partial class Pipeline
{
    /// <summary>
    /// Takes the game's active URP asset and keeps the game's own values of each asset the first
    /// time it is seen. True when the active asset replaces one held before.
    /// </summary>
    public static bool Refresh()
    {
        var a = GraphicsSettings.currentRenderPipeline?.TryCast<UniversalRenderPipelineAsset>();
        bool switched = a != null && asset != null && a.Pointer != asset.Pointer;
        asset = a;
        if (a != null && !origs.ContainsKey(a.Pointer))
            origs[a.Pointer] = new Orig
            {
                asset = a, renderScale = a.renderScale, shadowDistance = a.shadowDistance, cascadeBorder = a.m_CascadeBorder,
                ssrHit = a.m_SsrHitRadius, fsrSharp = a.m_FsrSharpness, msaa = a.msaaSampleCount, cascades = a.m_ShadowCascadeCount,
                lightsPerObject = a.m_AdditionalLightsPerObjectLimit, ssrSteps = a.m_MaxSsrSteps, ssrMinMip = a.m_SsrMinMip,
                upscaling = (int)a.m_UpscalingFilter, mainShadowRes = a.m_MainLightShadowmapResolution,
                addShadowRes = a.m_AdditionalLightsShadowmapResolution, soft = a.m_SoftShadowsSupported, ssr = a.m_EnableSSR,
                fsrOverride = a.m_FsrOverrideSharpness,
            };
        if (!qualityCaptured)
        {
            qualityCaptured = true;
            origLodBias = QualitySettings.lodBias;
            origAniso = QualitySettings.anisotropicFiltering;
        }
        return switched;
    }
}
