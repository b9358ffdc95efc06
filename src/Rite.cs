/*
 * Drives one ritual object through stages timed from Start: at raiseAt the rune circle, flames,
 * soul motes, light and chant appear, and at riseAt, kept at least 0.3 s later, a void pool,
 * flash, burst, sound and shake fire. Each frame Update runs Tick under Safe.Run, which starts
 * those stages in order, animates the circle and light, and feeds Dim a strength for this object.
 * Break or the rise sets endAt, after which Tick fades everything out and destroys the object, and
 * OnDestroy releases the Dim source. Pool is static and spawns its own object driven by PoolFade.
 */
using System.Linq;
using UnityEngine;

namespace CysaVel;

// The ritual that precedes a raise, cast at a spot.
// A growing void circle with violet flame rising in it and soul motes
// spiralling up, a rune chant underneath, and a void pool when the dead
// rise. Breaking it early collapses it.
internal sealed class Rite : MonoBehaviour
{
    private const float Radius = 1.35f;

    private Transform circle;
    private Material circleMaterial;
    private ParticleSystem flames;
    private ParticleSystem souls;
    private Light light;
    private AudioSource chant;
    private float started;
    private float raiseAt;
    private float riseAt;
    private float spin;
    private bool raised;
    private bool risen;
    private bool broken;
    private float endAt = -1f;

    internal static Rite Start(Vector3 spot, float raise, float rise)
    {
        Fx.Init();
        GameObject go = new("Necromancer ritual");
        go.transform.position = Floor(spot) + Vector3.up * 0.03f;
        Rite rite = go.AddComponent<Rite>();
        rite.started = Time.time;
        rite.raiseAt = Mathf.Max(0f, raise);
        // Rise follows raise by at least 0.3 s: raise 1 and rise 1.1 give riseAt 1.3, and a
        // negative raise becomes 0.
        rite.riseAt = Mathf.Max(rite.raiseAt + 0.3f, rise);
        return rite;
    }

