/*
 * Holds one colour-grading look and blends two looks field by field, so a caller can move smoothly
 * between them by stepping t.
 */
using UnityEngine;

namespace BetterLab;

public struct Grade
{
    public float exposure, contrast, saturation, temperature, tint, bloom, vignette;
    public Color filter;

    /// <summary>
    /// Mathf.Lerp and Color.Lerp clamp t to 0..1, so t = 0.25 takes exposure from 0 toward 2 to
    /// 0.5, and t = 1.5 gives 2.
    /// </summary>
    public static Grade Lerp(Grade a, Grade b, float t) => new()
    {
        exposure = Mathf.Lerp(a.exposure, b.exposure, t),
        contrast = Mathf.Lerp(a.contrast, b.contrast, t),
        saturation = Mathf.Lerp(a.saturation, b.saturation, t),
        temperature = Mathf.Lerp(a.temperature, b.temperature, t),
        tint = Mathf.Lerp(a.tint, b.tint, t),
        bloom = Mathf.Lerp(a.bloom, b.bloom, t),
        vignette = Mathf.Lerp(a.vignette, b.vignette, t),
        filter = Color.Lerp(a.filter, b.filter, t),
    };
}
