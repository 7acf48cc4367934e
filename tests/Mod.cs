using System.Diagnostics;
using BoneLib.BoneMenu;
using GameHost;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BetterLab.Tests;

/// <summary>
/// The mod keeps static state, so every test shares one loaded mod and level, started from no
/// preferences file (every setting at its default), with the console kept to be read.
/// </summary>
public static class Mod
{
    private static readonly StringWriter log = new();
    public static readonly string UserData = Path.Combine(AppContext.BaseDirectory, "UserData");
    public static readonly string StartLog;
    public static readonly string Prefs = Path.Combine(UserData, "MelonPreferences.cfg");

    static Mod()
    {
        Directory.CreateDirectory(UserData);
        File.Delete(Prefs);
        Console.SetOut(log);
        Game.Start(Path.Combine(AppContext.BaseDirectory, "BetterLab.dll"));
        Game.Wait(4);
        StartLog = log.ToString();
    }

    /// <summary>Runs the start's commands and gives what they printed.</summary>
    public static string Run(params string[] commands)
    {
        int from = log.GetStringBuilder().Length;
        foreach (var c in commands) Game.Run(c);
        return log.ToString()[from..];
    }

    /// <summary>Every setting back at its default, on a freshly loaded level, with the game at 90 FPS.</summary>
    public static void Defaults() => Run("frame 11.111", "BetterLab On/Off true", "Preset Balanced", "Reapply preset", "Weather Level",
        "Weather intensity 1", "Weather options/Weather sounds true", "Weather options/Weather volume 0.8",
        "Weather options/Lightning (storm) true", "level", "wait 4");

    /// <summary>The game's active pipeline asset.</summary>
    public static UniversalRenderPipelineAsset Asset => (UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline;

    public static IEnumerable<T> All<T>() where T : UnityEngine.Object
        => Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<T>()).OfType<T>();

    public static T Find<T>(string name) where T : UnityEngine.Object => All<T>().Single(t => t.name == name);

    /// <summary>The mod's volume (priority 100) and the level's own.</summary>
    public static Volume Ours => VolumeManager.instance.m_Volumes.Single(v => v.priority == 100);
    public static Volume Level => VolumeManager.instance.m_Volumes.Single(v => v.priority == 0);

    /// <summary>The level volume's own effect of that type, added when it has none.</summary>
    public static TC LevelEffect<TC>() where TC : VolumeComponent
        => Level.sharedProfile.components.OfType<TC>().FirstOrDefault() ?? (TC)Level.sharedProfile.Add(Il2CppInterop.Runtime.Il2CppType.Of<TC>(), false);

    /// <summary>Values as a line, numbers to three decimals, to compare at once.</summary>
    public static string Show(params object[] values)
        => string.Join(" ", values.Select(v => v is float f ? f.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : v.ToString()));

    public static T Menu<T>(string path) where T : Element => (T)Game.Menu()[path];

    /// <summary>What the camera renders: the volume stack's value of a parameter.</summary>
    public static TV Stack<TC, TV>(Func<TC, VolumeParameter<TV>> param) where TC : VolumeComponent
        => param((TC)VolumeManager.instance.stack.GetComponent(Il2CppInterop.Runtime.Il2CppType.Of<TC>())).value;

    /// <summary>Starts the example afresh as its own program, beside these tests' UserData, and gives its output.</summary>
    public static string Example(params string[] commands)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "example.dll"))
        { RedirectStandardInput = true, RedirectStandardOutput = true };
        using var p = Process.Start(start)!;
        p.StandardInput.Write(string.Join("\n", commands) + "\n");
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }
}