    // Level ground under a spot; raw positions sink into floors
    internal static Vector3 Floor(Vector3 spot)
    {
        // Casts down from 0.8 above the spot for up to 3 units on the Default layer, ignoring
        // triggers, so ground up to 2.2 below is found; with no hit the spot comes back unchanged.
        if (Physics.Raycast(spot + Vector3.up * 0.8f, Vector3.down, out RaycastHit hit, 3f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
            return hit.point;
        return spot;
    }

    // Ends the ritual before the rise
    internal void Break()
    {
        // Repeated calls do nothing, and once risen a break can no longer cut the 1.4 s ending
        // short.
        if (broken || risen) return;
        broken = true;
        endAt = Time.time + 0.6f;
        // The collapse effects play only if the circle has appeared; breaking before raiseAt just
        // ends the rite quietly.
        if (raised)
        {
            Fx.Flash(transform.position + Vector3.up * 0.3f, 2f, 2.5f, 0.4f, Fx.Void);
            Fx.Burst(transform.position + Vector3.up * 0.1f, Vector3.up, 40, 2.5f, Fx.Void, Fx.Fel, 0.3f, 0.05f, 0.8f);
            Sfx.At(transform.position, "fx_drain_end", Plugin.RitualVolume.Value, 18f, 0.7f);
        }
        Stop();
    }

    private void Stop()
    {
        if (flames) flames.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        if (souls) souls.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        if (chant) chant.Stop();
    }

    private void Raise()
    {
        raised = true;
        circleMaterial = Fx.Additive(Fx.RuneTexture, 0.6f);
        circle = Fx.Quad("Rune circle", transform, circleMaterial).transform;
        circle.localRotation = Quaternion.Euler(90f, 0f, 0f);
        circle.localScale = Vector3.zero;

        flames = Fx.Flames(transform, new(0.85f, 0.55f, 1f), Fx.Void, 140f, 0.32f, 0.9f, ParticleSystemShapeType.Circle, Radius * 0.95f);
        souls = Souls();

        light = Fx.PointLight(transform, Fx.Void, 6f);
        light.transform.localPosition = Vector3.up * 0.6f;

        Sfx.At(transform.position, "fx_circle", Plugin.RitualVolume.Value, 22f, 1f);
        AudioClip clip = Sfx.Random("fx_ritual");
        if (clip is not null) chant = Sfx.Attached(transform, clip, Plugin.RitualVolume.Value, 26f);
        // Registers at zero strength, so lamps stay untouched until Tick raises it.
        Dim.Set(this, transform.position, 0f);
    }

    private ParticleSystem Souls()
    {
        GameObject go = new("Souls");
        go.transform.SetParent(transform, false);
        ParticleSystem ps = Fx.Particles(go, Fx.Mote);
        var main = ps.main;
        main.loop = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.2f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.3f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.16f);
        main.startColor = new ParticleSystem.MinMaxGradient(Fx.Fel, new Color(0.7f, 1f, 0.6f));
        main.maxParticles = 200;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        var emission = ps.emission;
        emission.rateOverTime = 45f;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = Radius * 0.85f;
        shape.rotation = new Vector3(-90f, 0f, 0f);
        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.Local;
        vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
        vel.y = new ParticleSystem.MinMaxCurve(0.8f, 1.5f);
        vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
        vel.orbitalX = new ParticleSystem.MinMaxCurve(0f, 0f);
        vel.orbitalY = new ParticleSystem.MinMaxCurve(1.6f, 2.4f);
        vel.orbitalZ = new ParticleSystem.MinMaxCurve(0f, 0f);
        vel.radial = new ParticleSystem.MinMaxCurve(-0.3f, -0.2f);
        Fx.Fading(ps);
        ps.Play();
        return ps;
    }

    private void Rise()
    {
        risen = true;
        endAt = Time.time + 1.4f;
        Pool(transform.position, 1.2f, 2.2f);
        Fx.Flash(transform.position + Vector3.up * 0.8f, 3f, 5f * Plugin.Glow.Value, 0.6f, Fx.Void);
        Fx.Burst(transform.position + Vector3.up * 0.2f, Vector3.up, 80, 5f, Fx.Void, Fx.Fel, -0.3f, 0.08f, 1.2f);
        Sfx.At(transform.position, "fx_rise", Plugin.RitualVolume.Value * 1.2f, 28f, 1f);
        Fx.Shake(transform.position, 4f, 12f, 0.5f);
        if (souls) souls.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }

    // A short-lived void pool: dark inside, rim of glowing runes,
    // grows, holds, fades.
    internal static void Pool(Vector3 at, float radius, float seconds)
    {
        Fx.Init();
        GameObject go = new("Necromancer void pool");
        go.transform.position = Floor(at) + Vector3.up * 0.025f;
        Material dark = Fx.Blended(Fx.PoolTexture);
        Fx.SetBlend(dark, new(0.05f, 0f, 0.08f, 1f));
        Material rim = Fx.Additive(Fx.RingTexture, 0.6f);
        Transform disc = Fx.Quad("Void", go.transform, dark).transform;
        Transform ring = Fx.Quad("Rim", go.transform, rim).transform;
        disc.localRotation = ring.localRotation = Quaternion.Euler(90f, 0f, 0f);
        ring.localPosition = Vector3.up * 0.005f;
        // PoolFade takes over both materials and destroys them when the pool object goes.
        go.AddComponent<PoolFade>().Init(disc, ring, dark, rim, radius, seconds);
        Destroy(go, seconds + 0.2f);
    }

    private void Update() => Safe.Run("rite", Tick);

    private void Tick()
    {
        float age = Time.time - started;
        // The broken flag stops either stage from starting after Break, and the risen flag makes
        // Rise run only once.
        if (!raised && !broken && age >= raiseAt) Raise();
        if (raised && !risen && !broken && age >= riseAt) Rise();

        // Circle fill eases from 0 to 1 over 0.6 s after raiseAt; 0.3 s in, it is 0.5.
        float fill = raised ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - raiseAt) / 0.6f)) : 0f;
        // Stays 1 until an end is scheduled, then falls linearly to 0 over 0.6 s after a break or
        // 1.4 s after the rise; a risen rite with 0.7 s left is at 0.5.
        float fade = endAt > 0f ? Mathf.Clamp01((endAt - Time.time) / (broken ? 0.6f : 1.4f)) : 1f;
        // Spin speed climbs from 20 to 60 degrees per second between raise and rise, then holds at
        // 60; the 0.1 floor avoids dividing by a zero gap.
        spin += Time.deltaTime * (risen ? 60f : (20f + 40f * Mathf.Clamp01((age - raiseAt) / Mathf.Max(0.1f, riseAt - raiseAt))));

        if (circle)
        {
            // Full diameter is 1.35 * 2.2 = 2.97; a broken circle shrinks toward 20% of that as
            // fade drops.
            float size = Radius * 2.2f * fill * (broken ? Mathf.Lerp(0.2f, 1f, fade) : 1f);
            circle.localScale = Vector3.one * size;
            circle.localRotation = Quaternion.Euler(90f, spin, 0f);
            float flick = 0.8f + 0.2f * Mathf.PerlinNoise(Time.time * 7f, 0.3f);
            // The 0.3 floor keeps the runes visible when the Glow setting is low or zero.
            Fx.SetTint(circleMaterial, Fx.Void, 1.4f * fill * fade * flick * Mathf.Max(0.3f, Plugin.Glow.Value));
        }
        if (light) light.intensity = 3f * fill * fade * (0.7f + 0.3f * Mathf.PerlinNoise(Time.time * 9f, 1.7f)) * Plugin.Glow.Value;
        if (raised)
        {
            float grow = Mathf.Clamp01((age - raiseAt) / Mathf.Max(0.2f, riseAt - raiseAt));
            // Lamps dim in step with the build-up, from 0 at raiseAt to 1 at riseAt, stay fully
            // dimmed after the rise, and recover as fade falls.
            Dim.Set(this, transform.position, (risen ? 1f : grow) * fade);
        }
        if (endAt > 0f && Time.time >= endAt) Destroy(gameObject);
    }

    private void OnDestroy()
    {
        Dim.Release(this);
        // A material is not destroyed along with its GameObject, so the circle's material is
        // removed explicitly.
        if (circleMaterial) Destroy(circleMaterial);
    }

    // The void pool: dark centre, glowing rim, fades at the end
    private sealed class PoolFade : MonoBehaviour
    {
        private Transform dark;
        private Transform rim;
        private Material darkMaterial;
        private Material rimMaterial;
        private float radius;
        private float seconds;
        private float started;

        internal void Init(Transform d, Transform r, Material dm, Material rm, float size, float s)
        {
            dark = d;
            rim = r;
            darkMaterial = dm;
            rimMaterial = rm;
            radius = size;
            // The 0.3 s floor keeps the divisions in Update away from zero, and calling Update
            // here sets size and alpha before the first frame renders.
            seconds = Mathf.Max(0.3f, s);
            started = Time.time;
            Update();
        }

        private void Update()
        {
            float t = Mathf.Clamp01((Time.time - started) / seconds);
            // Fades in over the first 15% and out over the last 35%: at t 0.9, alpha is 0.1 /
            // 0.35, about 0.29.
            float alpha = Mathf.Clamp01(t / 0.15f) * Mathf.Clamp01((1f - t) / 0.35f);
            // Grows from 30% to full size within the first 20%, fast at first because of the
            // square root: at t 0.05 the root is sqrt(0.25) = 0.5, giving 65% size.
            float size = radius * 2f * Mathf.Lerp(0.3f, 1f, Mathf.Sqrt(Mathf.Clamp01(t / 0.2f)));
            dark.localScale = Vector3.one * size;
            rim.localScale = Vector3.one * size * 1.05f;
            dark.localRotation = Quaternion.Euler(90f, Time.time * 40f, 0f);
            Fx.SetBlend(darkMaterial, new(0.05f, 0f, 0.08f, alpha));
            Fx.SetTint(rimMaterial, Fx.Void, 1.2f * alpha);
        }

        private void OnDestroy()
        {
            Destroy(darkMaterial);
            Destroy(rimMaterial);
        }
    }
}
