using System.Collections.Generic;
using UnityEngine;

namespace CysaVel;

/// <summary>
/// What is left when a Necromancer dies: the body plays its death clip once, then sinks
/// and shrinks in a shower of dust while its glows go out.
/// </summary>
internal sealed class Remains : MonoBehaviour
{
    private Model model;
    private List<Material> glows;
    private Light[] lights;
    private float started;
    private float collapse;
    private float length;
    private float volume;
    private bool burst;

    internal void Init(Model m, List<Material> materials, float vol)
    {
        model = m;
        glows = materials;
        volume = vol;
        started = Time.time;
        length = Clips.Length("death", 2.5f);
        // Defaults to about two thirds through the death clip when it has no "collapse" event;
        // with the 2.5 s fallback length that is 1.625 s.
        collapse = Clips.Event("death", "collapse", length * 0.65f);
        lights = GetComponentsInChildren<Light>();
        model.Speed = 1f;
        model.Play("death", looping: false, crossfade: 0.15f, restart: true);
    }

    private void Update() => Safe.Run("remains", () =>
    {
        var age = Time.time - started;
        // The burst flag makes the dust, pool, sound and shake fire exactly once, on the first
        // frame past the collapse point.
        if (!burst && age >= collapse)
        {
            burst = true;
            var at = transform.position + Vector3.up * 0.5f;
            Fx.Flash(at, 2.5f, 4f * Plugin.Glow.Value, 0.8f, Fx.Void);
            Fx.Burst(at, Vector3.up, 70, 4f, Fx.Void, Fx.VoidDeep, -0.2f, 0.09f, 1.4f);
            Fx.Ash(at, 0.6f, 120, 2.6f);
            Rite.Pool(transform.position, 1.4f, 2f);
            Sfx.At(at, "fx_collapse", volume, 25f, 1f);
            Fx.Shake(at, 3f, 10f, 0.4f);
        }
        // After the collapse: sink into the floor and go dark over one and a bit seconds.
        var bury = Mathf.Clamp01((age - collapse) / 1.2f);
        // Before the burst, bury is held at zero by the clamp anyway; the guard also keeps the
        // glows and lights untouched while the clip plays.
        if (burst)
        {
            transform.position += Vector3.down * Time.deltaTime * 0.6f * bury;
            transform.localScale = Vector3.one * Mathf.Lerp(1f, 0.6f, bury);
            foreach (var glow in glows)
            {
                if (!glow) continue;
                // Scales emission by a per-frame factor, so the fade is roughly exponential and
                // frame-rate dependent; a frame longer than half a second would turn the factor
                // negative.
                glow.SetColor("_EmissionColor", glow.GetColor("_EmissionColor") * (1f - Time.deltaTime * 2f));
            }
            foreach (var light in lights)
            {
                if (!light) continue;
                light.intensity *= 1f - Time.deltaTime * 3f;
            }
        }
        // Outlives both the clip and the collapse by 1.4 s, which covers the 1.2 s bury with a
        // little slack.
        if (age > Mathf.Max(length, collapse) + 1.4f) Destroy(gameObject);
    });
}
