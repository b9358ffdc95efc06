/*
 * Draws a strand beam from the caster's palm to a victim's chest and applies drain effects to the
 * victim. The effect moves through the phases WindUp, Hold, Release and Off. Set changes the phase
 * and restarts its clock. LateUpdate runs Tick each frame, which ends the effect when the victim
 * or body is gone or its time runs out, eases strength and extend, and draws either the wind-up
 * swirl or the helix beam. When the victim is the local player, Drained adds a vignette,
 * desaturation, a color-filter tint, a speed override and camera shake. Init must run before Set,
 * since Set and the drawing code use the lines, lights and particles it builds.
 */
using System;
using UnityEngine;

namespace CysaVel;

/// Soul Drain wire: curling strands hold between palm and soul; while held
/// the victim grays, tunnels, slows and trembles.
internal sealed class Drain : MonoBehaviour
{
    /// <summary>
    /// The path buffer is sized by Points and is also reused for the core line, so CorePoints must
    /// not exceed Points.
    /// </summary>
    private const int Points = 192, CorePoints = 48, Strands = 5, Motes = 14;
    private const int Arcs = 3, ArcPoints = 12; // the pre-cast gather
    private const int Bulges = 33;              // the sweeps' keyframes
    private const float GripSeconds = 0.12f;    // the hand's closing stroke
    private const float Pitch = 0.6f, Spin = 11f; // pitch and rate of the sweeps
    private const float BulgeSpacing = 1.2f, BulgeSpin = 13f; // sweeps' run, speed
    private readonly LineRenderer[] strands = new LineRenderer[Strands];
    private readonly LineRenderer[] arcs = new LineRenderer[Arcs];
    private readonly Transform[] motes = new Transform[Motes];
    /// <summary>
    /// Each mote's position along the beam as a 0..1 fraction. They start evenly spaced (i/14) so
    /// they never bunch up.
    /// </summary>
    private readonly float[] moteAt = new float[Motes];
    private readonly Vector3[] path = new Vector3[Points];
    private readonly Vector3[] arcPath = new Vector3[ArcPoints];
    private readonly Keyframe[] bulgeKeys = new Keyframe[Bulges];
    private readonly AnimationCurve bulge = new();
    private Body body;
    private PlayerAvatar victim;
    private DrainPhase phase;
    /// <summary>
    /// slow is the victim's speed factor; Drained clamps it to 0.1..1 before use.
    /// </summary>
    private float phaseAt, phaseFor, strength, extend, releaseFrom, vortexSpin, slow = 0.75f;
    private bool connected;
    private LineRenderer core, glow;
    private Material strandMaterial, glowMaterial, coreMaterial, vortexMaterial, moteMaterial, gatherMaterial;
    private ParticleSystem gather;
    private Light palmLight, chestLight;
    private AudioSource loop;
    private float nextTremble;
    private PostProcessing graded;
    private Color baseFilter;

    internal void Init(Body b)
    {
        body = b;
        Fx.Init();
        // Every part gets its own material so that SetTint can tint the strands, glow, core, arcs
        // and motes independently each frame.
        strandMaterial = Fx.Additive(Fx.StrandTexture, 0.6f);
        glowMaterial = Fx.Additive(Fx.StrandTexture, 0.4f);
        coreMaterial = Fx.Additive(Fx.StrandTexture, 0.9f);
        vortexMaterial = Fx.Additive(Fx.StrandTexture, 0.6f);
        moteMaterial = Fx.Additive(Fx.SoftTexture, 0.8f);
        glow = Line("Glow", glowMaterial, CorePoints);
        core = Line("Core", coreMaterial, CorePoints);
        for (var i = 0; i < Strands; i++)
            strands[i] = Line("Strand", strandMaterial, Points);
        // Tapers each arc: 0.2 width at its head, full width at 35%, and 0.15 at its tail.
        var thin = new AnimationCurve(
            new Keyframe(0f, 0.2f), new Keyframe(0.35f, 1f), new Keyframe(1f, 0.15f));
        for (var i = 0; i < Arcs; i++)
        {
            arcs[i] = Line("Vortex", vortexMaterial, ArcPoints);
            arcs[i].widthCurve = thin;
        }

        for (var i = 0; i < Motes; i++)
        {
            motes[i] = Fx.Quad("Soul", transform, moteMaterial).transform;
            motes[i].gameObject.AddComponent<Fx.Billboard>();
            moteAt[i] = i / (float)Motes;
        }
        gather = Gather();
        palmLight = Fx.PointLight(transform, Fx.Fel, 3f, "Drain light");
        chestLight = Fx.PointLight(transform, Fx.Fel, 2.5f, "Drained light");
        loop = Sfx.Source(gameObject, 22f, true, Vector3.up * 1.3f);
        // Line already leaves the lines disabled, but the mote quads start active, so Show(0) is
        // what hides them.
        Show(0f);
        Vortex(false);
    }

