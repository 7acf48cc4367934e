using UnityEngine;

namespace BetterLab;

/// <summary>Full description of one weather look: the picture plus sky and clouds.</summary>
public struct WeatherDef
{
    public Grade grade;       // picture
    public float fog;         // distance fog
    public float volExt;      // how much the volumetric light renders
    public float skyAlpha;    // how much the matching sky art is drawn (0 = none)
    public float coverage;    // clouds: how much of the sky is covered
    public float cloudAlpha;  // clouds: how thick they are
    public float softness;    // 1 = edges faded into the sky, 0 = sharp
    public float stars;       // how many stars
    public float sun;         // how bright the sun stays
    public float sunTintAmount; // how much the bloomy sun gets the weather colour (sunset / night)
    public float rain, snow, wind; // particles
    public float lightning;       // lightning flashes + the thunder backing
    public Color fogColor, albedo;
    public Color zenith, horizon, ground, cloud, shade, sunGlow, sunTint;
    public float useCube;     // 1 = draw the weather's own matching world art (0 = none)

    /// <summary>
    /// Every field is blended, so t = 0 gives a, t = 1 gives b and t = 0.5 the midpoint: fog 0.2 to
    /// 0.8 gives 0.5. A field added to the struct must be added here too, or it comes out as its
    /// default (zero or clear black) while blending.
    /// </summary>
    public static WeatherDef Lerp(WeatherDef a, WeatherDef b, float t) => new()
    {
        grade = Grade.Lerp(a.grade, b.grade, t),
        fog = Mathf.Lerp(a.fog, b.fog, t),
        volExt = Mathf.Lerp(a.volExt, b.volExt, t), skyAlpha = Mathf.Lerp(a.skyAlpha, b.skyAlpha, t),
        coverage = Mathf.Lerp(a.coverage, b.coverage, t), cloudAlpha = Mathf.Lerp(a.cloudAlpha, b.cloudAlpha, t),
        softness = Mathf.Lerp(a.softness, b.softness, t),
        stars = Mathf.Lerp(a.stars, b.stars, t),
        sun = Mathf.Lerp(a.sun, b.sun, t),
        sunTintAmount = Mathf.Lerp(a.sunTintAmount, b.sunTintAmount, t),
        rain = Mathf.Lerp(a.rain, b.rain, t), snow = Mathf.Lerp(a.snow, b.snow, t), wind = Mathf.Lerp(a.wind, b.wind, t),
        lightning = Mathf.Lerp(a.lightning, b.lightning, t),
        useCube = Mathf.Lerp(a.useCube, b.useCube, t),
        fogColor = Color.Lerp(a.fogColor, b.fogColor, t), albedo = Color.Lerp(a.albedo, b.albedo, t),
        zenith = Color.Lerp(a.zenith, b.zenith, t), horizon = Color.Lerp(a.horizon, b.horizon, t),
        ground = Color.Lerp(a.ground, b.ground, t), cloud = Color.Lerp(a.cloud, b.cloud, t),
        shade = Color.Lerp(a.shade, b.shade, t), sunGlow = Color.Lerp(a.sunGlow, b.sunGlow, t), sunTint = Color.Lerp(a.sunTint, b.sunTint, t),
    };
}
