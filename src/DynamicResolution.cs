/*
 * Adjusts the pipeline render scale from measured frame times while auto resolution is active.
 * Samples are collected in windows of about one second. Each window yields a median and a share of
 * late frames, measured against the headset frame period. Trouble steps the scale down by 0.1; a
 * long quiet stretch steps it up by 0.05, within [min, max]. The refresh rate is read once from a
 * running XR display, or else estimated from the fastest of the last 30 medians. Core calls Reset
 * on level loads and pipeline-asset switches, and Update calls it when auto mode turns off.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using UnityEngine;
using UnityEngine.XR;
using MelonLoader;

namespace BetterLab;

/// <summary>
/// Own dynamic resolution: measures frame times in one-second windows, compares the median
/// and the share of late frames against the headset refresh rate (queried once, or estimated
/// from the fastest recent medians), and steps the pipeline render scale between the
/// minimum and maximum resolution settings.
/// </summary>
public static class DynamicResolution
{
    private static readonly List<float> frames = new(256);
    /// <summary>
    /// lastDrop starts far in the past so the ceiling rule cannot block step-ups before the first
    /// drop.
    /// </summary>
    private static float windowStart, lastChange, graceUntil, lastDrop = -999f;
    private const float Window = 1f, StepUp = 0.05f, StepDown = 0.1f, UpQuiet = 6f, CeilingMemory = 60f;
    /// <summary>
    /// 9 is above any reachable resolution, so the ceiling blocks nothing until a drop sets it.
    /// </summary>
    private static float ceiling = 9f;
    private static float refresh;   // latched at first use
    private static float estimate;  // measured
    private static bool triedXr;

    public static float Scale => scale;
    /// <summary>
    /// -1 means not started; the first active Update sets it to the maximum resolution.
    /// </summary>
    private static float scale = -1f;

    public static float RefreshRate => refresh > 0 ? refresh : estimate;
    public static float LastMedianMs { get; private set; }
    public static float LateShare { get; private set; }
    public static bool Active => Settings.Enabled && Settings.ResMode == ResMode.Auto && Pipeline.Asset != null;

    // Throw the collected frame samples away and, after a grace period, start over from the
    // maximum resolution.
    public static void Reset()
    {
        frames.Clear();
        windowStart = Time.unscaledTime;
        graceUntil = Time.unscaledTime + 4f;
        scale = -1f;
        ceiling = 9f;
    }

    private static void FindRefresh()
    {
        // Only one query per session; Reset does not clear triedXr, so level loads do not query
        // again.
        if (triedXr) return;
        triedXr = true;
        try
        {
            var subs = new Il2CppSystem.Collections.Generic.List<XRDisplaySubsystem>();
            SubsystemManager.GetInstances(subs);
            for (int i = 0; i < subs.Count; i++)
            {
                if (subs[i] != null && subs[i].running && subs[i].TryGetDisplayRefreshRate(out float hz) && hz > 30)
                {
                    refresh = hz;
                    break;
                }
            }
            MelonLogger.Msg($"BetterLab: headset refresh rate {(refresh > 0 ? refresh.ToString("0") + " Hz" : "unknown (will measure)")}, " +
                            $"eye texture {XRSettings.eyeTextureWidth}x{XRSettings.eyeTextureHeight}, eye scale {XRSettings.eyeTextureResolutionScale:0.00}");
        }
        catch (Exception e) { MelonLogger.Msg("BetterLab: refresh rate query failed (" + e.Message + "), will measure it"); }
    }

    public static void Update()
    {
        if (!Active)
        {
            if (scale > 0) Reset();
            return;
        }
        FindRefresh();

        // If MinResolution is above Resolution, the range collapses to Resolution; for example min
        // 1.2 and max 1.0 both become 1.0.
        float min = Mathf.Min(Settings.MinResolution, Settings.Resolution);
        float max = Settings.Resolution;
        if (scale < 0)
        {
            scale = max;
            lastChange = Time.unscaledTime;
            Pipeline.SetRenderScale(scale);
        }
        // Pulls the scale back into range when the user edits the limits mid-run; the 0.001
        // tolerance avoids rewrites over float noise.
        if (Mathf.Abs(Mathf.Clamp(scale, min, max) - scale) > 0.001f)
        {
            scale = Mathf.Clamp(scale, min, max);
            Pipeline.SetRenderScale(scale);
        }

        // Measurement: frame times, headroom AND regression.
        if (Time.unscaledTime < graceUntil || Player.RigManager == null)
        {
            // During the grace period or without a player rig, samples are thrown away and the
            // window restarts.
            frames.Clear();
            windowStart = Time.unscaledTime;
            return;
        }
        frames.Add(Time.unscaledDeltaTime);
        if (Time.unscaledTime - windowStart < Window) return;
        windowStart = Time.unscaledTime;
        frames.Sort();

        // For an even count this picks the upper middle sample; 90 samples use index 45.
        float median = frames[frames.Count / 2];
        LastMedianMs = median * 1000f;
        medians.Enqueue(median);
        while (medians.Count > 30) medians.Dequeue();
        float fastest = float.MaxValue;
        foreach (var m in medians) fastest = Mathf.Min(fastest, m);
        // For example, a fastest median of 11.2 ms gives 89.3 Hz, which snaps to 90.
        estimate = Snap(1f / fastest);
        // At 90 Hz the frame is 11.1 ms, so a frame over 15.0 ms counts as late (x1.35) and the
        // median limit is 12.8 ms (x1.15); the rate is floored at 30 Hz.
        float frame = 1f / Mathf.Max(30f, RefreshRate);
        int late = 0;
        foreach (var f in frames) if (f > frame * 1.35f) late++;
        LateShare = (float)late / frames.Count;
        frames.Clear();

        float now = Time.unscaledTime;
        // Windows inside 1.5 s of a change are still measured but lead to no action.
        if (now - lastChange < 1.5f) return;                          // let the last step take effect
        if (Time.timeScale < 0.01f) return;                            // paused game measures nothing

        if (LateShare > 0.08f || median > frame * 1.15f)
        {
            if (scale > min + 0.001f)
            {
                // Records the scale at which trouble appeared, before stepping down; for example
                // 1.0 drops to 0.9 with min 0.7.
                ceiling = scale;                                      // remember where trouble started
                lastDrop = now;
                Set(Mathf.Max(min, scale - StepDown), $"late frames {LateShare:P0}, median {median * 1000:0.0} ms vs {frame * 1000:0.0}");
            }
        }
        else if (LateShare < 0.01f && now - lastChange > UpQuiet && scale < max - 0.001f)
        {
            float next = Mathf.Min(max, scale + StepUp);
            // stay below the scale where trouble started for a while after a drop
            if (now - lastDrop > CeilingMemory || next < ceiling - 0.001f)
            {
                Set(next, "headroom");
            }
        }
    }

    private static readonly Queue<float> medians = new();

    /// <summary>
    /// Snaps to the nearest common refresh rate when it is within 6 Hz, otherwise keeps the raw
    /// value; 101 Hz is 11 from 90, so it stays 101.
    /// </summary>
    private static float Snap(float hz)
    {
        float[] rates = { 60, 72, 80, 90, 120, 144 };
        float best = hz, bestd = 1e9f;
        foreach (var r in rates) if (Mathf.Abs(r - hz) < bestd) { bestd = Mathf.Abs(r - hz); best = r; }
        return bestd < 6f ? best : hz;
    }

    private static void Set(float s, string why)
    {
        scale = s;
        // Restamps lastChange, so both the 1.5 s settle wait and the 6 s quiet wait count from
        // this step.
        lastChange = Time.unscaledTime;
        Pipeline.SetRenderScale(s);
        Core.Debug($"auto resolution -> {s:0.00} ({why})");
    }
}