    private LineRenderer Line(string name, Material material, int points)
    {
        var line = new GameObject(name).AddComponent<LineRenderer>();
        line.transform.SetParent(transform, false);
        // World space is needed because positions are computed every frame from the palm and chest
        // world points.
        line.useWorldSpace = true;
        line.positionCount = points;
        line.sharedMaterial = material;
        line.textureMode = LineTextureMode.Stretch;
        line.alignment = LineAlignment.View;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.numCapVertices = 2;
        line.enabled = false;
        return line;
    }

    private ParticleSystem Gather()
    {
        var host = new GameObject("Gather");
        host.transform.SetParent(transform, false);
        // gatherMaterial is assigned inline so that OnDestroy can destroy it along with the
        // others.
        var system = Fx.Particles(host, gatherMaterial = Fx.Additive(Fx.SoftTexture, 0.7f));
        var main = system.main;
        main.loop = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.6f);
        // A negative start speed draws particles from the 0.45 sphere in toward its centre, which
        // Tick keeps on the palm.
        main.startSpeed = new ParticleSystem.MinMaxCurve(-1.2f, -0.6f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.08f);
        main.startColor = new ParticleSystem.MinMaxGradient(Fx.Fel, new Color(0.8f, 1f, 0.6f));
        main.maxParticles = 120;
        var emission = system.emission;
        emission.rateOverTime = 70f;
        var shape = system.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.45f;
        Fx.Fading(system);
        return system;
    }

    internal void Set(PlayerAvatar who, DrainPhase p, float seconds, float slowTo)
    {
        // slow is stored even when the call switches the effect off.
        slow = slowTo;
        if (p == DrainPhase.Off)
        {
            Stop();
            return;
        }

        // A null or destroyed who keeps the previous victim.
        if (who) victim = who;
        phase = p;
        phaseAt = Time.time;
        // The 0.05 floor keeps every time/phaseFor division in Tick finite.
        phaseFor = Mathf.Max(0.05f, seconds);
        // WindUp resets extend and connected, so the next Hold regrows the beam and replays the
        // connect flash.
        if (p == DrainPhase.WindUp)
        {
            gather.Play();
            extend = 0f;
            connected = false;
        }
        else
        {
            gather.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        if (p == DrainPhase.Hold)
        {
            Fx.Flash(body.Palm, 0.5f, 2f, 0.25f, Fx.Fel);
            strength = 1f;
        }

        // Release shrinks the beam from wherever it had reached. For example, a grip cut at extend
        // 0.6 fades from 0.6 down to 0.
        if (p == DrainPhase.Release) releaseFrom = extend;
    }

    /// <summary>
    /// Stop checks each object before use, so it can run from OnDisable even before Init has built
    /// them. Calling it twice does no harm.
    /// </summary>
    internal void Stop()
    {
        phase = DrainPhase.Off;
        if (gather) gather.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        if (loop) loop.Stop();
        strength = extend = 0f;
        connected = false;
        Show(0f);
        Vortex(false);
        Ungrade();
    }

    private void LateUpdate() => Safe.Run("drain", Tick);

    private void Tick()
    {
        var dt = Time.deltaTime;
        // The effect ends as soon as the victim is missing or disabled, or the caster body is gone
        // or down.
        if (phase != DrainPhase.Off && (!victim || victim.isDisabled || !body || body.Down))
        {
            Stop();
            return;
        }

        if (phase == DrainPhase.Off) return;
        var time = Time.time - phaseAt;
        if (phase == DrainPhase.Release && time >= phaseFor)
        {
            Stop();
            return;
        }

        // Hold ends itself only 1.5 s after its stated duration. A Release that is set earlier
        // takes over first.
        if (phase == DrainPhase.Hold && time > phaseFor + 1.5f)
        {
            Stop();
            return;
        }

        var intensity = phase switch
        {
            DrainPhase.Hold => 1f,
            DrainPhase.Release => 1f - Mathf.Clamp01(time / phaseFor),
            _ => 0f,
        };
        // At 6 per second, strength goes from 0 to the Hold target of 1 in about 0.17 s.
        strength = Mathf.MoveTowards(strength, intensity, dt * 6f);
        var a = body.Palm;
        var b = Brain.Chest(victim);
        gather.transform.position = a;
        palmLight.transform.position = a;
        chestLight.transform.position = b;
        // The user Glow setting is floored at 0.2, so the effect never goes fully dark.
        var bright = Mathf.Max(0.2f, Plugin.Glow.Value);
        // flick varies between 0.85 and 1.0 with Perlin noise, giving a steady flicker.
        var flick = 0.85f + 0.15f * Mathf.PerlinNoise(Time.time * 11f, 0.5f);
        if (phase == DrainPhase.WindUp)
        {
            var u = Mathf.Clamp01(time / phaseFor);
            Swirl(a, b, u, bright * flick, dt);
            palmLight.intensity = 1.5f * u * bright;
            chestLight.intensity = 0f;
        }
        else
        {
            Vortex(false);
            if (phase == DrainPhase.Hold)
            {
                // At 1/GripSeconds per second, the beam crosses its full reach in 0.12 s.
                extend = Mathf.MoveTowards(extend, 1f, dt / GripSeconds);
                // The connected flag makes the flash and the palm-directed burst fire once per
                // grip. WindUp and Stop clear it.
                if (!connected && extend >= 1f)
                {
                    connected = true;
                    Fx.Flash(b, 0.45f, 1.5f * bright, 0.2f, Fx.Fel);
                    Fx.Burst(b, a - b, 14, 2f, Fx.Fel,
                        Color.Lerp(Fx.Fel, Color.white, 0.5f), 0f, 0.04f, 0.45f);
                }
            }
            else
            {
                // Smoothstep eases the retraction. Halfway through the Release, smoothstep(0.5) is
                // 0.5, so extend is half of releaseFrom.
                extend = releaseFrom * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(time / phaseFor)));
            }

            // deep stays 0 until extend reaches 0.85 and is 1 at full reach; at 0.925 it is 0.5.
            // This keeps the chest light dark until the beam nearly arrives.
            var deep = Mathf.Clamp01((extend - 0.85f) / 0.15f);
            palmLight.intensity = 2.5f * strength * flick * bright;
            chestLight.intensity = 1.6f * strength * flick * bright * deep;
        }

        Beam(a, b, strength * bright, flick);
        // The loop's target volume is 0 outside Hold.
        Sfx.Loop(loop, "fx_drain_loop", phase == DrainPhase.Hold ? Plugin.AttackVolume.Value : 0f, 2f);
        // The victim's effects scale with extend*4, so they are full once the beam is a quarter of
        // the way out. At extend 0.1 the factor is 0.4 × strength.
        if (victim.isLocal) Drained(strength * Mathf.Clamp01(extend * 4f), dt);
    }

    /// <summary>
    /// Builds an orthonormal frame around the axis. An axis shorter than 0.01 falls back to
    /// forward, and a nearly vertical axis crosses with right instead of up.
    /// </summary>
    private static void Frame(Vector3 axis, out Vector3 along, out Vector3 side, out Vector3 up)
    {
        var length = axis.magnitude;
        along = length > 0.01f ? axis / length : Vector3.forward;
        side = Vector3.Cross(along, Vector3.up);
        if (side.sqrMagnitude < 0.01f) side = Vector3.Cross(along, Vector3.right);
        side.Normalize();
        up = Vector3.Cross(side, along);
    }

    private void Swirl(Vector3 a, Vector3 b, float k, float bright, float dt)
    {
        Frame(b - a, out var along, out var side, out var up);
        // Spin accumulates across frames, speeding from 5 to 18 rad/s as wind-up progresses.
        vortexSpin += dt * Mathf.Lerp(5f, 18f, k);
        // The arcs tighten from 0.34 to 0.12 as wind-up completes, shrinking faster near the end
        // because of k².
        var reach = Mathf.Lerp(0.34f, 0.12f, k * k);
        for (var i = 0; i < Arcs; i++)
        {
            // The three arcs sit 120° apart around the axis.
            var turn = i * Mathf.PI * 2f / Arcs + vortexSpin;
            // The arcs start offset along the axis by -0.08, 0 and +0.08, and converge to a single
            // plane at k = 1.
            var away = 0.08f * (i - 1) * (1f - k);
            for (var p = 0; p < ArcPoints; p++)
            {
                var u = p / (float)(ArcPoints - 1);
                // Each arc covers 2.2 rad while its radius drops to 55% toward its tail, drawing
                // an inward spiral.
                var angle = turn + u * 2.2f;
                var radius = reach * Mathf.Lerp(1f, 0.55f, u);
                arcPath[p] = a + (side * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * radius + along * away;
            }

            arcs[i].enabled = true;
            arcs[i].SetPositions(arcPath);
            // Arc width grows from 0.03 at the start of wind-up to 0.05 at its end.
            arcs[i].widthMultiplier = 0.05f * (0.6f + 0.4f * k);
        }

        Fx.SetTint(vortexMaterial, Fx.Fel, (0.5f + 1f * k) * bright);
    }

    private void Vortex(bool on)
    {
        foreach (var arc in arcs)
            if (arc && arc.enabled != on) arc.enabled = on;
    }

    /// Narrow at the palm and widening over a short stretch whatever the
    /// reach, flaring with a wring at the victim's end.
    private static float Radius(float u, float length, float reached, out float wring)
    {
        // The palm neck widens over the first min(0.45/length, 0.3) of u. For a 3 m beam that is
        // 0.15, i.e. the first 0.45 m.
        var hand = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(u / Mathf.Min(0.45f / length, 0.3f)));
        // The flare covers the last min(0.7/length, 0.45) of the beam. Its weight rises
        // quadratically and is scaled by reached, so it only shows once the beam has connected.
        var over = Mathf.Min(0.7f / length, 0.45f);
        var weight = Mathf.Clamp01((u - (1f - over)) / over);
        wring = weight * weight * reached;
        // The radius runs from 0.035 at the palm to 0.13, plus up to 0.32 of flare at the victim's
        // end.
        return Mathf.Lerp(0.035f, 0.13f, hand) + 0.32f * wring;
    }

    /// Crowds the points toward both ends while keeping them in order.
    private static float Spread(float x) => x - 0.3f * Mathf.Sin(2f * Mathf.PI * x) / (2f * Mathf.PI);

    private void Beam(Vector3 a, Vector3 b, float s, float flick)
    {
        // Visibility is set from s first, then forced off again below when the beam has no reach.
        Show(s);
        if (s <= 0.001f || extend <= 0.001f)
        {
            Show(0f);
            return;
        }

        var axis = b - a;
        // The 0.3 floor only affects turn counts and the Radius fractions; positions still use the
        // real axis.
        var length = Mathf.Max(0.3f, axis.magnitude);
        Frame(axis, out var along, out var side, out var up);
        // There is one twist per 0.6 m, with at least one. A 3 m beam gets 5 turns.
        var turns = Mathf.Max(1f, length / Pitch);
        var reached = Mathf.Clamp01((extend - 0.85f) / 0.15f);
        var t = Time.time;
        for (var strand = 0; strand < Strands; strand++)
        {
            var turn = strand * Mathf.PI * 2f / Strands;
            for (var i = 0; i < Points; i++)
            {
                // u is scaled by extend, so all Points stay within the part of the beam that has
                // grown so far.
                var u = Spread(i / (float)(Points - 1)) * extend;
                var radius = Radius(u, length, reached, out var wring);
                // wring adds up to 2.5 extra turns of twist at the victim's end.
                var angle = u * turns * Mathf.PI * 2f + t * Spin + turn + wring * Mathf.PI * 2.5f;
                // Odd strands run at 70% radius, and each strand wobbles between 85% and 100%.
                radius *= (strand % 2 == 0 ? 1f : 0.7f)
                    * (0.85f + 0.15f * Mathf.Sin(t * 13f + strand + u * 7f));
                path[i] = a + axis * u
                    + (side * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * radius;
            }

            // The shared path buffer is overwritten for each strand and then again for the core.
            strands[strand].SetPositions(path);
            strands[strand].widthMultiplier = 0.055f * s;
        }

        // The core and glow lines were created with CorePoints positions, so this loop fills only
        // that many entries.
        for (var i = 0; i < CorePoints; i++)
        {
            var u = i / (float)(CorePoints - 1) * extend;
            // The Sin(πu) factor pins the core's ripple to zero at the palm.
            path[i] = a + axis * u
                + up * (0.02f * Mathf.Sin(u * 17f + t * 21f) * Mathf.Sin(Mathf.PI * u));
        }

        core.SetPositions(path);
        glow.SetPositions(path);
        for (var i = 0; i < Bulges; i++) // swells sweep along the reach
        {
            var at = i / (Bulges - 1f);
            // The swells repeat every BulgeSpacing metres along the current reach and scroll over
            // time at BulgeSpin.
            var wave = 0.5f + 0.5f * Mathf.Sin(at * extend * length * Mathf.PI * 2f / BulgeSpacing + t * BulgeSpin);
            // The sixth power keeps most of the curve near 1 with short sharp peaks up to 1.6.
            bulgeKeys[i] = new Keyframe(at, 1f + 0.6f * wave * wave * wave * wave * wave * wave);
        }
        // The keyframe array is rebuilt every frame and reassigned to the curve, which then
        // becomes the width curve for both core and glow.
        bulge.keys = bulgeKeys;
        core.widthCurve = bulge;
        glow.widthCurve = bulge;
        core.widthMultiplier = 0.035f * s;
        glow.widthMultiplier = 0.22f * s * flick;
        Fx.SetTint(strandMaterial, Fx.Fel, 1.3f * s * flick);
        Fx.SetTint(glowMaterial, Fx.Fel, 0.5f * s);
        Fx.SetTint(coreMaterial, Color.Lerp(Fx.Fel, Color.white, 0.6f), 1.5f * s);
        for (var i = 0; i < Motes; i++) // souls flow from the victim to the palm,
        {                               // hidden past the beam's current reach
            // Motes advance 3.5/length of the beam per second, which is 3.5 m/s on beams of 1 m or
            // longer. Repeat wraps them back to the start.
            moteAt[i] = Mathf.Repeat(moteAt[i] + Time.deltaTime * 3.5f / Mathf.Max(1f, length), 1f);
            // Reversing the fraction makes the motes travel from the victim toward the palm.
            var u = 1f - moteAt[i];
            var radius = Radius(u, length, reached, out _) * 1.1f;
            var angle = u * turns * Mathf.PI * 2f + i * 1.7f + t * 4f;
            motes[i].position = a + axis * u
                + (side * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * radius;
            // Motes beyond the current reach get zero scale instead of being deactivated.
            motes[i].localScale = Vector3.one
                * (u <= extend ? (0.06f + 0.04f * Mathf.Sin(i * 3.1f + t * 6f)) * s : 0f);
        }

        Fx.SetTint(moteMaterial, Color.Lerp(Fx.Fel, Color.white, 0.4f), 1.2f * s);
    }

    private void Show(float s)
    {
        // Each component is toggled only when its state differs. The palm light is left alone
        // during WindUp because Tick drives it there.
        var show = s > 0.001f;
        foreach (var line in strands)
            if (line && line.enabled != show) line.enabled = show;
        if (core && core.enabled != show) core.enabled = show;
        if (glow && glow.enabled != show) glow.enabled = show;
        foreach (var mote in motes)
            if (mote && mote.gameObject.activeSelf != show) mote.gameObject.SetActive(show);
        if (!show && palmLight && phase != DrainPhase.WindUp) palmLight.intensity = 0f;
        if (!show && chestLight) chestLight.intensity = 0f;
    }

    /// <summary>
    /// Runs only for the local victim. The vignette, saturation, speed and tumble overrides are
    /// reissued every frame while the drain lasts.
    /// </summary>
    private void Drained(float s, float dt)
    {
        // A very weak drain restores the color filter and skips every override.
        if (s <= 0.01f)
        {
            Ungrade();
            return;
        }

        var local = victim.gameObject;
        if (PostProcessing.Instance)
        {
            PostProcessing.Instance.VignetteOverride(new Color(0.15f, 0.55f, 0.05f),
                0.45f * s, 0.7f, 4f, 3f, 0.2f, local);
            PostProcessing.Instance.SaturationOverride(-25f * s, 4f, 3f, 0.2f, local);
        }

        Grade(s);
        if (PlayerController.instance)
            PlayerController.instance.OverrideSpeed(Mathf.Clamp(slow, 0.1f, 1f), 0.2f);
        if (victim.tumble) victim.tumble.OverrideTumbleUIDisable(0.2f);
        if (Time.time >= nextTremble && GameDirector.instance)
        {
            // The tremble repeats every 0.2 s with amplitude 0.6 × s, or every 1 s at 0.25 × s in
            // VR.
            nextTremble = Time.time + (Vr.InVR ? 1f : 0.2f);
            GameDirector.instance.CameraShake.Shake((Vr.InVR ? 0.25f : 0.6f) * s, 0.25f);
        }
    }

    private void Grade(float s)
    {
        var post = PostProcessing.Instance;
        // If the PostProcessing instance has changed, the old one's filter is restored before the
        // new one is graded.
        if (graded && graded != post) Ungrade();
        if (!post || post.colorGrading == null) return;
        // The original filter is captured only once per graded instance, so repeated frames never
        // compound the tint.
        if (!graded)
        {
            graded = post;
            baseFilter = post.colorGrading.colorFilter.value;
        }

        // At s = 1 the filter is multiplied by (0.7, 1.15, 0.65), which shifts it green. Alpha is
        // kept from the base.
        var filter = Color.Lerp(baseFilter, baseFilter * new Color(0.7f, 1.15f, 0.65f), s);
        filter.a = baseFilter.a;
        post.colorGrading.colorFilter.value = filter;
    }

    private void Ungrade()
    {
        if (graded && graded.colorGrading != null)
            graded.colorGrading.colorFilter.value = baseFilter;
        graded = null;
    }

    /// <summary>
    /// Disabling the component runs Stop, which also restores the graded color filter.
    /// </summary>
    private void OnDisable() => Stop();

    private void OnDestroy()
    {
        // Destroys the per-instance materials created in Init and Gather.
        foreach (var material in new[] { strandMaterial, glowMaterial, coreMaterial, vortexMaterial, moteMaterial, gatherMaterial })
            if (material) Destroy(material);
    }
}
