// Stand-in for the game's post-processing effects, MK Glow (URP) and HBAO (Universal): their volume
// components with the parameters that the mod sets. Nothing is drawn.
using UnityEngine;
using UnityEngine.Rendering;

namespace Il2CppMK.Glow
{
    public enum Quality { Ultra, High, Medium, Low }
    public enum LensFlareStyle { Custom, Average }
    public enum GlareStyle { Custom, Line }

    public struct MinMaxRange
    {
        public float minValue, maxValue;
    }
}

namespace Il2CppMK.Glow.URP
{
    public sealed class MKGlow : VolumeComponent
    {
        public VolumeParameter<float> bloomIntensity = new(1f), bloomScattering = new(7f), lensFlareGhostIntensity = new(1f),
            lensFlareHaloIntensity = new(1f), glareIntensity = new(1f), glareBlend = new(0.33f), glareScattering = new(1f),
            lensSurfaceDirtIntensity = new(2.5f);
        public VolumeParameter<Quality> quality = new(Quality.High);
        public VolumeParameter<bool> allowLensFlare = new(), allowGlare = new(), allowLensSurface = new();
        public VolumeParameter<LensFlareStyle> lensFlareStyle = new();
        public VolumeParameter<GlareStyle> glareStyle = new();
        public VolumeParameter<MinMaxRange> glareThreshold = new(new MinMaxRange { minValue = 1f, maxValue = 10f });
        public VolumeParameter<Texture> lensSurfaceDirtTexture = new();
    }
}

namespace Il2CppHorizonBasedAmbientOcclusion.Universal
{
    public sealed class HBAO : VolumeComponent
    {
        public enum Mode { Normal, LitAO }
        public enum PerPixelNormals { Reconstruct2Samples, Reconstruct4Samples, Camera }
        public enum NoiseType { Dither, InterleavedGradientNoise, SpatialDistribution }
        public enum Quality { Lowest, Low, Medium, High, Highest }
        public enum Resolution { Full, Half }
        public enum BlurType { None, Narrow, Medium, Wide, ExtraWide }

        public VolumeParameter<float> intensity = new(), radius = new(0.8f), saturation = new(1f), bias = new(0.05f);
        public VolumeParameter<Mode> mode = new();
        public VolumeParameter<PerPixelNormals> perPixelNormals = new(PerPixelNormals.Reconstruct4Samples);
        public VolumeParameter<NoiseType> noiseType = new();
        public VolumeParameter<Quality> quality = new(Quality.Medium);
        public VolumeParameter<Resolution> resolution = new();
        public VolumeParameter<BlurType> blurType = new(BlurType.Medium);
        public VolumeParameter<bool> useMultiBounce = new(), colorBleedingEnabled = new();
    }
}
