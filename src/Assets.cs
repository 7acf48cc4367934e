using System;
using System.IO;
using System.Security.Cryptography;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace BetterLab;

/// <summary>
/// Unity AssetBundle used by the plugin. The bundle is embedded in the dll
/// and extracted on first run into
/// UserData/BetterLab/betterlab_(hash).bundle, then loaded from that file.
/// Assets load once and are shared; the bundle is never unloaded.
/// </summary>
public static class Assets
{
    private static AssetBundle bundle;
    private static bool tried;

    public static bool Loaded => bundle != null;

    public static void Load()
    {
        // Load runs at most once per session; a failed attempt is not retried, and every Get
        // afterwards returns null.
        if (tried) return;
        tried = true;
        try
        {
            using var res = typeof(Assets).Assembly.GetManifestResourceStream("BetterLab.betterlab.bundle") ?? throw new Exception("embedded bundle missing");
            using var ms = new MemoryStream();
            res.CopyTo(ms);
            var data = ms.ToArray();
            var dir = Path.Combine(MelonEnvironment.UserDataDirectory, "BetterLab");
            Directory.CreateDirectory(dir);
            // File name carries a content hash: a new dll with rebuilt assets must never pick up
            // a still-locked or stale bundle left over from an old session.
            var hash = Convert.ToHexString(SHA1.HashData(data))[..12];
            var path = Path.Combine(dir, $"betterlab_{hash}.bundle");
            if (!File.Exists(path))
            {
                // Only runs when this hash has no file yet, so older bundles are swept once per
                // new asset build.
                foreach (var old in Directory.GetFiles(dir, "betterlab_*.bundle"))
                {
                    try { File.Delete(old); }
                    catch { /* locked by a running game - harmless, name is unique */ }
                }
                File.WriteAllBytes(path, data);
            }
            // LoadFromFile can hand back null without throwing; turning that into an exception
            // keeps bundle null and logs the single warning below.
            bundle = AssetBundle.LoadFromFile(path) ?? throw new Exception("AssetBundle.LoadFromFile returned null for " + path);
            bundle.hideFlags = HideFlags.DontUnloadUnusedAsset;
            MelonLogger.Msg($"BetterLab assets loaded ({data.Length / 1024} KB): {string.Join(", ", (string[])bundle.GetAllAssetNames())}");
        }
        catch (Exception e)
        {
            MelonLogger.Warning("BetterLab: weather assets not loaded, sky/rain/snow/sounds disabled: " + e.Message);
        }
    }

    public static T Get<T>(string name) where T : UnityEngine.Object
    {
        // Callers must handle null: missing bundle, missing asset and load errors all end here
        // without throwing.
        if (bundle == null) return null;
        try
        {
            var asset = bundle.LoadAsset(name, Il2CppInterop.Runtime.Il2CppType.Of<T>());
            if (asset == null) { MelonLogger.Warning("BetterLab: asset not in bundle: " + name); return null; }
            // Each loaded asset is pinned too, so scene unloads cannot free objects that weather
            // code keeps holding across levels.
            asset.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return asset.Cast<T>();
        }
        catch (Exception e) { MelonLogger.Warning($"BetterLab: could not load {name}: {e.Message}"); return null; }
    }
}
