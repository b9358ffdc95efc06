/*
 * Runs an action and catches whatever it throws, logging under its key at most once every 10
 * real-time seconds; errors inside that window are dropped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaVel;

// Throttled logging: per-frame errors shouldn't flood, but shouldn't vanish
internal static class Safe
{
    private static readonly Dictionary<string, float> lastLogged = new();

    internal static void Run(string key, Action action)
    {
        try { action(); }
        catch (Exception ex)
        {
            float now = Time.realtimeSinceStartup;
            if (!lastLogged.TryGetValue(key, out float last) || now - last > 10f)
            {
                lastLogged[key] = now;
                Plugin.Log.LogError($"{key}: {ex}");
            }
        }
    }
}
