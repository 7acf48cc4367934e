// Stand-in for the game itself (the host's part), with MelonLoader's part of loading a mod: it keeps two
// URP assets for its quality switch, loads the mod through its MelonInfo, builds a small level (a player
// rig with a URP camera, a sun, fog, a level volume with its own grade, a few textures), runs the frame
// loop and takes the start's commands: menu presses, waits, the frame time, a new level, the quality switch.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime;
using Il2CppMK.Glow.URP;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace GameHost
{
    public static class Game
    {
        private static MelonMod mod;
        private static readonly List<Object> level = new();
        private static UniversalRenderPipelineAsset high, low;

        /// <summary>The game's frame time in milliseconds.</summary>
        public static float FrameMs { get; set; } = 1000f / 90f;

        /// <summary>Sets up the game's pipeline, loads the mod from its assembly file, then the level.</summary>
        public static void Start(string modPath)
        {
            high = Asset("UniversalRP-HighQuality", 1f, 4, 80f);
            low = Asset("UniversalRP-LowQuality", 0.8f, 2, 40f);
            QualitySettings.renderPipeline = high;
            QualitySettings.lodBias = 1.5f;
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.Enable;
            LayerMask.names[6] = "PostProcessing";

            var info = Assembly.LoadFrom(modPath).GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException(modPath + " has no MelonInfo");
            mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance();
            mod.OnInitializeMelon();
            LoadLevel();
        }

        private static UniversalRenderPipelineAsset Asset(string name, float scale, int msaa, float shadows)
        {
            var rd = ScriptableObject.CreateInstance<UniversalRendererData>();
            rd.name = "ForwardRenderer";
            rd.postProcessData = ScriptableObject.CreateInstance<PostProcessData>();
            foreach (var f in new[] { "HBAO", "Volumetrics" })
                rd.rendererFeatures.Add(new ScriptableRendererFeature { name = f });
            return new UniversalRenderPipelineAsset
            {
                name = name, renderScale = scale, msaaSampleCount = msaa, shadowDistance = shadows, m_ShadowCascadeCount = 2,
                m_SoftShadowsSupported = true, m_RequireDepthTexture = true, m_RendererDataList = new(rd),
            };
        }

        /// <summary>Unloads the level that it made, builds it again and raises BoneLib's level-loaded event.</summary>
        public static void LoadLevel()
        {
            foreach (var o in level) Object.Destroy(o);
            level.Clear();

            var rig = Keep(new GameObject("[RigManager]"));
            var head = new GameObject("Head");
            head.transform.SetParent(rig.transform, false);
            head.transform.position = new Vector3(0f, 1.7f, 0f);
            head.AddComponent<Camera>();
            var data = head.AddComponent<UniversalAdditionalCameraData>();
            data.renderPostProcessing = true;
            data.volumeLayerMask = 1 << 6;
            Player.RigManager = rig;
            Player.Head = head.transform;

            var sun = Keep(new GameObject("Sun")).AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.intensity = 1.5f;
            sun.color = new Color(1f, 0.95f, 0.88f);
            sun.transform.rotation = Quaternion.Euler(50f, 30f, 0f);
            RenderSettings.sun = sun;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogDensity = 0.002f;
            RenderSettings.fogColor = new Color(0.62f, 0.7f, 0.78f);

            var volume = Keep(new GameObject("Level Volume")).AddComponent<Volume>();
            volume.sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            var color = Effect<ColorAdjustments>(volume);
            Set(color.contrast, 10f);
            Set(color.saturation, 5f);
            Set(color.postExposure, 0.2f);
            Set(Effect<MKGlow>(volume).bloomIntensity, 2f);
            Set(Effect<Volumetrics>(volume).FogViewDistance, 200f);

            foreach (var (name, size, mips) in new[] { ("Wall_Albedo", 1024, true), ("Floor_Normal", 512, true), ("Lightmap-0_comp_light", 1024, true), ("UI_Font", 256, false) })
                Keep(new Texture2D(size, size, TextureFormat.RGBA32, mips) { name = name });

            Hooking.LevelLoaded(new LevelInfo());
        }

        private static T Keep<T>(T o) where T : Object
        {
            level.Add(o);
            return o;
        }

        private static T Effect<T>(Volume v) where T : VolumeComponent => v.sharedProfile.Add(Il2CppType.Of<T>(), false).Cast<T>();

        /// <summary>Gives a volume parameter its own value, as a level's volume does.</summary>
        public static void Set<T>(VolumeParameter<T> p, T v)
        {
            p.overrideState = true;
            p.value = v;
        }

        /// <summary>The game's quality switch: the other pipeline asset becomes active.</summary>
        public static void SwitchQuality() => QualitySettings.renderPipeline = QualitySettings.renderPipeline == high ? low : high;

        /// <summary>One frame: time advances, coroutines step, then the mod's update and late update.</summary>
        public static void Frame()
        {
            float dt = FrameMs / 1000f;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            Time.time += dt * Time.timeScale;
            MelonCoroutines.Step();
            mod.OnUpdate();
            mod.OnLateUpdate();
        }

        public static void Wait(float seconds)
        {
            for (int i = (int)MathF.Round(seconds * 1000f / FrameMs); i > 0; i--) Frame();
        }

        /// <summary>Every menu element by its path: "Page/Element", or the element alone on a mod's own page.</summary>
        public static Dictionary<string, Element> Menu()
        {
            var all = new Dictionary<string, Element>();
            void Walk(Page p, string prefix)
            {
                foreach (var e in p.Elements)
                    if (e is PageLinkElement link) Walk(link.LinkedPage, prefix + link.ElementName + "/");
                    else all[prefix + e.ElementName] = e;
            }
            foreach (var modPage in Page.Root.Elements.OfType<PageLinkElement>()) Walk(modPage.LinkedPage, "");
            return all;
        }

        /// <summary>Runs one command of the start (see README); unknown ones are said so and skipped.</summary>
        public static void Run(string line)
        {
            line = line.Trim();
            var word = line.Split(' ', 2);
            var arg = word.Length > 1 && float.TryParse(word[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var a) ? a : (float?)null;
            switch (word[0])
            {
                case "": break;
                case "wait" when arg != null: Wait(arg.Value); break;
                case "frame" when arg > 0: FrameMs = arg.Value; break;
                case "level": LoadLevel(); break;
                case "quality": SwitchQuality(); break;
                default: Press(line); break;
            }
        }

        /// <summary>Presses an element as a player does until it shows the value, says what it shows, then lets a frame run.</summary>
        private static void Press(string line)
        {
            var menu = Menu();
            string path = line, value = null;
            int sp = line.LastIndexOf(' ');
            if (!menu.ContainsKey(line) && sp > 0) { path = line[..sp]; value = line[(sp + 1)..]; }
            if (!menu.TryGetValue(path, out var el)) { Console.WriteLine($"no menu element '{path}'"); return; }

            if (value == null) el.Press();
            else if (el is BoolElement b && bool.TryParse(value, out var bv)) { if (b.Value != bv) b.Press(); }
            else if (el is EnumElement e && Enum.TryParse(e.Value.GetType(), value, true, out var ev) && Enum.IsDefined(e.Value.GetType(), ev))
                while (!e.Value.Equals(ev)) e.Press();
            else if (el is FloatElement f && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var fv)
                && fv >= f.MinValue - 1e-4f && fv <= f.MaxValue + 1e-4f && MathF.Round((fv - f.Value) / f.Increment) is var n
                && MathF.Abs((fv - f.Value) / f.Increment - n) < 1e-3f)
                for (int i = 0; i < MathF.Abs(n); i++) f.Press(MathF.Sign(n));
            else { Console.WriteLine($"'{path}' has no value '{value}'"); return; }
            var shown = el switch
            {
                BoolElement b => b.Value.ToString(),
                EnumElement e => e.Value.ToString(),
                FloatElement f => f.Value.ToString("0.###", CultureInfo.InvariantCulture),
                _ => null,
            };
            if (shown != null) Console.WriteLine($"menu {path}: {shown}");
            Frame();
        }
    }
}
