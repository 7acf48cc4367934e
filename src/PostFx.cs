/*
 * Builds one global URP post-processing volume with a profile created at runtime, and drives that
 * profile's effect overrides from the mod's settings and the current weather. Ensure creates the
 * object, profile and effect components once, and Apply calls it before running four appliers,
 * each in its own try so one failing effect does not stop the others. Every parameter is either
 * overridden with P or released with Off, and a released parameter leaves that setting to the
 * level's other volumes. Graded values are the level's own value, found by BaseValue scanning the
 * other global volumes, plus the mod and weather offsets. Describe reads the blended stack back as
 * a one-line diagnostic.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Il2CppHorizonBasedAmbientOcclusion.Universal;
using Il2CppInterop.Runtime;
using Il2CppMK.Glow.URP;

namespace BetterLab
{
    public static class PostFx
    {
        /// <summary>
        /// Host object for the volume, kept across scene loads; its layer decides which cameras see
        /// the volume, and FitLayer may change it.
        /// </summary>
        private static GameObject go;
        private static Volume volume;
        /// <summary>
        /// Created with ScriptableObject.CreateInstance rather than loaded from an asset, and used
        /// as the volume's shared profile.
        /// </summary>
        private static VolumeProfile profile;

        /// <summary>
        /// Each effect field stays null when Add could not create that component, and each applier
        /// checks its field first, so a missing effect is skipped instead of throwing.
        /// </summary>
        private static MKGlow mk;
        private static HBAO hbao;
        private static Tonemapping tone;
        private static ColorAdjustments color;
        private static WhiteBalance white;
        private static Vignette vig;
        private static ChromaticAberration chroma;
        private static FilmGrain grain;
        private static Volumetrics volumetrics;
        private static Texture2D lensDirt;
        /// <summary>
        /// Set once creation has thrown; after that Ensure returns false at once on every call
        /// instead of building another GameObject and failing again.
        /// </summary>
        private static bool failed;

        public static bool Ready => volume != null;

        /// <summary>
        /// Gives the layer name followed by its number in parentheses, or "-" before the volume
        /// exists.
        /// </summary>
        public static string Layer => go != null ? $"{LayerMask.LayerToName(go.layer)} ({go.layer})" : "-";

        private static T Add<T>() where T : VolumeComponent
        {
            try
            {
                // The type is passed as an Il2Cpp type and the result is cast back to the managed
                // wrapper; false means no parameter starts overridden, so the component changes
                // nothing until P sets a parameter.
                var c = profile.Add(Il2CppType.Of<T>(), false).Cast<T>();
                c.active = true;
                // The component is referenced only from this runtime profile, so this flag keeps
                // an unused-asset sweep from unloading it.
                c.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return c;
            }
            catch (System.Exception e)
            {
                // Returning null leaves this one effect out and lets Ensure go on adding the rest.
                MelonLogger.Warning($"BetterLab: no {typeof(T).Name} effect ({e.Message})");
                return null;
            }
        }

        public static bool Ensure()
        {
            // Fast path once created; any caller may call this repeatedly.
            if (volume != null) return true;
            if (failed) return false;
            try
            {
                go = new GameObject("BetterLab Volume");
                Object.DontDestroyOnLoad(go);
                volume = go.AddComponent<Volume>();
                volume.isGlobal = true;
                // Priority 100 puts this volume above level volumes with lower priority, so its
                // overridden parameters take precedence in the blend; weight 1 applies them fully.
                volume.priority = 100f;
                volume.weight = 1f;

                profile = ScriptableObject.CreateInstance<VolumeProfile>();
                profile.name = "BetterLab";
                profile.hideFlags = HideFlags.DontUnloadUnusedAsset;

                mk = Add<MKGlow>();
                hbao = Add<HBAO>();
                tone = Add<Tonemapping>();
                color = Add<ColorAdjustments>();
                white = Add<WhiteBalance>();
                vig = Add<Vignette>();
                chroma = Add<ChromaticAberration>();
                grain = Add<FilmGrain>();
                volumetrics = Add<Volumetrics>();

                // The profile is attached only after all components are added, and the same
                // profile object stays in use for the volume's lifetime.
                volume.sharedProfile = profile;
                // The texture may be null; ApplyBloom enables lens dirt only when it is present.
                lensDirt = Assets.Get<Texture2D>("LensDirt");

                MelonLogger.Msg($"BetterLab: volume ready ({profile.components.Count} effects)");
                return true;
            }
            catch (System.Exception e)
            {
                // The partly built object is not torn down, and the flag stops later retries.
                failed = true;
                MelonLogger.Error("BetterLab: could not create the post-processing volume: " + e);
                return false;
            }
        }

        /// Move the volume into a camera's culling layer, so it affects that
        /// camera even if our guess of the default layer was wrong.
        public static void FitLayer(int mask)
        {
            // Nothing to do with no volume, an empty mask, or a mask that already includes the
            // current layer.
            if (go == null || mask == 0 || (mask & (1 << go.layer)) != 0) return;
            // Picks the lowest layer in the mask: with layers 3 and 8 set and the volume on layer
            // 0, it moves to layer 3.
            for (int i = 0; i < 32; i++)
                if ((mask & (1 << i)) != 0)
                {
                    go.layer = i;
                    MelonLogger.Msg($"BetterLab: volume moved to layer {i} ({LayerMask.LayerToName(i)})");
                    return;
                }
        }

        // ---- overridden-parameter helpers ----------------------------------

        private static void P<T>(VolumeParameter<T> p, T v)
        {
            // The override flag is what makes the blend use this value; setting the value alone
            // would change nothing.
            p.overrideState = true;
            p.value = v;
        }

        private static void Off(VolumeParameter p)
        {
            // Only the flag is cleared; the old value stays on the parameter but no longer takes
            // part in the blend. Null parameters are ignored.
            if (p != null) p.overrideState = false;
        }

        /// <summary>
        /// Overrides with the clamped value when set is true, and releases the parameter otherwise;
        /// for example, a contrast of 120 is written as 100.
        /// </summary>
        private static void Grading(bool set, VolumeParameter<float> p, float v, float min, float max)
        {
            if (set) P(p, Mathf.Clamp(v, min, max));
            else Off(p);
        }

        /// The level's own value for a parameter, as another volume in the
        /// scene sets it. Weather is offsets relative to this, so it works
        /// with whatever the map's lighting rig considers normal.
        private static T BaseValue<T, TC>(System.Func<TC, VolumeParameter<T>> sel, T def) where TC : VolumeComponent
        {
            try
            {
                // Scans every registered volume except this one and keeps the value from the
                // highest-priority active global volume with weight above zero whose matching
                // component overrides the parameter. The other volume's weight does not scale the
                // value.
                var vols = VolumeManager.instance.m_Volumes;
                float best = float.MinValue;
                T val = def;
                for (int i = 0; vols != null && i < vols.Count; i++)
                {
                    var v = vols[i];
                    // Volumes are compared by native pointer to skip this mod's own volume, whose
                    // overrides would otherwise feed back into the base.
                    if (v == null || v.Pointer == volume.Pointer) continue;
                    // Volumes below the best priority found so far are skipped, but an equal
                    // priority still passes, so among volumes of equal priority the later one in
                    // the list wins.
                    if (!v.isActiveAndEnabled || !v.isGlobal || v.weight <= 0 || v.priority < best) continue;
                    // Reading profile when no instance exists would make Unity instantiate one, so
                    // sharedProfile is read instead in that case.
                    var pr = v.HasInstantiatedProfile() ? v.profile : v.sharedProfile;
                    if (pr == null) continue;
                    var cs = pr.components;
                    for (int j = 0; j < cs.Count; j++)
                    {
                        // TryCast yields null for components of other types, which are skipped
                        // along with inactive ones.
                        var c = cs[j]?.TryCast<TC>();
                        if (c == null || !c.active) continue;
                        var p = sel(c);
                        // Only overridden parameters count. For example, priority 0 setting
                        // exposure 1 and priority 5 with exposure not overridden give 1; if
                        // priority 5 also overrode 0.5, the result would be 0.5.
                        if (p != null && p.overrideState)
                        {
                            val = p.value;
                            best = v.priority;
                        }
                    }
                }
                // If no volume overrides the parameter, the caller's default comes back; any
                // exception also yields the default.
                return val;
            }
            catch { return def; }
        }

        /// <summary>
        /// Fixes the value type to float so callers can pass a lambda without naming both type
        /// arguments.
        /// </summary>
        private static float Base<TC>(System.Func<TC, VolumeParameter<float>> sel, float def) where TC : VolumeComponent
            => BaseValue(sel, def);

        private static Color BaseColor<TC>(System.Func<TC, VolumeParameter<Color>> sel, Color def) where TC : VolumeComponent
            => BaseValue(sel, def);

        // ---- applying ------------------------------------------------------

        public static void Apply()
        {
            // Without a volume nothing is applied; the mod flag and weather values are read once
            // and shared by all four appliers.
            if (!Ensure()) return;
            bool on = Settings.Enabled;
            var w = Weather.Grade;
            float flash = Weather.Flash;

            // Each effect is isolated so an exception in one still lets the rest be applied in the
            // same call.
            try { ApplyBloom(on, w); } catch (System.Exception e) { Core.Warn("bloom: " + e.Message); }
            try { ApplyAo(on); } catch (System.Exception e) { Core.Warn("ao: " + e.Message); }
            try { ApplyGrading(on, w, flash); } catch (System.Exception e) { Core.Warn("grading: " + e.Message); }
            try { ApplyVolumetrics(on); } catch (System.Exception e) { Core.Warn("volumetrics: " + e.Message); }
        }

        private static void ApplyBloom(bool on, Grade w)
        {
            if (mk == null) return;

            // With the mod off, bloom falls to Game mode, which releases intensity and scattering.
            BloomMode mode = on ? Settings.Bloom : BloomMode.Game;
            // Weather bloom scales intensity: w.bloom 0.2 gives a factor of 1.2, so Soft becomes
            // 1.8 × 1.2 = 2.16.
            float weather = 1f + w.bloom;
            switch (mode)
            {
                case BloomMode.Off:
                    P(mk.bloomIntensity, 0f);
                    Off(mk.bloomScattering);
                    break;
                case BloomMode.Soft:
                    P(mk.bloomIntensity, 1.8f * weather);
                    P(mk.bloomScattering, 6f);
                    break;
                case BloomMode.Normal:
                    P(mk.bloomIntensity, 3f * weather);
                    P(mk.bloomScattering, 7f);
                    break;
                case BloomMode.Strong:
                    P(mk.bloomIntensity, 4.5f * weather);
                    P(mk.bloomScattering, 8f);
                    break;
                // Game with weather active scales the level's own intensity (3 if none is found);
                // for example, a base of 3 with w.bloom -0.5 gives 1.5.
                default:
                    // The stock grade is out of scope, but weather still has to
                    // be able to change the bloom.
                    if (on && Mathf.Abs(w.bloom) > 0.01f)
                        P(mk.bloomIntensity, Base<MKGlow>(c => c.bloomIntensity, 3f) * weather);
                    else Off(mk.bloomIntensity);
                    Off(mk.bloomScattering);
                    break;
            }

            // Game, and turning the mod off, release the quality override, so the level's own glow
            // quality returns.
            Quality4 q = on ? Settings.BloomQuality : Quality4.Off;
            // Both Off and Game release quality, and the mod being off maps to Off.
            if (q == Quality4.Off || q == Quality4.Game)
                Off(mk.quality);
            else
            {
                Il2CppMK.Glow.Quality gq;
                switch (q)
                {
                    case Quality4.Low: gq = Il2CppMK.Glow.Quality.Low; break;
                    case Quality4.Medium: gq = Il2CppMK.Glow.Quality.Medium; break;
                    case Quality4.High: gq = Il2CppMK.Glow.Quality.High; break;
                    // Any value other than Low, Medium or High maps to Ultra.
                    default: gq = Il2CppMK.Glow.Quality.Ultra; break;
                }
                P(mk.quality, gq);
            }

            // The four flare parameters are always set or released together, so no partial flare
            // state remains after switching off.
            if (on && Settings.LensFlare)
            {
                P(mk.allowLensFlare, true);
                P(mk.lensFlareStyle, Il2CppMK.Glow.LensFlareStyle.Average);
                P(mk.lensFlareGhostIntensity, 0.7f);
                P(mk.lensFlareHaloIntensity, 0.6f);
            }
            else
            {
                Off(mk.allowLensFlare); Off(mk.lensFlareStyle);
                Off(mk.lensFlareGhostIntensity); Off(mk.lensFlareHaloIntensity);
            }

            if (on && Settings.Glare)
            {
                P(mk.allowGlare, true);
                P(mk.glareStyle, Il2CppMK.Glow.GlareStyle.Line);
                P(mk.glareIntensity, 0.8f);
                P(mk.glareBlend, 0.33f);
                P(mk.glareScattering, 2f);
                // Highlights only, so it flares off the lamps and the sun
                // instead of wetting the whole image.
                P(mk.glareThreshold, new Il2CppMK.Glow.MinMaxRange { minValue = 1.4f, maxValue = 10f });
            }
            else
            {
                Off(mk.allowGlare); Off(mk.glareStyle); Off(mk.glareIntensity);
                Off(mk.glareBlend); Off(mk.glareScattering); Off(mk.glareThreshold);
            }

            // Lens dirt also needs the texture loaded in Ensure; without it, the lens surface
            // parameters are released even when the setting is on.
            if (on && Settings.LensDirt && lensDirt != null)
            {
                P(mk.allowLensSurface, true);
                P(mk.lensSurfaceDirtTexture, lensDirt);
                P(mk.lensSurfaceDirtIntensity, 2.5f);
            }
            else
            {
                Off(mk.allowLensSurface); Off(mk.lensSurfaceDirtTexture); Off(mk.lensSurfaceDirtIntensity);
            }
        }

        /// <summary>
        /// Nothing is done when the HBAO component could not be added.
        /// </summary>
        private static void ApplyAo(bool on)
        {
            if (hbao == null) return;
            AoMode m = on ? Settings.Ao : AoMode.Off;
            // Every HBAO parameter that any mode sets is released here, for Off and for Game, so
            // switching from UltraGI to Off leaves no colour bleeding or saturation behind.
            if (m == AoMode.Off || m == AoMode.Game)
            {
                Off(hbao.intensity); Off(hbao.quality); Off(hbao.resolution);
                Off(hbao.radius); Off(hbao.mode); Off(hbao.blurType);
                Off(hbao.useMultiBounce); Off(hbao.colorBleedingEnabled);
                Off(hbao.saturation); Off(hbao.perPixelNormals);
                Off(hbao.noiseType); Off(hbao.bias);
                return;
            }

            // These four settings are shared by every active mode, Low through UltraGI.
            P(hbao.mode, HBAO.Mode.LitAO);
            P(hbao.perPixelNormals, HBAO.PerPixelNormals.Camera);
            // Structured noise instead of the default dither.
            P(hbao.noiseType, HBAO.NoiseType.InterleavedGradientNoise);
            P(hbao.bias, 0.172f);

            // Each mode sets quality, resolution, intensity, radius, blur, multi-bounce and colour
            // bleeding; only UltraGI enables colour bleeding and sets saturation.
            switch (m)
            {
                case AoMode.Low:
                    P(hbao.quality, HBAO.Quality.Low);
                    P(hbao.resolution, HBAO.Resolution.Half);
                    P(hbao.intensity, 1.5f);
                    P(hbao.radius, 0.3f);
                    P(hbao.blurType, HBAO.BlurType.Narrow);
                    P(hbao.useMultiBounce, true);
                    P(hbao.colorBleedingEnabled, false);
                    break;
                case AoMode.Medium:
                    P(hbao.quality, HBAO.Quality.Medium);
                    P(hbao.resolution, HBAO.Resolution.Full);
                    P(hbao.intensity, 1.8f);
                    P(hbao.radius, 0.3f);
                    P(hbao.blurType, HBAO.BlurType.Narrow);
                    P(hbao.useMultiBounce, true);
                    P(hbao.colorBleedingEnabled, false);
                    break;
                case AoMode.High:
                    P(hbao.quality, HBAO.Quality.Highest);
                    P(hbao.resolution, HBAO.Resolution.Full);
                    P(hbao.intensity, 2.1f);
                    P(hbao.radius, 0.35f);
                    P(hbao.blurType, HBAO.BlurType.Narrow);
                    P(hbao.useMultiBounce, true);
                    P(hbao.colorBleedingEnabled, false);
                    break;
                case AoMode.UltraGI:
                    P(hbao.quality, HBAO.Quality.Highest);
                    P(hbao.resolution, HBAO.Resolution.Full);
                    P(hbao.intensity, 2.2f);
                    P(hbao.radius, 0.45f);
                    P(hbao.blurType, HBAO.BlurType.Medium);
                    P(hbao.useMultiBounce, true);
                    P(hbao.colorBleedingEnabled, true);
                    P(hbao.saturation, 1.6f);
                    break;
            }
        }

        private static void ApplyGrading(bool on, Grade w, float flash)
        {
            ToneMap tm = on ? Settings.Tonemap : ToneMap.Game;
            if (tone != null)
            {
                // Game releases the mode; Neutral and ACES map directly, and any other choice
                // overrides the mode with None.
                if (tm == ToneMap.Game) Off(tone.mode);
                else P(tone.mode, tm switch
                {
                    ToneMap.Neutral => TonemappingMode.Neutral,
                    ToneMap.ACES => TonemappingMode.ACES,
                    _ => TonemappingMode.None,
                });
            }

            // Offsets add up before the level's base is added: setting 0.2, weather -0.5 and flash
            // 1 give 0.2 - 0.5 + 1.6 = 1.3.
            float exposure = (on ? Settings.Exposure : 0f) + w.exposure + flash * 1.6f;
            float contrast = (on ? Settings.Contrast : 0f) + w.contrast;
            float saturation = (on ? Settings.Saturation : 0f) + w.saturation;

            if (color != null)
            {
                // These are the map's own values plus our adjustment, so
                // turning an effect off puts the map's grade back rather than
                // zeroing it.
                Grading(on && Mathf.Abs(exposure) > 0.001f, color.postExposure,
                    Base<ColorAdjustments>(c => c.postExposure, 0f) + exposure, -10f, 10f);
                // Each Grading call is gated on the mod being on, so with the mod off even weather
                // offsets are released.
                Grading(on && Mathf.Abs(contrast) > 0.01f, color.contrast,
                    Base<ColorAdjustments>(c => c.contrast, 0f) + contrast, -100f, 100f);
                Grading(on && Mathf.Abs(saturation) > 0.01f, color.saturation,
                    Base<ColorAdjustments>(c => c.saturation, 0f) + saturation, -100f, 100f);
                // The weather filter multiplies the level's filter channel by channel, starting
                // from white when the level sets none.
                if (on && Weather.Active) P(color.colorFilter, BaseColor<ColorAdjustments>(c => c.colorFilter, Color.white) * w.filter);
                else Off(color.colorFilter);
            }

            float temp = (on ? Settings.Temperature : 0f) + w.temperature;
            if (white != null)
            {
                // Temperature combines the mod setting with weather; both are gated on the mod
                // being on.
                Grading(on && Mathf.Abs(temp) > 0.01f, white.temperature,
                    Base<WhiteBalance>(c => c.temperature, 0f) + temp, -100f, 100f);
                // The level's own tint is left as it is; weather only lays its
                // tint on top of it.
                Grading(on && Mathf.Abs(w.tint) > 0.01f, white.tint,
                    Base<WhiteBalance>(c => c.tint, 0f) + w.tint, -100f, 100f);
            }

            float vign = (on ? Settings.Vignette : 0f) + w.vignette;
            if (vig != null)
            {
                // Vignette is only overridden when the combined amount is positive; zero or
                // negative releases it.
                if (on && vign > 0.001f)
                {
                    // Keep the level's own vignette if it has one.
                    vign = Mathf.Max(vign, Base<Vignette>(c => c.intensity, 0f) + w.vignette);
                    // Example: setting 0.3 and weather 0.1 give 0.4; a level vignette of 0.4 gives
                    // 0.5, which wins and is written after clamping to 0..1.
                    P(vig.intensity, Mathf.Clamp01(vign));
                    P(vig.smoothness, 0.45f);
                    P(vig.color, Color.black);
                }
                else { Off(vig.intensity); Off(vig.smoothness); Off(vig.color); }
            }

            if (chroma != null)
            {
                // Unlike the graded values, chromatic aberration uses the setting directly with no
                // level base or weather offset.
                if (on && Settings.Chroma > 0.001f) P(chroma.intensity, Settings.Chroma);
                else Off(chroma.intensity);
            }

            if (grain != null)
            {
                // Type, intensity and response are overridden or released together.
                if (on && Settings.Grain > 0.001f)
                {
                    P(grain.type, FilmGrainLookup.Thin2);
                    P(grain.intensity, Settings.Grain);
                    P(grain.response, 0.8f);
                }
                else { Off(grain.type); Off(grain.intensity); Off(grain.response); }
            }
        }

        private static void ApplyVolumetrics(bool on)
        {
            // Nothing is done when the Volumetrics component could not be added.
            if (volumetrics == null) return;
            GodRays g = on ? Settings.GodRays : GodRays.Game;

            // The base view distance is the map's own; the rays are a
            // fraction of it, which keeps the fog pass cheap as well as moody.
            float baseDist = (g == GodRays.Normal || g == GodRays.Strong)
                ? Base<Volumetrics>(c => c.FogViewDistance, 50f) : 50f;
            // Off, like the default case, gives 0: no fog override unless weather supplies one, so
            // the level keeps its own distance. For example, a base of 200 m gives 120 m on Normal
            // and 80 m on Strong, and a base of 50 m gives 30 m, clamped up to 40 m on Normal.
            float dist = g switch
            {
                GodRays.Off => 0f,
                GodRays.Normal => Mathf.Clamp(baseDist * 0.6f, 40f, 150f),
                GodRays.Strong => Mathf.Clamp(baseDist * 0.4f, 30f, 100f),
                _ => 0f,
            };

            // Weather can turn the fog pass on by itself, at a distance of its
            // own, and caps the distance otherwise.
            float wx = on ? Weather.VolumetricFog : 0f;
            // Weather caps an existing distance or supplies one: 120 with weather 60 gives 60, and
            // 0 with weather 80 gives 80.
            if (wx > 0f) dist = dist > 0 ? Mathf.Min(dist, wx) : wx;
            if (dist > 0)
                P(volumetrics.FogViewDistance, dist);
            else
                Off(volumetrics.FogViewDistance);

            // Strong gets a 1.5 multiplier and Normal 1.25; any other mode, or the mod off,
            // releases it.
            if (on && (g == GodRays.Normal || g == GodRays.Strong))
                P(volumetrics.GlobalStaticLightMultiplier, g == GodRays.Strong ? 1.5f : 1.25f);
            else
                Off(volumetrics.GlobalStaticLightMultiplier);

            // Height limits and albedo follow only weather fog, not the god-ray setting.
            bool fog = wx > 0;
            if (fog)
            {
                // Fog at every height, before the distance cuts it off.
                P(volumetrics.FogBaseHeight, -10000f);
                P(volumetrics.FogMaxHeight, 10000f);
                P(volumetrics.VolumetricAlbedo, Weather.FogAlbedo);
            }
            else
            {
                Off(volumetrics.FogBaseHeight);
                Off(volumetrics.FogMaxHeight);
                Off(volumetrics.VolumetricAlbedo);
            }

            // A weather sky cubemap overrides the sky texture and clears the null-sky flag;
            // without one, both are released.
            Cubemap cube = on ? Weather.SkyCube : null;
            if (cube != null)
            {
                P(volumetrics.SkyTexture, cube);
                P(volumetrics.isNullSky, false);
            }
            else
            {
                Off(volumetrics.SkyTexture);
                Off(volumetrics.isNullSky);
            }
        }

        public static string Describe()
        {
            // Reports before any access to the stack when Ensure has not yet succeeded.
            if (volume == null) return "volume not created";
            try
            {
                var stack = VolumeManager.instance.stack;
                // Each lookup may be null when the stack holds no such component, and that part of
                // the report then reads "no ..." or is left out.
                var mk2 = stack.GetComponent(Il2CppType.Of<MKGlow>())?.TryCast<MKGlow>();
                var hbao2 = stack.GetComponent(Il2CppType.Of<HBAO>())?.TryCast<HBAO>();
                var tone2 = stack.GetComponent(Il2CppType.Of<Tonemapping>())?.TryCast<Tonemapping>();
                var vol = stack.GetComponent(Il2CppType.Of<Volumetrics>())?.TryCast<Volumetrics>();
                // Values, not the override flags: overriding with the default
                // value does nothing, so "overridden" is not how to tell
                // whether the intervention was silent.
                return $"volume layer {Layer}, priority {volume.priority}; stack: " +
                    (mk2 != null ? $"MKGlow {mk2.bloomIntensity.value:0.0} q{mk2.quality.value} flare {mk2.allowLensFlare.value} glare {mk2.allowGlare.value}; " : "no MKGlow; ") +
                    (hbao2 != null ? $"HBAO {hbao2.intensity.value:0.0} {hbao2.quality.value} {hbao2.mode.value} bleed {hbao2.colorBleedingEnabled.value}; " : "no HBAO; ") +
                    (tone2 != null ? $"tonemap {tone2.mode.value}; " : "") +
                    (vol != null ? $"volumetric fog {vol.FogViewDistance.value:0} m, light x{vol.GlobalStaticLightMultiplier.value:0.00}" : "");
            }
            catch (System.Exception e) { return "stack: " + e.Message; }
        }
    }
}
