/*
 * Lays a weather look over each loaded level. CaptureLevel snapshots the level's fog and sun, Def
 * and Scaled build preset looks, and Retarget or SettingsChanged start a blend that Update
 * advances each frame into the shared state cur. Every frame, Update then runs lightning, fog and
 * sun, the sky dome and reflection cube, precipitation and audio, all reading cur. LateUpdate then
 * recentres the dome on the camera. Build creates the scene objects once, on the first Update
 * after a capture, under a root that survives level loads. Nothing is written before OnLevelLoaded
 * captures the level, and RestoreLevel or Disable write that snapshot back.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace BetterLab
{
    // The weather system. One object owns the whole environment: it snapshots what the level set up,
    // then blends a set of *WeatherDef* presets and writes them back to fog, sun, the sky dome, the particle
    // systems and the audio. Turning it off puts the level's original look back.
    //
    //   RenderSettings        fog
    //   sun                   strength, colour, and a tint for evening/night
    //   SkyDome               the background colours, clouds scrolled by the wind and a stars layer, written
    //                         to a shared material every frame
    //   Rain / Snow           GameObjects holding particle systems whose emission tracks weather intensity
    //   audio                 a rain bed (blended between light and heavy clips), wind, delayed thunder
    //
    // The blend is two defs interpolated by a smoothstep, five seconds long.
    public static class Weather
    {
        /// <summary>
        /// Length of a blend in seconds. Update advances t by unscaled dt / Transition, so a change
        /// takes five real seconds even when game time is slowed or paused.
        /// </summary>
        const float Transition = 5f;
        /// <summary>
        /// Lowest height of the rain emitter above the head, in metres. Under a roof UpdatePrecip
        /// raises it to clear the roof.
        /// </summary>
        const float RainHeight = 12f;
        const float SnowHeight = 8f;

        /// <summary>
        /// Stays true during the blend back to Level, so the fade-out is still written. Once that
        /// blend ends it goes false and Update hides everything.
        /// </summary>
        public static bool Active => Settings.Enabled && (target != WeatherType.Level || t < 1f);

        /// <summary>
        /// When inactive, this hands out a neutral grade with a white filter, so a consumer can
        /// apply it without checking Active.
        /// </summary>
        public static Grade Grade => Active ? cur.grade : new Grade { filter = Color.white };

        public static float Flash => Active ? flash : 0f;

        // Distance in metres: the inverse of the extinction
        public static float VolumetricFog => Active && cur.volExt > 0.0005f ? 1f / cur.volExt : 0f;
        /// <summary>
        /// Unlike the properties around it, this does not check Active and returns the blended
        /// albedo as it stands.
        /// </summary>
        public static Color FogAlbedo => cur.albedo;
        /// <summary>
        /// Only presets that called Sky set useCube to 1, and the blended value crosses 0.5 halfway
        /// through a blend. The property is also null once a cube fill has failed, because that
        /// failure nulls cube.
        /// </summary>
        public static Cubemap SkyCube => Active && cur.useCube > 0.5f ? cube : null;
        /// <summary>
        /// True while the blend runs, while a flash is lit, or within one second of the last
        /// strike.
        /// </summary>
        public static bool Animating => Active && (t < 1f || flash > 0f || Time.time - strikeAt < 1f);
        static Color C(float r, float g, float b) => new Color(r, g, b, 1f);
        /// <summary>
        /// from and to are the ends of the blend, and cur is the blended result that every writer
        /// reads. After a finished blend cur equals to.
        /// </summary>
        static WeatherDef from, to, cur;
        /// <summary>
        /// Where the blend is heading. Level means the level's own look.
        /// </summary>
        static WeatherType target = WeatherType.Level;
        /// <summary>
        /// Blend progress from 0 to 1. A value of 1 means settled.
        /// </summary>
        static float t = 1f;
        /// <summary>
        /// Set when Build runs and never cleared, since the objects outlive each level.
        /// </summary>
        static bool started;
        /// <summary>
        /// Gates Update, SettingsChanged and Disable. OnLevelLoading clears it, and it is set only
        /// after CaptureLevel succeeds.
        /// </summary>
        static bool levelCaptured;
        /// <summary>
        /// The level's own fog, captured once per level, feeds Neutral, ApplyFogAndSun and
        /// RestoreLevel.
        /// </summary>
        static bool lvFog;
        static FogMode lvFogMode;
        static float lvFogDensity;
        static Color lvFogColor;
        /// <summary>
        /// sunIntensity and sunColor are the captured values. Every frame the weather is computed
        /// from them, not from the live light, so the scaling does not compound frame after frame.
        /// </summary>
        static Light sun;
        static float sunIntensity;
        static Color sunColor;

        static GameObject root, dome, rainGo, snowGo, audioGo, thunderGo, boltGo;
        static Material domeMat;
        static ParticleSystem rainPs, snowPs;
        static AudioSource rainA, rainB, windSrc, thunderSrc;
        static AudioLowPassFilter rainLp, thunderLp;
        static AudioClip[] thunderClips;
        static Light bolt;
        static Cubemap cube;
        /// <summary>
        /// One face's 32x32 pixel buffer, refilled and reused for each of the six faces.
        /// </summary>
        static Il2CppStructArray<Color> cubePx;
        /// <summary>
        /// headVel is the smoothed head velocity in metres per second, taken from successive
        /// lastHead positions.
        /// </summary>
        static Vector3 lastHead, headVel;
        /// <summary>
        /// indoor is the eased 0–1 share of roof rays that hit, and indoorTarget is the latest
        /// measurement. cubeAt starts at -10 so the first cube fill happens at once. roofHeight is
        /// the distance to the first hit straight above the head, or -1 when nothing is there.
        /// </summary>
        static float indoor, indoorTarget, cubeAt = -10f, roofCheckAt, roofHeight = -1f;
        /// <summary>
        /// Layer mask used by every roof raycast in UpdateAudio.
        /// </summary>
        const int RoofMask = -2147482543;
        /// <summary>
        /// Times here use Time.time. nextStrike starting at 8 means no strike comes in the first 8
        /// seconds. strikeAt starting at -10 means there is no flash at startup. flash is the
        /// current brightness, which is pulses × strikePower.
        /// </summary>
        static float nextStrike = 8f, strikeAt = -10f, strikePower, flash;
        /// <summary>
        /// Thunder waiting out the sound's travel time: when to play it, which clip, and a volume
        /// factor applied before the user volume.
        /// </summary>
        static readonly List<(float at, AudioClip clip, float v)> pendingThunder = new List<(float, AudioClip, float)>();
        /// <summary>
        /// Emission rates per second at amount 1. Build replaces them with the prefabs' own rates.
        /// </summary>
        static float rainBase = 4000f, snowBase = 1100f;
        /// <summary>
        /// Last WeatherIntensity that SettingsChanged saw. Starting at -1 makes the first call
        /// count as a change.
        /// </summary>
        static float intensity = -1f;

        /// <summary>
        /// Baseline look that presets are built on and that Scaled lerps from. It keeps the level's
        /// fog density only for ExponentialSquared, the only mode weather fog writes. Otherwise fog
        /// is 0, and ApplyFogAndSun hands fog back to the level. Horizon and ground take the
        /// level's fog colour, so the sky meets the distant fog.
        /// </summary>
        static WeatherDef Neutral() => new WeatherDef
        {
            grade = new Grade { filter = Color.white },
            fog = lvFog && lvFogMode == FogMode.ExponentialSquared ? lvFogDensity : 0f,
            fogColor = lvFogColor,
            albedo = Color.white,
            zenith = C(.40f, .50f, .65f), horizon = lvFogColor, ground = lvFogColor,
            cloud = Color.white, shade = C(.5f, .5f, .5f), sunTint = Color.white,
            sun = 1f, softness = .2f
        };

        // --- PRESETS ---------------------------------------------------------------------------
        // Each preset is a full statement of the look, not deltas.
        static WeatherDef Def(WeatherType w)
        {
            // Fields a case leaves unset keep Neutral's value. Level has no case, so Def(Level) is
            // Neutral itself.
            var d = Neutral();
            switch (w)
            {
                case WeatherType.Sunny:
                    d.grade = new Grade { exposure = 0.12f, contrast = 6f, saturation = 10f, temperature = 8f, bloom = 0.25f,
                        filter = C(1f, .99f, .96f) };
                    d.sun = 1.3f; d.sunTint = C(1f, .95f, .85f); d.sunTintAmount = .3f;
                    break;
                case WeatherType.Clear:
                    d.grade = new Grade { exposure = 0.05f, contrast = 10f, saturation = 6f, temperature = -4f,
                        filter = Color.white };
                    // Clear adds only a light volumetric haze: 1 / 0.0025 gives 400 m.
                    d.volExt = 0.0025f;
                    d.sun = 1.1f;
                    break;
                case WeatherType.Cloudy:
                    d.grade = new Grade { exposure = -0.12f, contrast = -2f, saturation = -6f, temperature = -6f,
                        filter = C(.97f, .98f, 1f) };
                    d.fog = 0.0035f;
                    // Arguments after the five colours are skyAlpha, coverage, cloudAlpha and
                    // softness. Cloudy has skyAlpha 0, but coverage × cloudAlpha = 0.55 × 0.95 ≈
                    // 0.52 is above 0.01, so UpdateSky still shows the dome.
                    Sky(ref d, C(.45f, .55f, .7f), C(.72f, .76f, .80f), C(.6f, .62f, .64f), C(.93f, .94f, .96f), C(.55f, .58f, .63f),
                        0f, .55f, .95f, .16f);
                    d.sun = .75f;
                    d.wind = .15f;
                    break;
                case WeatherType.Overcast:
                    d.grade = new Grade { exposure = -0.30f, contrast = -6f, saturation = -15f, temperature = -8f,
                        filter = C(.95f, .97f, 1f) };
                    d.fog = 0.006f;
                    Sky(ref d, C(.50f, .52f, .55f), C(.62f, .64f, .66f), C(.50f, .51f, .52f), C(.68f, .69f, .71f), C(.42f, .43f, .46f),
                        .97f, .85f, 1f, .30f);
                    d.sun = .35f;
                    d.wind = .25f;
                    break;
                case WeatherType.Fog:
                    d.grade = new Grade { exposure = -0.15f, contrast = -12f, saturation = -18f, temperature = -5f,
                        filter = C(.97f, .98f, 1f) };
                    // Densest fog of any preset. The volumetric extinction of 0.05 gives a 20 m
                    // distance in VolumetricFog.
                    d.fog = .030f;
                    d.volExt = 0.05f;
                    d.albedo = C(.90f, .92f, .95f);
                    Sky(ref d, C(.62f, .64f, .66f), C(.70f, .71f, .72f), C(.66f, .67f, .68f), C(.70f, .71f, .72f), C(.60f, .61f, .63f),
                        1f, .90f, 1f, .40f);
                    d.sun = .30f;
                    break;
                case WeatherType.Rain:
                    d.grade = new Grade { exposure = -0.45f, contrast = -4f, saturation = -18f,
                        temperature = -12f, filter = C(.93f, .96f, 1f) };
                    d.fog = 0.010f;
                    d.volExt = 1f / 70f;               // 70 m
                    d.albedo = C(.8f, .85f, .9f);
                    Sky(ref d, C(.36f, .38f, .42f), C(.50f, .52f, .56f), C(.40f, .41f, .43f), C(.50f, .51f, .54f), C(.27f, .28f, .31f),
                        .98f, .88f, 1f, .28f);
                    d.sun = .25f;
                    d.rain = .6f; d.wind = .3f;
                    break;
                case WeatherType.Storm:
                    d.grade = new Grade { exposure = -0.75f, contrast = 4f, saturation = -25f, temperature = -15f,
                        vignette = .10f, filter = C(.90f, .94f, 1f) };
                    d.fog = 0.016f;
                    d.volExt = 1f / 45f;
                    d.albedo = C(.75f, .8f, .88f);
                    Sky(ref d, C(.16f, .17f, .20f), C(.30f, .31f, .34f), C(.22f, .23f, .25f), C(.33f, .34f, .37f), C(.12f, .12f, .14f),
                        1f, .92f, 1f, .25f);
                    d.sun = .12f;
                    // The only preset with lightning. At 1 it is above the 0.3 that
                    // UpdateLightning requires.
                    d.rain = 1f; d.wind = .9f; d.lightning = 1f;
                    break;
                case WeatherType.Snow:
                    d.grade = new Grade { exposure = 0.05f, contrast = -6f, saturation = -25f, temperature = -22f,
                        filter = C(.95f, .98f, 1.03f) };
                    d.fog = .012f;
                    d.volExt = 1f / 55f;
                    d.albedo = C(.95f, .97f, 1f);
                    Sky(ref d, C(.62f, .65f, .70f), C(.78f, .80f, .83f), C(.75f, .77f, .80f), C(.82f, .83f, .86f), C(.60f, .62f, .66f),
                        .97f, .85f, 1f, .30f);
                    d.sun = .45f;
                    d.snow = 1f; d.wind = .35f;
                    break;
                case WeatherType.Sunset:
                    d.grade = new Grade { exposure = -.25f, contrast = 8f, saturation = 12f, temperature = 38f, tint = 5f,
                        bloom = .40f, filter = C(1f, .9f, .78f) };
                    d.fog = .003f;
                    Sky(ref d, C(.22f, .25f, .50f), C(1f, .55f, .30f), C(.50f, .35f, .30f), C(1f, .70f, .50f), C(.45f, .30f, .38f),
                        .80f, .40f, .85f, .20f);
                    // Sent to the dome as _SunColor.
                    d.sunGlow = C(1f, .5f, .2f);
                    d.sun = .8f; d.sunTint = C(1f, .6f, .35f); d.sunTintAmount = .7f;
                    d.wind = .1f;
                    break;
                case WeatherType.Night:
                    d.grade = new Grade { exposure = -1.7f, contrast = 6f, saturation = -35f, temperature = -30f,
                        filter = C(.75f, .85f, 1.05f) };
                    d.fog = .004f;
                    Sky(ref d, C(.01f, .015f, .04f), C(.04f, .05f, .09f), C(.02f, .025f, .04f), C(.07f, .08f, .11f), C(.03f, .035f, .05f),
                        1f, .30f, .8f, .2f);
                    // The only preset that turns on the stars layer.
                    d.stars = 1f;
                    d.sun = .08f; d.sunTint = C(.6f, .7f, 1f); d.sunTintAmount = .8f;
                    d.wind = .1f;
                    break;
            }
            return d;
        }

        /// <summary>
        /// Besides the dome colours, this sets fogColor to the horizon so distance fog fades into
        /// the sky, and sets useCube so the reflection cube is filled for this look.
        /// </summary>
        static void Sky(ref WeatherDef d, Color zenith, Color horizon, Color ground, Color cloud, Color shade,
            float skyAlpha, float coverage, float cloudAlpha, float softness)
        {
            d.zenith = zenith; d.horizon = horizon; d.ground = ground; d.cloud = cloud; d.shade = shade;
            d.skyAlpha = skyAlpha; d.coverage = coverage; d.cloudAlpha = cloudAlpha; d.softness = softness;
            d.fogColor = horizon;
            d.useCube = 1f;
        }

        /// <summary>
        /// Moves a preset away from Neutral by WeatherIntensity k. Example with k = 2 and Rain: fog
        /// goes from 0 to 0.020 when the level fog is not ExponentialSquared, volExt becomes 2/70
        /// (35 m), rain 1.2 and wind 0.6. With k = 0, fog and grade return to Neutral, and rain,
        /// snow and wind become 0.
        /// </summary>
        static WeatherDef Scaled(WeatherType w)
        {
            var d = Def(w);
            if (w == WeatherType.Level) return d;   // hand back the level's own untouched
            float k = Settings.WeatherIntensity;
            var n = Neutral();
            // The grade is allowed to overshoot to at most 1.25 × the preset's difference from
            // neutral.
            d.grade = Grade.Lerp(n.grade, d.grade, Mathf.Min(k, 1.25f));
            // Unclamped, so k above 1 goes past the preset. Max keeps the density from going
            // negative.
            d.fog = Mathf.Max(0f, Mathf.LerpUnclamped(n.fog, d.fog, k));
            d.volExt *= k;
            // Rain and snow are capped at 1.5, and wind at 1. Storm at k = 2 gives rain 1.5, wind
            // 1 and lightning 2.
            d.rain = Mathf.Clamp(d.rain * k, 0f, 1.5f); d.snow = Mathf.Clamp(d.snow * k, 0f, 1.5f);
            d.wind = Mathf.Clamp01(d.wind * k); d.lightning *= k;
            return d;
        }

        // --- LIFECYCLE -------------------------------------------------------------------------
        public static void OnLevelLoaded()
        {
            // Capture must come first, so Neutral and Scaled see the new level's fog.
            CaptureLevel();

            // target carries over from the previous level. Retarget with instant set then re-reads
            // the settings and overwrites cur with no blend.
            var preset = Scaled(target);
            cur = preset; to = preset; from = preset; t = 1f;
            Retarget(instant: true);
        }

        // Nothing is written into a new level's fog and sun until OnLevelLoaded has captured them.
        public static void OnLevelLoading() => levelCaptured = false;

        /// <summary>
        /// If anything here throws, levelCaptured stays false and the weather stays idle for this
        /// level.
        /// </summary>
        static void CaptureLevel()
        {
            try
            {
                lvFog = RenderSettings.fog; lvFogMode = RenderSettings.fogMode;
                lvFogDensity = RenderSettings.fogDensity; lvFogColor = RenderSettings.fogColor;
                sun = RenderSettings.sun;
                if (sun == null)
                {
                    // With no RenderSettings.sun, the brightest active, enabled directional light
                    // is taken as the sun.
                    float best = 0f;
                    foreach (var o in GameObject.FindObjectsOfType(Il2CppType.Of<Light>()))
                    {
                        var l = o.TryCast<Light>();
                        if (l != null && l.type == LightType.Directional && l.isActiveAndEnabled && l.intensity > best)
                        { best = l.intensity; sun = l; }
                    }
                }
                if (sun != null) { sunIntensity = sun.intensity; sunColor = sun.color; }
                levelCaptured = true;
                MelonLogger.Msg($"BetterLab: level fog {(lvFog ? $"{lvFogMode} {lvFogDensity:0.0000}" : "off")} color {lvFogColor}, " +
                    $"sun {(sun != null ? $"'{sun.name}' {sunIntensity:0.00} baked={BakeType(sun)}" : "none")}");
            }
            catch (Exception e) { Core.Warn("level capture: " + e.Message); }
        }

        /// <summary>
        /// Only used for the capture log. Returns "?" when reading the bake output throws.
        /// </summary>
        static string BakeType(Light l)
        {
            try
            {
                return l.bakingOutput.lightmapBakeType.ToString();
            }
            catch { return "?"; }
        }
        // --- GRADING ---------------------------------------------------------------------------

        static void Retarget(bool instant)
        {
            // A disabled setting maps to Level. The blend starts from cur as it is, so a change in
            // the middle of a blend carries on without a jump. instant skips the unchanged check,
            // sets t to 1 and cur to to. Otherwise t is 0 and Update does the blend.
            var want = Settings.Enabled ? Settings.Weather : WeatherType.Level;
            if (want == target && !instant) return;
            target = want;
            from = cur; to = Scaled(want);
            t = instant ? 1f : 0f;
            if (instant) cur = to;
            MelonLogger.Msg($"BetterLab: weather -> {want}");
        }

        public static void SettingsChanged()
        {
            // Before capture, changes are ignored, because OnLevelLoaded reads the settings
            // itself.
            if (!levelCaptured) return;
            var want = Settings.Enabled ? Settings.Weather : WeatherType.Level;
            // A new weather goes through Retarget. A new intensity on the same non-Level weather
            // reblends from cur.
            if (want != target) Retarget(false);
            else if (Settings.WeatherIntensity != intensity && want != WeatherType.Level)
            {
                // Same weather, new intensity: blend to the rescaled preset.
                from = cur; to = Scaled(want); t = 0f;
            }
            // Recorded on every call, so the next call compares against this one.
            intensity = Settings.WeatherIntensity;
        }

        public static void Update()
        {
            if (!levelCaptured) return;
            // Build is deferred to the first frame after a capture, then runs only once.
            if (!started) { started = true; Build(); }

            float dt = Time.unscaledDeltaTime;

            if (t < 1f)
            {
                // Example: after 2.5 real seconds t is 0.5.
                t = Mathf.MoveTowards(t, 1f, dt / Transition);
                float e = t * t * (3f - 2f * t);   // smoothstep, so neither preset shows a linear ramp
                // Smoothstep examples: t = 0.25 gives e ≈ 0.156, and t = 0.5 gives e = 0.5.
                cur = WeatherDef.Lerp(from, to, e);

                // Going back to the level: once the blend has finished on Level the level's own settings are
                // restored and our objects are hidden.
                if (t >= 1f && target == WeatherType.Level) RestoreLevel();
            }

            // Head motion, for leading the rain and snow ahead of the player.
            var head = BoneLib.Player.Head;
            // 400 is 20², so a jump of more than 20 m in one frame counts as a teleport. The lerp
            // factor dt × 3 is about 0.05 at 60 fps, which keeps the velocity smooth.
            if (head != null)
            {
                Vector3 h = head.position;
                if (dt > 0f && (h - lastHead).sqrMagnitude < 400f)   // skip teleports
                    headVel = Vector3.Lerp(headVel, (h - lastHead) / dt, Mathf.Clamp01(dt * 3f));
                lastHead = h;
            }

            // Outside weather, the rest of the pipeline is skipped and the objects stay hidden.
            if (!Active) { HideAll(); return; }

            // Lightning runs first so UpdateSky writes this frame's flash. UpdatePrecip uses the
            // roofHeight from UpdateAudio's last raycast, which is at most a quarter second old.
            UpdateLightning(dt);
            ApplyFogAndSun();
            UpdateSky();
            UpdatePrecip();
            UpdateAudio(dt);
        }

        // The sky dome follows the camera, so it always surrounds the view
        public static void LateUpdate()
        {
            // The dome is moved after the camera has moved this frame. It falls back to the head
            // position, then to the origin.
            if (dome != null && dome.activeSelf)
            {
                var cam = Core.Camera;
                var head = BoneLib.Player.Head;
                Vector3 pos = cam != null ? cam.transform.position : head != null ? head.position : Vector3.zero;
                dome.transform.position = pos;
                // Scale is 90% of the far clip plane, limited to 300–1500. A far plane of 1000
                // gives 900, and one of 200 gives 300. With no camera the scale is 1000.
                float far = cam != null ? Mathf.Clamp(cam.farClipPlane * .9f, 300f, 1500f) : 1000f;
                dome.transform.localScale = Vector3.one * far;
            }
        }

        // --- BUILD -----------------------------------------------------------------------------
        static void Build()
        {
            root = new GameObject("BetterLab Weather");
            // Keeps the objects across level loads, which is why Build is never repeated.
            UnityEngine.Object.DontDestroyOnLoad(root);

            // Sky cube: flat colours from the dome's look written into six faces, for reflection probes.
            try
            {
                // 32-pixel faces in half-float with mipmaps. If creation throws, cube stays null
                // and the reflection cube is skipped.
                cube = new Cubemap(32, TextureFormat.RGBAHalf, true) { name = "BetterLab Sky Cube" };
                cube.hideFlags = HideFlags.DontUnloadUnusedAsset;
                cubePx = new Il2CppStructArray<Color>(32 * 32);
            }
            catch (Exception e) { cube = null; Core.Warn("sky cube: " + e.Message); }

            // Without the bundle only the cube exists. Every other object stays null, and each
            // writer checks for that.
            if (!Assets.Loaded) return;   // no bundle, no weather objects

            try
            {
                // domeMat is the shared material, so writes reach every renderer that uses it.
                dome = Spawn("SkyDome");
                // Shared, not instanced
                if (dome != null) domeMat = dome.GetComponent<MeshRenderer>().sharedMaterial;

                rainGo = Spawn("Rain");
                if (rainGo != null)
                {
                    rainPs = rainGo.transform.Find("Drops").GetComponent<ParticleSystem>();
                    // The prefab's own rate becomes the rate at amount 1.
                    rainBase = rainPs.emissionRate;
                }
                snowGo = Spawn("Snow");
                if (snowGo != null)
                {
                    snowPs = snowGo.transform.Find("Flakes").GetComponent<ParticleSystem>();
                    snowBase = snowPs.emissionRate;
                }

                audioGo = new GameObject("Weather Audio");
                audioGo.transform.SetParent(root.transform, false);
                rainA = Loop(audioGo, Assets.Get<AudioClip>("bl_rain"));
                rainB = Loop(audioGo, Assets.Get<AudioClip>("bl_rain_heavy"));
                windSrc = Loop(audioGo, Assets.Get<AudioClip>("bl_wind"));
                // Sits on the same GameObject as the rain and wind loops, so it filters both of
                // them. 22000 Hz leaves them unfiltered.
                rainLp = audioGo.AddComponent<AudioLowPassFilter>();   // muffled under a roof
                rainLp.cutoffFrequency = 22000f;

                thunderGo = new GameObject("Thunder");
                thunderGo.transform.SetParent(root.transform, false);
                thunderSrc = thunderGo.AddComponent<AudioSource>();
                thunderSrc.playOnAwake = false;
                // A spatialBlend of 0 makes the thunder 2D, heard the same wherever the listener
                // is.
                thunderSrc.spatialBlend = 0f;
                thunderLp = thunderGo.AddComponent<AudioLowPassFilter>();
                thunderLp.cutoffFrequency = 22000f;
                // The order matters: Strike picks index 0, 1 or 2 by increasing distance.
                thunderClips = new[]
                {
                    Assets.Get<AudioClip>("bl_thunder_close"),
                    Assets.Get<AudioClip>("bl_thunder_mid"),
                    Assets.Get<AudioClip>("bl_thunder_far")
                };

                // A directional light that UpdateLightning enables only while a flash is lit.
                boltGo = new GameObject("Lightning Light");
                boltGo.transform.SetParent(root.transform, false);
                bolt = boltGo.AddComponent<Light>();
                bolt.type = LightType.Directional;
                bolt.color = new Color(.8f, .85f, 1f);
                bolt.shadows = LightShadows.None;
                bolt.intensity = 0;
                bolt.enabled = false;

                // Everything starts hidden and silent, and the writers turn pieces on as cur calls
                // for them.
                HideAll();
                MelonLogger.Msg($"BetterLab: weather objects ready (rain {rainBase:0}/s, snow {snowBase:0}/s)");
            }
            catch (Exception e) { MelonLogger.Error("BetterLab: weather objects failed: " + e); }
        }

        /// <summary>
        /// Returns null when the asset is missing. Otherwise it returns an inactive instance under
        /// root.
        /// </summary>
        static GameObject Spawn(string name)
        {
            var prefab = Assets.Get<GameObject>(name);
            if (prefab == null) return null;
            var go = UnityEngine.Object.Instantiate(prefab, root.transform);
            go.name = "BetterLab " + name;
            go.SetActive(false);
            return go;
        }

        /// <summary>
        /// The loop starts silent and stopped, and SetLoop starts it. A priority of 64 ranks it
        /// above Unity's default of 128 when voices are culled.
        /// </summary>
        static AudioSource Loop(GameObject go, AudioClip clip)
        {
            var s = go.AddComponent<AudioSource>();
            s.clip = clip; s.loop = true; s.playOnAwake = false;
            s.spatialBlend = 0f;
            s.volume = 0;
            s.priority = 64;
            return s;
        }

        // --- WRITING ---------------------------------------------------------------------------
        static void HideAll()
        {
            // Each write is guarded by a state check, so calling this every inactive frame costs
            // little. Queued thunder stays in pendingThunder and plays the next time UpdateAudio
            // runs after its time has passed.
            if (dome != null && dome.activeSelf) dome.SetActive(false);
            if (rainGo != null && rainGo.activeSelf) rainGo.SetActive(false);
            if (snowGo != null && snowGo.activeSelf) snowGo.SetActive(false);
            foreach (var s in new[] { rainA, rainB, windSrc })
                if (s != null && s.isPlaying) s.Stop();
            if (bolt != null && bolt.enabled) bolt.enabled = false;
            // Zeroing flash keeps Flash and the dome from showing leftover lightning.
            flash = 0f;
        }

        /// <summary>
        /// Writes the captured snapshot back. A throw is logged, and the weather objects are hidden
        /// either way.
        /// </summary>
        static void RestoreLevel()
        {
            try
            {
                RenderSettings.fog = lvFog;
                RenderSettings.fogMode = lvFogMode;
                RenderSettings.fogDensity = lvFogDensity;
                RenderSettings.fogColor = lvFogColor;
                if (sun != null) { sun.intensity = sunIntensity; sun.color = sunColor; }
            }
            catch (Exception e) { Core.Warn("restore level: " + e.Message); }
            HideAll();
            MelonLogger.Msg("BetterLab: weather back to the level's own");
        }

        // Puts the level's own look back at once, without a transition.
        public static void Disable()
        {
            if (!levelCaptured) return;
            // Acts only when weather is targeted or a blend is still running. cur is reset to
            // Neutral, so every property reads as the level's own look.
            if (target != WeatherType.Level || t < 1f)
            {
                target = WeatherType.Level;
                t = 1f;
                var l = Neutral(); to = l; from = l; cur = l;
                RestoreLevel();
            }
        }

        static void ApplyFogAndSun()
        {
            try
            {
                // Fog: the weather's fog replaces the level's. With none, the level's own fog comes
                // back, and fog that the level did not have goes off.
                if (cur.fog > 0.00005f)
                {
                    // Weather density is meant for ExponentialSquared, so the mode is forced. The
                    // checks avoid writing values that are already set.
                    if (!RenderSettings.fog) RenderSettings.fog = true;
                    if (RenderSettings.fogMode != FogMode.ExponentialSquared)
                        RenderSettings.fogMode = FogMode.ExponentialSquared;
                    RenderSettings.fogDensity = cur.fog;
                    RenderSettings.fogColor = cur.fogColor;
                }
                else if (lvFog)
                {
                    // Weather fog has faded to nothing, so the level's own mode, density and
                    // colour are written back.
                    RenderSettings.fogMode = lvFogMode; RenderSettings.fogDensity = lvFogDensity; RenderSettings.fogColor = lvFogColor;
                }
                else if (RenderSettings.fog) RenderSettings.fog = false;

                if (sun != null)
                {
                    // Relative to the captured light: Sunny gives 1.3×, Night 0.08×. The colour
                    // moves toward sunTint by sunTintAmount.
                    sun.intensity = sunIntensity * cur.sun;
                    sun.color = Color.Lerp(sunColor, cur.sunTint, cur.sunTintAmount);
                }
            }
            catch (Exception e) { Core.Warn("fog/sun: " + e.Message); }
        }

        static void UpdateSky()
        {
            // Visible only when something of it is actually on. Clear has no cloud and no stars, so it is
            // off, and the stock sky stays on screen.
            bool any = cur.skyAlpha > .01f || cur.coverage * cur.cloudAlpha > .01f || cur.stars > .01f;

            // The dome is shown only if some part of it would be visible: sky tint, clouds
            // (coverage × cloudAlpha) or stars, each above 0.01.
            if (dome != null && domeMat != null)
            {
                if (dome.activeSelf != any) dome.SetActive(any);
                if (any)
                {
                    domeMat.SetColor("_ZenithColor", cur.zenith);
                    domeMat.SetColor("_HorizonColor", cur.horizon);
                    domeMat.SetColor("_GroundColor", cur.ground);
                    domeMat.SetColor("_CloudColor", cur.cloud);
                    domeMat.SetColor("_CloudShade", cur.shade);
                    domeMat.SetFloat("_SkyAlpha", cur.skyAlpha);
                    domeMat.SetFloat("_Coverage", cur.coverage);
                    domeMat.SetFloat("_CloudAlpha", cur.cloudAlpha);
                    domeMat.SetFloat("_Softness", cur.softness);
                    domeMat.SetFloat("_Stars", cur.stars);
                    domeMat.SetFloat("_Flash", flash);
                    domeMat.SetColor("_SunColor", cur.sunGlow);
                    // Cloud scroll speed grows with the wind
                    float ws = 0.004f + cur.wind * 0.012f;
                    // Example: Storm wind 0.9 gives ws = 0.004 + 0.0108 = 0.0148. The four
                    // components scroll at different rates.
                    domeMat.SetVector("_Wind", new Vector4(ws, ws * .35f, ws * 1.7f, ws * .7f));
                    if (sun != null)
                    {
                        // The negated forward vector points from the scene toward the sun.
                        var f = sun.transform.forward;
                        domeMat.SetVector("_SunDir", new Vector4(-f.x, -f.y, -f.z, 0));
                    }
                }
            }

            // Fills at most every 0.4 s while blending, and once every 5 s when settled.
            if (cube != null && cur.useCube > .5f && (t < 1f || Time.unscaledTime - cubeAt > 5f))
            {
                if (Time.unscaledTime - cubeAt > .4f)   // 32x32 per face is cheap, but do not thrash it
                {
                    cubeAt = Time.unscaledTime;
                    try
                    {
                        // The cloud colour is a midpoint of cloud and shade. Clouds cover the top
                        // face in proportion to coverage and the sides at 40% of that. The bottom
                        // face takes the ground colour.
                        var cloud = Color.Lerp(cur.cloud, cur.shade, .5f);
                        float cov = Mathf.Clamp01(cur.coverage * cur.cloudAlpha);
                        var top = Color.Lerp(Color.Lerp(cur.horizon, cur.zenith, .5f), cloud, cov);
                        var side = Color.Lerp(cur.horizon, cloud, cov * .4f);
                        FillFace(CubemapFace.PositiveY, top);
                        FillFace(CubemapFace.NegativeY, cur.ground);
                        FillFace(CubemapFace.PositiveX, side);
                        FillFace(CubemapFace.NegativeX, side);
                        FillFace(CubemapFace.PositiveZ, side);
                        FillFace(CubemapFace.NegativeZ, side);
                        // Apply regenerates the mipmaps and keeps the texture readable, so the
                        // next SetPixels works. If a fill throws, cube is nulled, which ends fills
                        // and makes SkyCube null.
                        cube.Apply(true, false);
                    }
                    catch (Exception e) { Core.Warn("sky cube fill: " + e.Message); cube = null; }
                }
            }
        }

        /// <summary>
        /// Fills the shared buffer with one colour and writes it to one face at mip level 0.
        /// </summary>
        static void FillFace(CubemapFace face, Color c)
        {
            for (int i = 0; i < cubePx.Length; i++) cubePx[i] = c;
            cube.SetPixels(cubePx, face, 0);
        }

        // Rain falls where you are going, not up behind you: the emitter leads the player along the horizontal
        // and sits above the head, or above the roof when there is one. Particles already emitted keep
        // their own path.
        static void UpdatePrecip()
        {
            var head = BoneLib.Player.Head;
            if (head == null) return;

            var vel = new Vector3(headVel.x, 0f, headVel.z);
            // Horizontal speed is capped at 30 m/s. Adding vel leads the rain by one second of
            // motion, and the snow by 0.3 s.
            if (vel.sqrMagnitude > 30f * 30f) vel = vel.normalized * 30f;

            // Height above the head: roof + 2 m, limited to 12–45 m. Snow uses roof + 1.5, limited
            // to 8–45. A roof 3 m up gives 12 (rain) and 8 (snow); a roof 20 m up gives 22 and
            // 21.5.
            float yr = roofHeight > 0 ? Mathf.Clamp(roofHeight + 2f, RainHeight, 45f) : RainHeight;
            float ys = roofHeight > 0 ? Mathf.Clamp(roofHeight + 1.5f, SnowHeight, 45f) : SnowHeight;
            Drive(rainGo, rainPs, rainBase, cur.rain, head.position + vel + Vector3.up * yr);
            Drive(snowGo, snowPs, snowBase, cur.snow, head.position + vel * .3f + Vector3.up * ys);
            if (rainGo != null && rainGo.activeSelf)
            {
                // Streaks lean downwind
                float lean = cur.wind * 14f;
                // Wind 0.9 tilts the rain by 12.6° at a fixed 35° yaw.
                rainGo.transform.rotation = Quaternion.Euler(lean, 35f, 0f);
            }
        }

        /// <summary>
        /// Below 0.005 emission stops, but the object stays active until its last particle is gone,
        /// then it is turned off.
        /// </summary>
        static void Drive(GameObject go, ParticleSystem ps, float baseRate, float amount, Vector3 pos)
        {
            if (go == null || ps == null) return;
            if (amount < .005f)
            {
                if (go.activeSelf)
                {
                    if (ps.emissionRate > 0) ps.emissionRate = 0;           // stop emitting, let the rest fall
                    if (ps.particleCount == 0) go.SetActive(false);
                }
                return;
            }
            // The emitter is moved before it is reactivated, so the first particles do not start
            // at the old spot.
            if (!go.activeSelf)
            {
                go.transform.position = pos;
                go.SetActive(true);
                ps.Play(true);
            }
            go.transform.position = pos;
            // Example: rate 4000 at Rain's 0.6 gives 2400/s. The amount is capped at 1.5×. The
            // rate is written only when it differs by more than one.
            float rate = baseRate * Mathf.Min(amount, 1.5f);
            if (Mathf.Abs(ps.emissionRate - rate) > 1f) ps.emissionRate = rate;
        }

        static void UpdateAudio(float dt)
        {
            // --- How enclosed are we? ---
            // Five rays go up from just above the head, one straight and four tilted; the share that hits
            // something is how far indoors we are. The straight one also gives the roof height.
            var head = BoneLib.Player.Head;
            // The rays are cast four times a second, while indoor eases every frame.
            if (head != null && Time.unscaledTime > roofCheckAt)
            {
                roofCheckAt = Time.unscaledTime + .25f;
                int hits = 0;
                var origin = head.position + Vector3.up * .05f;
                // Distance to the first hit straight up, within 40 m. A miss sets -1, which
                // UpdatePrecip reads as no roof.
                roofHeight = Physics.Raycast(origin, Vector3.up, out var hit, 40f, RoofMask, QueryTriggerInteraction.Ignore)
                    ? hit.distance : -1f;
                if (roofHeight > 0) hits++;
                // Each tilted ray leans about 27° from vertical, one per horizontal axis
                // direction.
                var dirs = new[] { new Vector3(.5f, 1, 0), new Vector3(-.5f, 1, 0), new Vector3(0, 1, .5f), new Vector3(0, 1, -.5f) };
                foreach (var d in dirs)
                    if (Physics.Raycast(origin, d.normalized, 40f, RoofMask, QueryTriggerInteraction.Ignore)) hits++;
                // Five rays in all: 3 hits give 0.6.
                indoorTarget = hits / (dirs.Length + 1f);
            }
            // indoor moves at 1.5 per second, so a full swing takes two thirds of a second.
            indoor = Mathf.MoveTowards(indoor, indoorTarget, dt * 1.5f);

            bool on = Settings.WeatherSound;
            float vol = on ? Settings.WeatherVolume : 0;
            // Fully indoors, rain keeps 35% of its volume and wind keeps 50%.
            float roomAtten = 1f - .65f * indoor;

            // Rain is two loops crossfaded by intensity: light, then heavy
            float r = Mathf.Clamp01(cur.rain);
            // Below 0.45 only the light loop plays. At rain 0.6, heavyMix is 0.27, so at volume 1
            // outdoors the light loop plays at about 0.39 and the heavy one at 0.16. At rain 1,
            // heavyMix is 0.99.
            float heavyMix = Mathf.Clamp01((cur.rain - .45f) * 1.8f);
            SetLoop(rainA, vol * r * (1f - heavyMix) * .9f * roomAtten);
            SetLoop(rainB, vol * r * heavyMix * roomAtten);
            SetLoop(windSrc, vol * cur.wind * .7f * (1f - .5f * indoor));
            // Indoors, the cutoff falls to 1100 Hz for rain and wind and to 900 Hz for thunder.
            if (rainLp != null) rainLp.cutoffFrequency = Mathf.Lerp(22000f, 1100f, indoor);
            if (thunderLp != null) thunderLp.cutoffFrequency = Mathf.Lerp(22000f, 900f, indoor);

            // Thunder, delayed by distance: 343 m/s.
            for (int i = pendingThunder.Count - 1; i >= 0; i--)
            {
                // Walks backwards so RemoveAt does not skip entries. Due thunder is removed even
                // when sound is off, so it never piles up. Example: a strike 1000 m away plays
                // about 2.9 s later.
                if (Time.time < pendingThunder[i].at) continue;
                if (thunderSrc != null && pendingThunder[i].clip != null && on)
                    thunderSrc.PlayOneShot(pendingThunder[i].clip, pendingThunder[i].v * vol);
                pendingThunder.RemoveAt(i);
            }
        }

        static void SetLoop(AudioSource s, float v)
        {
            if (s == null || s.clip == null) return;
            s.volume = v;
            // Below 0.002 the loop is stopped rather than left playing silently. A restart begins
            // somewhere in the first 90% of the clip.
            if (v > .002f && !s.isPlaying)
            {
                // Start at a random offset, so restarting a loop does not land on its seam
                s.time = UnityEngine.Random.Range(0f, s.clip.length * .9f);
                s.Play();
            }
            else if (v <= .002f && s.isPlaying) s.Stop();
        }

        // --- LIGHTNING -------------------------------------------------------------------------
        // Each strike is several pulses in quick succession rather than one clean flash.
        static void UpdateLightning(float dt)
        {
            // Strikes run on scaled game time, unlike the blend, so they pause with the game.
            float now = Time.time;

            // Strikes need lightning of at least 0.3, the setting turned on and time not paused.
            // Otherwise the next strike is pushed at least 4 s ahead.
            if (cur.lightning > .3f && Settings.Lightning && Time.timeScale > .01f)
            {
                if (now >= nextStrike) Strike();
            }
            else nextStrike = Mathf.Max(nextStrike, now + 4f);   // nothing banked during a pause or a dry spell

            // Four half-sine pulses, starting at 0, 0.12, 0.22 and 0.5 s. The last ends at 0.7 s,
            // inside the 0.9 s window.
            float e = now - strikeAt;
            float pulses = 0f;
            if (e >= 0f && e < .9f)
            {
                pulses = Pulse(e, 0f, .07f, 1f) + Pulse(e, .12f, .05f, .35f) + Pulse(e, .22f, .12f, .75f) + Pulse(e, .5f, .2f, .25f);
            }
            // Scaled by the strike's distance and by indoors, as set in Strike.
            flash = pulses * strikePower;

            if (bolt != null)
            {
                bool on = flash > .02f;
                if (bolt.enabled != on) bolt.enabled = on;
                // Example: a close strike peaks at flash 1 and a light intensity of 2.2.
                if (on) bolt.intensity = flash * 2.2f;
            }
        }

        // One flash pulse: a half sine over its length
        static float Pulse(float e, float start, float len, float amp)
        {
            // x runs from 0 to 1 across the pulse. The first pulse at e = 0.035 is at x = 0.5,
            // which gives its full amplitude of 1.
            if (e < start || e > start + len) return 0f;
            float x = (e - start) / len;
            return amp * Mathf.Sin(x * Mathf.PI);   // 0 at the ends, peaks in the middle
        }

        static void Strike()
        {
            float now = Time.time;
            // Lightning 1 waits 6–18 s between strikes. Lightning 2 is capped at 1.5, which gives
            // 4–12 s.
            float rate = Mathf.Clamp(cur.lightning, .3f, 1.5f);
            nextStrike = now + UnityEngine.Random.Range(6f, 18f) / rate;

            float dist = UnityEngine.Random.Range(250f, 2600f);
            strikeAt = now;
            // Brightness runs from 1 at 250 m to 0.35 at 2600 m, and is cut by up to 60% indoors.
            strikePower = Mathf.Lerp(1f, .35f, Mathf.InverseLerp(250f, 2600f, dist)) * (1f - .6f * indoor);

            if (boltGo != null)
                boltGo.transform.rotation = Quaternion.Euler(UnityEngine.Random.Range(35f, 70f), UnityEngine.Random.Range(0f, 360f), 0);

            if (thunderClips != null)
            {
                // Under 700 m uses the close clip, under 1500 m the mid clip, otherwise the far
                // clip. Volume falls from 1 to 0.55 over the distance range.
                var clip = dist < 700f ? thunderClips[0] : dist < 1500f ? thunderClips[1] : thunderClips[2];
                float v = Mathf.Lerp(1f, .55f, Mathf.InverseLerp(250f, 2600f, dist));
                // The delay is the distance divided by 343 m/s, the speed of sound.
                pendingThunder.Add((now + dist / 343f, clip, v));
            }
            Core.Debug($"lightning {dist:0} m away");
        }

        public static string Describe()
        {
            // One-line status for logging. It shows the blend progress as a percentage, current
            // values, live particle counts and the indoor share.
            return $"weather {target}{(t<1f?$" (blending {t:P0})":"")}: fog {cur.fog:0.0000}, volumetric {VolumetricFog:0} m, sky {cur.skyAlpha:0.00}/{cur.coverage:0.00}, " +
                $"rain {cur.rain:0.00} ({(rainPs!=null?rainPs.particleCount:0)} drops), snow {cur.snow:0.00} ({(snowPs!=null?snowPs.particleCount:0)}), under roof {indoor:P0}";
        }
    }
}
