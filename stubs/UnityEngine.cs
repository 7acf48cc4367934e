// Stand-in for the Unity engine as the game ships it (UnityEngine, UnityEngine.XR, UnityEngine.Rendering and
// the game's URP fork with its SSR, FSR and Volumetrics fields). Nothing is drawn: objects keep the state
// they are given, every created object can be found, the volume stack takes the highest-priority override,
// the maths computes as Unity defines it, and the headset's display runs at 90 Hz.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightmapBakeType { Mixed = 1, Baked = 2, Realtime = 4 }
    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum TextureFormat { RGBA32 = 4, RGBAHalf = 17 }
    public enum CubemapFace { PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }
    public struct LightBakingOutput { public LightmapBakeType lightmapBakeType; }
    public struct RaycastHit { public float distance; }

    public class Object : Il2CppObjectBase
    {
        internal static readonly List<Object> all = new();
        internal bool destroyed;
        public Object() => all.Add(this);
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        // The host unloads only what its level made, so whatever a mod makes outlives a level load.
        public static void DontDestroyOnLoad(Object o) { }
        /// <summary>
        /// Returns inactive objects too, exactly as FindObjectsOfTypeAll does, whereas Unity's
        /// FindObjectsOfType leaves out inactive objects and assets.
        /// </summary>
        public static Object[] FindObjectsOfType(Il2CppSystem.Type type) => Resources.FindObjectsOfTypeAll(type);
        /// <summary>
        /// Works only on a GameObject, so any other original throws InvalidCastException, and the
        /// clone keeps the original's name, unlike Unity, which clones any Object and appends
        /// "(Clone)".
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)(Object)((GameObject)(Object)original).Clone(parent);

        /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
        public static void Destroy(Object o)
        {
            if (o is GameObject go)
            {
                foreach (var c in go.transform.children.ToArray()) Destroy(c.gameObject);
                foreach (var c in go.components) Destroy(c);
            }
            if (o is Volume v) VolumeManager.instance.m_Volumes.Remove(v);
            // Destruction is immediate here, and a destroyed component stays in its GameObject's
            // list, where GetComponent can still return it; Unity destroys at the end of the frame
            // and then drops the component.
            o.destroyed = true;
            all.Remove(o);
        }

        internal Object Copy()
        {
            var o = (Object)MemberwiseClone();
            o.Pointer = Il2CppObjectBase.Next();
            all.Add(o);
            return o;
        }

        private static bool Alive(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => !(Alive(a) || Alive(b)) || ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u && this == u;
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        internal Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        internal GameObject Clone(Transform parent)
        {
            var go = new GameObject(name) { layer = layer, activeSelf = activeSelf };
            foreach (var c in components.Where(c => c is not Transform))
            {
                var k = (Component)c.Copy();
                k.gameObject = go;
                go.components.Add(k);
            }
            go.transform.position = transform.position;
            go.transform.rotation = transform.rotation;
            go.transform.localScale = transform.localScale;
            go.transform.SetParent(parent, false);
            foreach (var child in transform.children) child.gameObject.Clone(go.transform);
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        /// <summary>
        /// Position is stored as given and never follows the parent, and SetParent ignores
        /// worldPositionStays, so moving a parent leaves its children in place; in Unity the world
        /// position derives from the parent chain.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 forward => rotation * new Vector3(0, 0, 1);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        /// <summary>
        /// Matches only a direct child's name; Unity's Find also takes a slash-separated path to
        /// deeper children.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class Camera : Behaviour
    {
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>
        /// Picks the first active, enabled camera in creation order whatever its tag, where Unity's
        /// Camera.main looks only for a camera tagged MainCamera.
        /// </summary>
        public static Camera main => all.OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled);
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
        public LightBakingOutput bakingOutput { get; set; } = new() { lightmapBakeType = LightmapBakeType.Realtime };
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> values = new();
        public void SetColor(string n, Color c) => values[n] = c;
        public void SetFloat(string n, float f) => values[n] = f;
        public void SetVector(string n, Vector4 v) => values[n] = v;
        public float GetFloat(string n) => values.TryGetValue(n, out var v) ? (float)v : 0f;
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class ParticleSystem : Component
    {
        public float emissionRate { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>Particles live one second: a playing, active system holds one second's emission.</summary>
        public int particleCount => isPlaying && gameObject.activeInHierarchy ? (int)emissionRate : 0;
        /// <summary>
        /// The withChildren argument is ignored, so child systems are never started, unlike Unity,
        /// where true plays them too.
        /// </summary>
        public void Play(bool withChildren) => isPlaying = true;
    }

    public sealed class AudioClip : Object
    {
        public float length { get; set; }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public float time { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>Every one-shot played, with its volume: nothing is heard here.</summary>
        public readonly List<(AudioClip clip, float volume, float at)> oneShots = new();
        /// <summary>
        /// Playback never advances: isPlaying stays true until Stop and time does not move, while
        /// Unity ends a non-looping clip at its length.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip c, float volumeScale) => oneShots.Add((c, volumeScale, Time.time));
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public class Texture : Object
    {
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public int mipmapCount { get; protected set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            if (mipChain) mipmapCount = (int)Math.Log2(Math.Max(width, height)) + 1;
        }
    }

    public sealed class Cubemap : Texture
    {
        private readonly Color[][] faces = new Color[6][];
        private readonly int width;

        public Cubemap(int width, TextureFormat format, bool mipChain)
        {
            this.width = width;
            if (mipChain) mipmapCount = (int)Math.Log2(width) + 1;
        }

        /// <summary>
        /// The miplevel argument is ignored and each face keeps a single array, so Apply has
        /// nothing left to do.
        /// </summary>
        public void SetPixels(Il2CppStructArray<Color> colors, CubemapFace face, int miplevel)
        {
            var px = new Color[colors.Length];
            for (int i = 0; i < px.Length; i++) px[i] = colors[i];
            faces[(int)face] = px;
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        /// <summary>
        /// Reads the stored array directly: a face never set gives default (all channels 0), and an
        /// x past the width lands on the next row or throws, unlike Unity, which applies the
        /// texture's wrap mode.
        /// </summary>
        public Color GetPixel(CubemapFace face, int x, int y) => faces[(int)face]?[y * width + x] ?? default;
    }

    /// <summary>
    /// Reads the placeholder bundle: a first line that says what it is, then one asset a line,
    /// "name Type", and for a GameObject its components, "Child/Component" for a child's, and
    /// "=rate" after a ParticleSystem for its emission rate.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new();

        public static AssetBundle LoadFromFile(string path)
        {
            var b = new AssetBundle();
            foreach (var line in File.ReadLines(path).Skip(1))
            {
                var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (p.Length < 2) continue;
                Object a = p[1] switch
                {
                    "GameObject" => Prefab(p[0], p.Skip(2)),
                    "AudioClip" => new AudioClip(),
                    "Texture2D" => new Texture2D(256, 256, TextureFormat.RGBA32, false),
                    _ => throw new InvalidDataException("unknown asset type " + p[1]),
                };
                a.name = p[0];
                b.assets[p[0]] = a;
            }
            return b;
        }

        private static GameObject Prefab(string name, IEnumerable<string> parts)
        {
            var go = new GameObject(name);
            foreach (var part in parts)
            {
                var owner = go;
                var spec = part.Split('=');
                var path = spec[0].Split('/');
                if (path.Length == 2)
                {
                    owner = new GameObject(path[0]);
                    owner.transform.SetParent(go.transform, false);
                }
                var c = owner.AddComponent(Type.GetType("UnityEngine." + path[^1], true));
                if (c is MeshRenderer r) r.sharedMaterial = new Material { name = name };
                if (c is ParticleSystem ps) ps.emissionRate = float.Parse(spec[1], System.Globalization.CultureInfo.InvariantCulture);
            }
            return go;
        }

        /// <summary>
        /// Names come back as written in the file; a Unity bundle lists lower-case asset paths.
        /// </summary>
        public string[] GetAllAssetNames() => assets.Keys.ToArray();

        public Object LoadAsset(string name, Il2CppSystem.Type type)
            => assets.TryGetValue(name, out var a) && type.SystemType.IsInstanceOfType(a) ? a : null;
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Il2CppSystem.Type type) => Object.all.Where(type.SystemType.IsInstanceOfType).ToArray();
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static Color fogColor { get; set; } = new(0.5f, 0.5f, 0.5f);
        public static Light sun { get; set; }
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static RenderPipelineAsset renderPipeline { get; set; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static class Random
    {
        private static readonly System.Random rng = new();
        /// <summary>
        /// The maximum is never returned here, unlike Unity's float Range, which includes both
        /// ends, and the sequence cannot be seeded.
        /// </summary>
        public static float Range(float min, float max) => min + (max - min) * rng.NextSingle();
    }

    /// <summary>No colliders: every ray goes to open sky.</summary>
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hit = default;
            return false;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) => false;
    }

    public struct LayerMask
    {
        internal static readonly string[] names = new[] { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" }
            .Concat(Enumerable.Repeat("", 26)).ToArray();
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new() { value = v };
        public static string LayerToName(int layer) => names[layer];
    }

    public static class SubsystemManager
    {
        public static void GetInstances<T>(Il2CppSystem.Collections.Generic.List<T> list)
        {
            // Each call adds a newly made display, and only when T is XRDisplaySubsystem, so two
            // calls never give the same instance, while Unity returns its live subsystems.
            if (new XR.XRDisplaySubsystem() is T display) list.Add(display);
        }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;
        public static float MoveTowards(float current, float target, float maxDelta)
            => Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
        public static Color green => new(0, 1, 0);
        public static Color yellow => new(1, 0.92156863f, 0.015686275f);
        public static Color operator *(Color x, Color y) => new(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
        public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        /// <summary>
        /// A zero vector divides 0 by 0 and gives NaN components, where Unity returns the zero
        /// vector for a near-zero length.
        /// </summary>
        public Vector3 normalized => this / MathF.Sqrt(sqrMagnitude);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
        public static Vector3 operator /(Vector3 a, float f) => new(a.x / f, a.y / f, a.z / f);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);

        /// <summary>Degrees, applied about z, then x, then y.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            static Quaternion Axis(float deg, float ax, float ay, float az)
            {
                float h = deg * MathF.PI / 360f, s = MathF.Sin(h);
                return new(ax * s, ay * s, az * s, MathF.Cos(h));
            }
            return Axis(y, 0, 1, 0) * Axis(x, 1, 0, 0) * Axis(z, 0, 0, 1);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + 2w(q x v) + 2 q x (q x v)
            var c = new Vector3(q.y * v.z - q.z * v.y, q.z * v.x - q.x * v.z, q.x * v.y - q.y * v.x);
            var cc = new Vector3(q.y * c.z - q.z * c.y, q.z * c.x - q.x * c.z, q.x * c.y - q.y * c.x);
            return v + c * (2f * q.w) + cc * 2f;
        }
    }
}

namespace UnityEngine.XR
{
    /// <summary>The headset's display: running at 90 Hz.</summary>
    public sealed class XRDisplaySubsystem
    {
        public bool running => true;
        public bool TryGetDisplayRefreshRate(out float refreshRate)
        {
            refreshRate = 90f;
            return true;
        }
    }

    public static class XRSettings
    {
        /// <summary>
        /// Fixed sizes and scale whatever the device; Unity reports the active headset's eye
        /// texture and lets the scale be set.
        /// </summary>
        public static int eyeTextureWidth => 1832;
        public static int eyeTextureHeight => 1920;
        public static float eyeTextureResolutionScale => 1f;
    }
}

namespace UnityEngine.Rendering
{
    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline;
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
        internal abstract void Take(VolumeParameter from);
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        public T value { get; set; }
        public VolumeParameter(T value = default) => this.value = value;
        internal override void Take(VolumeParameter from) => value = ((VolumeParameter<T>)from).value;
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        internal VolumeParameter[] Parameters => GetType().GetFields()
            .Where(f => typeof(VolumeParameter).IsAssignableFrom(f.FieldType))
            .Select(f => (VolumeParameter)f.GetValue(this)).ToArray();
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public readonly Il2CppSystem.Collections.Generic.List<VolumeComponent> components = new();

        /// <summary>
        /// Adds a second component of a type already in the profile, where Unity's
        /// VolumeProfile.Add throws.
        /// </summary>
        public VolumeComponent Add(Il2CppSystem.Type type, bool overrides)
        {
            var c = (VolumeComponent)Activator.CreateInstance(type.SystemType);
            foreach (var p in c.Parameters) p.overrideState = overrides;
            components.Add(c);
            return c;
        }
    }

    /// <summary>Adds itself to the VolumeManager when it is created.</summary>
    public sealed class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority, weight = 1f;
        /// <summary>
        /// profile is a plain field that stays null until assigned; in Unity, reading profile makes
        /// a copy of sharedProfile on first use.
        /// </summary>
        public VolumeProfile sharedProfile, profile;
        public Volume() => VolumeManager.instance.m_Volumes.Add(this);
        public bool HasInstantiatedProfile() => profile != null;
    }

    public sealed class VolumeManager
    {
        public static VolumeManager instance { get; } = new();
        public readonly Il2CppSystem.Collections.Generic.List<Volume> m_Volumes = new();
        public VolumeStack stack { get; } = new();
    }

    public sealed class VolumeStack
    {
        /// <summary>The stack's one component of each type, with a copy that keeps the defaults.</summary>
        private readonly Dictionary<Type, (VolumeComponent own, VolumeParameter[] defaults)> held = new();

        /// <summary>
        /// Each parameter takes the value of the highest-priority active global volume that
        /// overrides it, else the component's default.
        /// </summary>
        public VolumeComponent GetComponent(Il2CppSystem.Type type)
        {
            if (!held.TryGetValue(type.SystemType, out var c))
                held[type.SystemType] = c = ((VolumeComponent)Activator.CreateInstance(type.SystemType),
                    ((VolumeComponent)Activator.CreateInstance(type.SystemType)).Parameters);
            var mine = c.own.Parameters;
            // Weight only decides whether a volume counts, so one at weight 0.1 overrides fully,
            // and neither the camera's volumeLayerMask nor local volumes play a part, unlike
            // Unity, which blends by weight and filters by layer.
            var theirs = VolumeManager.instance.m_Volumes.Where(v => v.isActiveAndEnabled && v.isGlobal && v.weight > 0)
                .OrderByDescending(v => v.priority)
                .Select(v => (v.HasInstantiatedProfile() ? v.profile : v.sharedProfile)?.components
                    .FirstOrDefault(x => x.active && x.GetType() == type.SystemType)?.Parameters)
                .Where(p => p != null).ToList();
            for (int i = 0; i < mine.Length; i++)
                mine[i].Take(theirs.Select(p => p[i]).FirstOrDefault(p => p.overrideState) ?? c.defaults[i]);
            return c.own;
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum ShadowResolution { _1024 = 1024, _2048 = 2048, _4096 = 4096 }
    public enum UpscalingFilterSelection { Auto, Linear, Point, FSR }
    public enum Downsampling { None, _2xBilinear, _4xBox, _4xBilinear }
    public enum ColorGradingMode { LowDynamicRange, HighDynamicRange }
    public enum VolumeFrameworkUpdateMode { EveryFrame, ViaScripting, UsePipelineSettings }
    public enum TonemappingMode { None, Neutral, ACES }
    public enum FilmGrainLookup { Thin1, Thin2 }

    /// <summary>The pipeline asset with URP's defaults, plus the game's SSR and FSR fields.</summary>
    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        /// <summary>
        /// Plain fields keep any value, where Unity's renderScale property clamps to 0.1..2 and
        /// shadowDistance to zero or more.
        /// </summary>
        public float renderScale = 1f, shadowDistance = 50f, m_CascadeBorder = 0.2f, m_SsrHitRadius = 0.03f, m_FsrSharpness = 0.92f;
        public int msaaSampleCount = 1, m_ShadowCascadeCount = 1, m_AdditionalLightsPerObjectLimit = 4, m_MaxSsrSteps = 32, m_SsrMinMip;
        public bool supportsHDR = true, m_SoftShadowsSupported, m_EnableSSR, m_FsrOverrideSharpness, m_RequireOpaqueTexture, m_RequireDepthTexture;
        public ShadowResolution m_MainLightShadowmapResolution = ShadowResolution._2048, m_AdditionalLightsShadowmapResolution = ShadowResolution._2048;
        public UpscalingFilterSelection m_UpscalingFilter;
        public Downsampling m_OpaqueDownsampling = Downsampling._2xBilinear;
        public ColorGradingMode m_ColorGradingMode;
        public VolumeFrameworkUpdateMode m_VolumeFrameworkUpdateMode;
        public Il2CppReferenceArray<ScriptableRendererData> m_RendererDataList;
    }

    public class ScriptableRendererData : ScriptableObject
    {
        public readonly Il2CppSystem.Collections.Generic.List<ScriptableRendererFeature> rendererFeatures = new();
    }

    public sealed class UniversalRendererData : ScriptableRendererData
    {
        public PostProcessData postProcessData;
    }

    public sealed class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive = true;
    }

    public sealed class PostProcessData : ScriptableObject { }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing;
        public LayerMask volumeLayerMask = 1;
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public VolumeParameter<TonemappingMode> mode = new();
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<float> postExposure = new(), contrast = new(), saturation = new();
        public VolumeParameter<Color> colorFilter = new(Color.white);
    }

    public sealed class WhiteBalance : VolumeComponent
    {
        public VolumeParameter<float> temperature = new(), tint = new();
    }

    public sealed class Vignette : VolumeComponent
    {
        public VolumeParameter<float> intensity = new(), smoothness = new(0.2f);
        public VolumeParameter<Color> color = new(Color.black);
    }

    public sealed class ChromaticAberration : VolumeComponent
    {
        public VolumeParameter<float> intensity = new();
    }

    public sealed class FilmGrain : VolumeComponent
    {
        public VolumeParameter<FilmGrainLookup> type = new();
        public VolumeParameter<float> intensity = new(), response = new(0.8f);
    }

    /// <summary>The game's volumetric fog and light.</summary>
    public sealed class Volumetrics : VolumeComponent
    {
        public VolumeParameter<float> FogViewDistance = new(50f), GlobalStaticLightMultiplier = new(1f), FogBaseHeight = new(), FogMaxHeight = new(100f);
        public VolumeParameter<Color> VolumetricAlbedo = new(Color.white);
        public VolumeParameter<Texture> SkyTexture = new();
        public VolumeParameter<bool> isNullSky = new(true);
    }
}
