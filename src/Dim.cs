/*
 * Keeps a set of dimming sources keyed by owner object, each with a position and a strength from 0
 * to 1, and applies them to level lamps on each Tick. Tick first puts back every lamp it dimmed
 * the previous time and drops sources whose owner was destroyed. It then sets each lit lamp's
 * intensity to its original intensity times a product of per-source factors, and records the lamp
 * in dimmed for the next restore. Owners may call Set as often as they like and call Release when
 * done.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaVel;

// Dims the level's lamps around workings. Lamps near a working dim with
// it, can flicker while it runs, and go back to normal when it ends.
internal static class Dim
{
    private const float Near = 8f;
    private const float Far = 15f;
    private const float Depth = 0.65f;

    private static readonly Dictionary<Object, (Vector3 at, float strength)> sources = new();
    private static readonly Dictionary<PropLight, float> flicker = new();
    private static readonly List<PropLight> dimmed = new();
    private static readonly List<Object> gone = new();
    private static float nextFlicker;

    internal static void Set(Object owner, Vector3 at, float strength)
    {
        sources[owner] = (at, Mathf.Clamp01(strength));
    }

    internal static void Release(Object owner)
    {
        sources.Remove(owner);
    }

    internal static void Clear()
    {
        sources.Clear();
        dimmed.Clear();
        flicker.Clear();
    }

    internal static void Tick()
    {
        if (sources.Count == 0 && dimmed.Count == 0) return;

        // Destroyed owners are gathered first and removed afterwards, since removing from the
        // dictionary while enumerating its keys would throw.
        gone.Clear();
        foreach (Object key in sources.Keys)
            if (!key) gone.Add(key);
        foreach (Object key in gone)
            sources.Remove(key);

        Restore();
        if (sources.Count == 0 || !LightManager.instance) return;

        float depth = Mathf.Clamp01(Plugin.LampDim.Value);
        bool jolt = Time.time >= nextFlicker;
        if (jolt) nextFlicker = Time.time + Random.Range(0.05f, 0.12f);

        foreach (PropLight lamp in LightManager.instance.propLights)
        {
            // Only active level lights that are switched on
            if (!lamp || !lamp.levelLight || lamp.turnedOff
                || !lamp.lightComponent || !lamp.gameObject.activeInHierarchy) continue;

            float mul = 1f;
            foreach ((Vector3 at, float strength) in sources.Values)
            {
                // Full effect within Near and none past Far: at 11.5 units, (15 - 11.5) / 7 gives
                // 0.5.
                float affected = Mathf.Clamp01((Far - Vector3.Distance(lamp.transform.position, at)) / (Far - Near));
                if (affected <= 0f) continue;

                if (jolt || !flicker.ContainsKey(lamp))
                    flicker[lamp] = Random.value < 0.25f * strength ? Random.Range(0.25f, 0.8f) : 1f;

                // With depth 1, strength 1, full range and no flicker this is 1 - 0.65 = 0.35; a
                // flicker roll of 0.5 halves that to 0.175.
                mul *= (1f - Depth * depth * strength * affected) * Mathf.Lerp(1f, flicker[lamp], depth * affected);
            }

            if (mul >= 0.999f) continue;
            lamp.lightComponent.intensity = lamp.originalIntensity * mul;
            dimmed.Add(lamp);
        }
    }

    private static void Restore()
    {
        foreach (PropLight lamp in dimmed)
            if (lamp && lamp.lightComponent) lamp.lightComponent.intensity = lamp.originalIntensity;
        dimmed.Clear();
        if (sources.Count == 0) flicker.Clear();
    }
}
