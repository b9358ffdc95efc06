using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CysaVel;

/// <summary>
/// The Necromancer model and everything it does on screen and in the air: its clips,
/// its sounds, its glow and where it looks.
/// </summary>
internal sealed class Body : MonoBehaviour
{
    /// <summary>
    /// Shared across all bodies; Id starts at 1 and only grows, and seeds the breathing phase so
    /// neighbours do not bob in step.
    /// </summary>
    private static int count;

    internal int Id;
    internal Enemy Enemy;
    internal Brain Brain;
    internal Vector3? LookAt;
    internal Drain Drain;

    private Transform controller;
    private readonly Ride ride = new();
    private Transform rigid;
    private Model model;
    private Rite rite;
    private Transform head;
    private Transform neck;

    // Extremities: seven sockets across the rig, located once per rebuild.
    private Transform palmL;
    private Transform palmR;
    private Transform staffTip;
    private Transform eyeL;
    private Transform eyeR;
    private Transform mouth;
    private Transform chest;

    // Glow: a soft additive quad per emitting part, with its own material, and a light
    // under each.
    private Material eyeMaterial;
    private Material mouthMaterial;
    private Material tipMaterial;
    private Transform eyeGlowL;
    private Transform eyeGlowR;
    private Transform mouthGlow;
    private Transform tipGlow;
    private Light eyeLight;
    private Light chestLight;
    private Light tipLight;
    // Our own copies of the model's materials, one per index, and those that emit with
    // their base emission colour.
    private readonly List<(Material material, Color color)> glows = new();
    private readonly Dictionary<int, Material> mine = new();
    private float flicker = 1f;

    // Sound: the voice, the hum, the effects and the cloth.
    private AudioSource voice;
    private AudioSource hum;
    private AudioSource fx;
    private AudioSource cloth;

    private Vector3 lastPosition;
    private Vector3 velocity;
    private float hover;
    private float lookYaw;
    private float lookPitch;
    private float flash;
    private float judder;
    private float nextFlicker;
    private float voiceLevel;
    private float tipCharge;
    private float nextCloth;

    private readonly Queue<(string clip, bool loop, float seconds, float speed)> sequence = new();
    private readonly List<(float at, Action action)> timeline = new();
    private bool wasStunned;
    private float stepEnds;

    /// <summary>
    /// Every socket property falls back to a fixed offset from the root, so callers get a usable
    /// point even on a rig without that bone.
    /// </summary>
    internal Vector3 Eyes => head ? head.position : transform.position + Vector3.up * Clips.EyeHeight;
    internal Vector3 Palm => palmL ? palmL.position : transform.position + transform.rotation * new Vector3(-0.38f, 1.30f, 0.45f);
    internal Vector3 StaffTip => staffTip ? staffTip.position : transform.position + transform.rotation * new Vector3(0.45f, 2.2f, 0.25f);
    internal Vector3 Chest => chest ? chest.position : transform.position + Vector3.up * 1.45f;
    internal Vector3 Mouth => mouth ? mouth.position : Eyes + transform.forward * 0.12f;
    internal bool Busy => stepEnds > 0f;
    internal bool Hunting => Brain && Brain.LockedOn;
    internal bool Stunned => Enemy && Enemy.IsStunned();
    internal bool Down => !Enemy || !Enemy.EnemyParent || !Enemy.EnemyParent.Spawned;
    internal float Speed => new Vector3(velocity.x, 0f, velocity.z).magnitude;

    /// <summary>Spawns the child that owns all of the above.</summary>
    internal static Body Create(Transform controller, Transform physicsBody)
    {
        var root = new GameObject("Necromancer");
        root.transform.SetParent(physicsBody, false);
        var body = root.AddComponent<Body>();
        // Fx and Clips are initialised before BuildModel, which needs their textures and clip
        // lengths.
        body.Id = ++count;
        body.controller = controller;
        body.rigid = physicsBody;
        Fx.Init();
        Clips.Load();
        body.BuildModel();
        body.voice = Sfx.Source(root, 30f, false, Vector3.up * Clips.EyeHeight);
        body.voice.minDistance = 5f;
        body.hum = Sfx.Source(root, 14f, true, Vector3.up * 1f);
        body.hum.minDistance = 2f;
        body.fx = Sfx.Source(root, 25f, false, Vector3.up * 1.4f);
        body.fx.minDistance = 4f;
        body.cloth = Sfx.Source(root, 10f, false, Vector3.up * 0.6f);
        body.cloth.minDistance = 1.5f;
        body.Drain = root.AddComponent<Drain>();
        body.Drain.Init(body);
        root.AddComponent<Theme>().Init(body);
        body.lastPosition = root.transform.position;
        return body;
    }

    /// <summary>
    /// Cached by material index, so each index is copied once per body and the copies can be tinted
    /// without touching the shared originals. A negative index takes the fallback material.
    /// </summary>
    private Material Mat(int index)
    {
        if (mine.TryGetValue(index, out var done)) return done;
        var original = index < 0 ? Library.Fallback() : Library.Material(index);
        done = new Material(original) { name = original.name };
        mine[index] = done;
        // The colour stored is the base emission at copy time; Shine multiplies it afresh each
        // frame instead of compounding.
        if (done.IsKeywordEnabled("_EMISSION")) glows.Add((done, done.GetColor("_EmissionColor")));
        return done;
    }

    /// <summary>Imports the model and finds the parts our systems attach to.</summary>
    private void BuildModel()
    {
        model = Model.Build(transform, Mat);
        model.AfterPose = Look;
        head = model.Part("head");
        neck = model.Part("neck");
        // Fall back to the hand bones where the rig has no palms.
        palmL = model.Part("palm.L") ?? model.Part("hand.L");
        palmR = model.Part("palm.R") ?? model.Part("hand.R");
        staffTip = model.Part("staff_tip") ?? model.Part("staff");
        eyeL = model.Part("eye.L");
        eyeR = model.Part("eye.R");
        mouth = model.Part("mouth") ?? model.Part("jaw");
        chest = model.Part("chest_rune") ?? model.Part("chest");

        // One soft additive quad per emitting part. The eyes, the maw and the staff tip
        // each have their own material so they can be tinted apart.
        eyeMaterial ??= Fx.Additive(Fx.SoftTexture, 0.5f);
        mouthMaterial ??= Fx.Additive(Fx.SoftTexture, 0.5f);
        tipMaterial ??= Fx.Additive(Fx.SoftTexture, 0.5f);
        eyeGlowL = Glow("Eye glow", eyeL ? eyeL : head, eyeMaterial,
            eyeL ? Vector3.zero : new Vector3(-0.06f, 0f, 0.15f));
        eyeGlowR = Glow("Eye glow", eyeR ? eyeR : head, eyeMaterial,
            eyeR ? Vector3.zero : new Vector3(0.06f, 0f, 0.15f));
        mouthGlow = Glow("Mouth glow", mouth ? mouth : head, mouthMaterial,
            mouth ? Vector3.zero : new Vector3(0f, -0.08f, 0.15f));
        tipGlow = Glow("Staff glow", staffTip, tipMaterial, Vector3.zero);

        // Each light sits on its part, or on the model when the part is missing.
        eyeLight = Fx.PointLight(head ? head : model.transform, Fx.Void, 2.5f, "Eye light");
        eyeLight.transform.localPosition = head ? Vector3.zero : (Vector3.up * Clips.EyeHeight);
        chestLight = Fx.PointLight(chest ? chest : model.transform, Fx.Void, 2f, "Rune light");
        tipLight = Fx.PointLight(staffTip ? staffTip : model.transform, Fx.Void, 3f, "Staff light");

        model.Play("idle", looping: true, crossfade: 0.01f, restart: true);
    }

    private static Transform Glow(string name, Transform at, Material material, Vector3 offset)
    {
        // Returns null for a missing part; every later use of the quad is null-checked.
        if (!at) return null;
        var quad = Fx.Quad(name, at, material).transform;
        quad.localPosition = offset;
        quad.gameObject.AddComponent<Fx.Billboard>();
        return quad;
    }

    // The character's vocabulary, one set of clips per Line, in the order of Line.
    private static readonly string[] LineSets =
        { "rise", "spot", "idle", "drain", "bolt", "gloat", "laugh", "hurt", "stun", "death" };

    // ------------------------------------------------------ what the brain calls

    /// <summary>Plays a move at the speed its server event decided.</summary>
    internal void Play(Cue cue, float value)
    {
        var attack = Plugin.AttackVolume.Value;
        switch (cue)
        {
            case Cue.DrainStart:
                // The grip lands when the warning runs out, then the loop holds.
                Timed("drain_start", Clips.Event("drain_start", "grip", 0.8f), value,
                      then: ("drain_loop", true, 60f, 1f));
                Sfx.Play(fx, "fx_drain_start", attack, 1f);
                break;
            case Cue.DrainHold:
                // Re-issuing only when not already looping keeps repeated holds from restarting
                // the clip.
                if (model.Playing != "drain_loop")
                    Sequence(("drain_loop", true, 60f, 1f));
                break;
            case Cue.DrainEnd:
                // At least 0.1 s, and the clip is sped up so its whole length fits the given time;
                // a 0.5 s clip in 0.25 s plays at speed 2.
                var seconds = Mathf.Max(0.1f, value);
                Sequence(("drain_end", false, seconds, Clips.Length("drain_end", 0.5f) / seconds));
                Sfx.Play(fx, "fx_drain_end", attack, 1f);
                break;
            case Cue.Bolt:
            {
                // The bolt leaves on "release".
                var release = Clips.Event("bolt", "release", 0.55f);
                Timed("bolt", release, value);
                tipCharge = 1f;
                At(0f, () => Sfx.Play(fx, "fx_bolt_cast", attack * 0.6f, 0.8f));
                break;
            }
            case Cue.Sweep:
                Timed("sweep", Clips.Event("sweep", "hit", 0.45f), value);
                // The swing sound leads the hit by 0.15 s, or starts at once for a shorter
                // warning.
                At(Mathf.Max(0f, value - 0.15f), () => Sfx.Play(fx, "fx_swing", attack, 1f));
                break;
            case Cue.Laugh:
                Sequence(("laugh", false, Clips.Length("laugh", 2f), 1f));
                break;
            case Cue.Appear:
                Appear(transform.position);
                break;
            case Cue.Idle:
                timeline.Clear();
                Sequence(("idle", true, 0.25f, 1f));
                break;
        }
    }

    /// <summary>Rises out of a pool of void at <paramref name="at"/>.</summary>
    internal void Appear(Vector3 at)
    {
        timeline.Clear();
        Sequence(("appear", false, Clips.Length("appear", 1.5f), 1f));
        Rite.Pool(at, 1.1f, 1.6f);
        Fx.Burst(at + Vector3.up * 0.2f, Vector3.up, 40, 3f, Fx.Void, Fx.VoidDeep, -0.2f, 0.07f, 1.2f);
        Sfx.Play(fx, "fx_appear", Plugin.RitualVolume.Value, 1f);
    }

    /// <summary>
    /// Raises a body at <paramref name="spot"/> over about <paramref name="seconds"/>,
    /// looking at it and speaking the rise line as it climbs.
    /// </summary>
    internal void Ritual(Vector3 spot, float seconds, int line)
    {
        var length = Clips.Length("ritual", 3.5f);
        var rise = Clips.Event("ritual", "rise", length * 0.83f);
        var raise = Clips.Event("ritual", "raise", length * 0.17f);
        // Speed is held between 0.5 and 2, so a ritual asked for in 1 s with a 3.5 s clip runs at
        // 2 and takes 1.75 s, not 1.
        var speed = Mathf.Clamp(length / Mathf.Max(0.5f, seconds), 0.5f, 2f);
        timeline.Clear();
        Sequence(("ritual", false, length / speed, speed));
        // Only one rite per body: a new ritual breaks the one under way.
        if (rite) rite.Break();
        rite = Rite.Start(spot, raise / speed, rise / speed);
        // The line is timed to finish as the body rises.
        var word = Sfx.Get(LineSets[(int)Line.Rise], line);
        if (word)
            At(Mathf.Max(0f, rise / speed - word.length), () => SayClip(word, Plugin.VoiceVolume.Value * 1.2f));
        LookAt = spot;
    }

    /// <summary>Stops a ritual under way.</summary>
    internal void RiteBroken()
    {
        if (rite) rite.Break();
        timeline.Clear();
        if (!Stunned && model && model.Playing == "ritual") Sequence(("idle", true, 0.25f, 1f));
    }

    private void Timed(string clip, float hit, float warn,
                       (string clip, bool loop, float seconds, float speed)? then = null)
    {
        // Warning is at least 0.1 s so hit / warn never divides by zero.
        warn = Mathf.Max(0.1f, warn);
        var length = Clips.Length(clip, hit + 0.5f);
        // Keeps the hit frame inside the clip; the fallback length is half a second past the hit.
        hit = Mathf.Clamp(hit, 0.05f, length * 0.98f);
        var steps = new List<(string, bool, float, float)>
        {
            // One clip spread over the whole warning, with its hit frame at the end of
            // it: the move happens when it is meant to, and its length is whatever the
            // fight decided the player could read rather than how long the clip is.
            (clip, false, warn + (length - hit), hit / warn),
        };
        // With a follow-up clip, the step ends exactly at the hit and hands over to it at that
        // speed.
        if (then.HasValue) { steps[0] = (clip, false, warn, hit / warn); steps.Add(then.Value); }
        Sequence(steps.ToArray());
        // Cleared after Sequence so earlier beats do not fire over the new move; callers add their
        // own beats afterwards.
        timeline.Clear();
        // Without a follow-up, the remainder after the hit returns to normal speed instead of
        // dragging at the warning rate.
        At(warn, () => { if (model && !then.HasValue) model.Speed = 1f; });
    }

    // --------------------------------------------------------------------- voice

    /// <summary>Speaks a line from its host's own list (the brain never picks lines).</summary>
    internal void Say(Line line, int index)
    {
        var clip = Sfx.Get(LineSets[(int)line], index);
        if (clip) SayClip(clip, line == Line.Idle ? Plugin.IdleVolume.Value : Plugin.VoiceVolume.Value);
    }

    // A new line always interrupts the last one.
    private void SayClip(AudioClip clip, float volume)
    {
        voice.Stop();
        voice.pitch = 1f;
        voice.clip = clip;
        voice.volume = volume;
        voice.Play();
    }

    // A line is one index into LineSets; the body chooses the variant within its set.

    /// <summary>Which variant an answer or the next idle line uses.</summary>
    internal static int Pick(Line line)
        => Sfx.Pick(LineSets[(int)line]);

    /// <summary>
    /// The same, preferring ones that finish inside <paramref name="seconds"/>.
    /// </summary>
    internal static int PickFitting(Line line, float seconds)
        => Sfx.PickFitting(LineSets[(int)line], seconds);

    /// <summary>Struck something.</summary>
    internal void Hit(Vector3 point, PlayerAvatar victim, bool staff)
    {
        if (staff)
        {
            Sfx.At(point, "fx_staff_hit", Plugin.AttackVolume.Value, 18f, UnityEngine.Random.Range(0.95f, 1.05f));
            Fx.Burst(point, point - Chest, 18, 3f, Fx.Void, Color.white, 0.4f, 0.05f, 0.8f);
            Fx.Flash(point, 0.6f, 1.5f, 0.2f, Fx.Void);
        }
        // Local to the one they land on; their friends do not feel it.
        if (victim && victim.isLocal) Fx.Struck(new Color(0.45f, 0.1f, 0.7f), 0.35f);
    }

    // -------------------------------------------------------- every client's view

    /// <summary>Flinches when damaged.</summary>
    internal void Hurt()
    {
        flash = 1f;
        judder = 0.25f;
        // A flinch never cuts a timed move or sequence short.
        if (!Busy) Sequence(("hurt", false, Clips.Length("hurt", 0.45f), 1f));
    }

    internal void Died()
    {
        Drain.Stop();
        RiteBroken();
        Sfx.At(Mouth, "death", Plugin.VoiceVolume.Value * 1.3f, 35f, 1f);
        // The body tears away: "death" plays on it and sinks into its own dust.
        if (model)
        {
            // Look no longer runs on the detached corpse, which keeps its own death clip.
            model.AfterPose = null;
            var corpse = model.transform;
            // Keeps its world pose as it leaves the physics object, so the body stays where it
            // died.
            corpse.SetParent(null, true);
            // The corpse takes the current emitting copies to fade; the rebuilt model makes its
            // own copies.
            corpse.gameObject.AddComponent<Remains>().Init(model, glows.Select(g => g.material).ToList(),
                                                           Plugin.AttackVolume.Value);
            model = null;
        }
        sequence.Clear();
        timeline.Clear();
        stepEnds = 0f;
        // A fresh model is built at once, on fresh copies of the materials, so the body can respawn
        // with one in place.
        mine.Clear();
        glows.Clear();
        BuildModel();
    }

    /// <summary>Despawned or never spawned here: settle into the waiting pose.</summary>
    internal void Reset()
    {
        wasStunned = false;
        ride.Reset();
        sequence.Clear();
        timeline.Clear();
        stepEnds = 0f;
        flash = judder = tipCharge = 0f;
        LookAt = null;
        Drain.Stop();
        if (model)
        {
            model.Speed = 1f;
            model.gameObject.SetActive(true);
            model.Play("idle", looping: true, crossfade: 0.01f, restart: true);
        }
    }

    private void Sequence(params (string clip, bool loop, float seconds, float speed)[] steps)
    {
        // Replacing the queue drops any steps left from the previous sequence.
        sequence.Clear();
        foreach (var step in steps) sequence.Enqueue(step);
        stepEnds = 0f;
        Next();
    }

    private void Next()
    {
        if (!model || sequence.Count == 0)
        {
            stepEnds = 0f;
            // With nothing queued the body returns to speed 1 and, no longer busy, hands over to
            // Locomotion.
            if (model) model.Speed = 1f;
            return;
        }
        var (clip, loop, seconds, speed) = sequence.Dequeue();
        model.Speed = speed;
        // A clip that was not found falls back to idle for the length of the step.
        model.Play(model.Has(clip) ? clip : "idle", loop, 0.12f, true);
        stepEnds = Time.time + seconds;
    }

    private void At(float delay, Action action)
        => timeline.Add((Time.time + delay, action));

    // ---------------------------------------------------------------- per frame

    private void Update() => Safe.Run("body", Tick);

    private void Tick()
    {
        var dt = Time.deltaTime;
        Upright(dt);
        if (dt > 0f)
        {
            var measured = (transform.position - lastPosition) / dt;
            // A transport that relocated the parent between two frames would otherwise
            // report its whole journey as movement speed.
            velocity = measured.magnitude > 20f ? velocity : Vector3.Lerp(velocity, measured, 1f - Mathf.Exp(-dt * 10f));
        }
        lastPosition = transform.position;

        // Walked backwards so removing a fired beat does not skip the next one.
        for (var i = timeline.Count - 1; i >= 0; i--)
        {
            // Invoking a beat may change the list, so the index is checked again.
            if (i >= timeline.Count || Time.time < timeline[i].at) continue;
            var action = timeline[i].action;
            timeline.RemoveAt(i);
            action();
        }

        var stunned = Stunned;
        // Stun reacts on the edge only, so the 60 s stun loop is not restarted each frame.
        if (stunned && !wasStunned)
        {
            timeline.Clear();
            Drain.Stop();
            Sequence(("stun", true, 60f, 1f));
        }
        else if (!stunned && wasStunned)
        {
            Sequence(("idle", true, 0.3f, 1f));
        }
        wasStunned = stunned;

        // Busy means a step is running; at its end the next step plays, or the queue empties and
        // Locomotion takes over.
        if (Busy && Time.time >= stepEnds) Next();
        if (!Busy && model) Locomotion();
        Sounds(dt, stunned);
        Shine(dt, stunned);
    }

    /// <summary>
    /// Idle, glide or fast glide, by how fast the body is moving.
    /// </summary>
    private void Locomotion()
    {
        var speed = Speed;
        // Hysteresis on the two gaits, so one speed cannot flip them every frame at
        // the threshold.
        var current = model.Playing;
        // Example: idle until above 0.25, back to idle only below 0.1; fast glide from above 1.6
        // until below 1.2.
        var walk = current == "idle" ? 0.25f : 0.1f;
        var sprint = current == "glide_fast" ? 1.2f : 1.6f;
        var next = speed < walk ? "idle"
                 : speed > sprint && model.Has("glide_fast") ? "glide_fast" : "glide";
        model.Play(next, looping: true, crossfade: 0.35f, restart: false);
        // Playback speed follows movement, scaled to each gait's reference speed and kept between
        // 0.7 and 1.4.
        model.Speed = next == "idle" ? 1f : Mathf.Clamp(speed / (next == "glide" ? 0.9f : 2f), 0.7f, 1.4f);
    }

    // ------------------------------------------------------------ hum and voice

    private void Sounds(float dt, bool stunned)
    {
        var moving = Mathf.Clamp01(Speed / 1.5f);
        // The hum is quiet while stunned and swells from a third to full as the body moves up to
        // 1.5 units per second.
        var humVolume = Down ? 0f : Plugin.HumVolume.Value * (stunned ? 0.15f : 0.33f + 0.67f * moving);
        Sfx.Loop(hum, "hum_loop", humVolume, 0.4f);
        if (!Down && Speed > 0.3f && Time.time >= nextCloth)
        {
            nextCloth = Time.time + UnityEngine.Random.Range(1.2f, 2.4f);
            Sfx.Play(cloth, "cloth", Plugin.HumVolume.Value * 0.8f, UnityEngine.Random.Range(0.9f, 1.1f));
        }
        // A smoothed voice level drives the mouth and eye swell in Shine.
        voiceLevel = Mathf.Lerp(voiceLevel, Sfx.Level(voice), 1f - Mathf.Exp(-dt * 25f));
    }

    // ------------------------------------------------------- glow, flash, light

    private void Shine(float dt, bool stunned)
    {
        var baseGlow = Mathf.Max(0f, Plugin.Glow.Value);
        // A hit flash fades over 0.35 s, the staff charge over 1.2 s, linearly.
        flash = Mathf.MoveTowards(flash, 0f, dt / 0.35f);
        tipCharge = Mathf.MoveTowards(tipCharge, 0f, dt / 1.2f);
        if (Time.time >= nextFlicker)
        {
            // The damaged life: a cheap noisy flicker held for a fraction of a second
            // instead of a perfectly smooth sine at every point that glows.
            nextFlicker = Time.time + UnityEngine.Random.Range(0.04f, 0.12f);
            flicker = UnityEngine.Random.Range(0.1f, 1f);
        }
        // Stunned glow is only the flicker at a quarter; otherwise a gentle pulse between 0.7 and
        // 1 that quickens while hunting.
        var life = stunned ? 0.25f * flicker
            : 0.85f + 0.15f * Mathf.Sin(Time.time * (Hunting ? 3.5f : 1.6f));
        // One source driving the emission of every material it found on the model.
        var emitting = life * baseGlow + flash * 2.5f;
        foreach (var glow in glows) glow.material.SetColor("_EmissionColor", glow.color * emitting);
        // Multiplied by 7 and clamped, so fairly quiet speech already reaches full swell.
        var loud = Mathf.Clamp01(voiceLevel * 7f);
        var eyes = baseGlow * (stunned ? 0.3f * flicker : (Hunting ? 1.25f : 0.9f) + loud * 0.8f) + flash;
        Fx.SetTint(eyeMaterial, Color.Lerp(Fx.Void, Color.white, 0.25f), eyes);
        Fx.SetTint(mouthMaterial, Color.Lerp(Fx.Void, Color.white, 0.3f), baseGlow * loud * 1.5f);
        Fx.SetTint(tipMaterial, Fx.Void, baseGlow * (0.6f + tipCharge * 1.5f) * (stunned ? flicker * 0.4f : 1f));
        // The quads swell with speech and with the staff's charge.
        if (eyeGlowL) eyeGlowL.localScale = Vector3.one * (0.07f + 0.03f * loud);
        if (eyeGlowR) eyeGlowR.localScale = Vector3.one * (0.07f + 0.03f * loud);
        if (mouthGlow) mouthGlow.localScale = Vector3.one * (0.05f + 0.12f * loud);
        if (tipGlow) tipGlow.localScale = Vector3.one * (0.18f + 0.25f * tipCharge);
        eyeLight.intensity = eyes * 0.8f;
        chestLight.intensity = emitting * 0.6f;
        tipLight.intensity = baseGlow * (0.5f + tipCharge * 2.5f) * (stunned ? flicker * 0.5f : 1f);
    }

    /// <summary>
    /// Places the body on its physics object: hovering and breathing unless it is
    /// stunned or grabbed, and trembling for a moment after it is hurt.
    /// </summary>
    private void Upright(float dt)
    {
        if (!rigid) return;
        var body = Enemy && Enemy.Rigidbody ? Enemy.Rigidbody.physGrabObject : null;
        var loose = Stunned || (body && body.playerGrabbing.Count > 0);
        // Hover settles at half a unit per second toward zero when loose, so a grab or stun lowers
        // the body gradually.
        hover = Mathf.MoveTowards(hover, loose ? 0f : Mathf.Max(0f, Plugin.Hover.Value), dt * 0.5f);
        var breathing = 0.025f * Mathf.Sin(Time.time * 1.7f + Id) * (loose ? 0f : 1f);
        var tremor = judder > 0f ? UnityEngine.Random.insideUnitSphere * 0.035f : Vector3.zero;
        // Tremor lasts while judder counts down, 0.25 s after each hurt.
        judder = Mathf.Max(0f, judder - dt);
        ride.Place(transform, rigid, loose, dt, Shell.NecroBodyHeight - hover - breathing, tremor);
    }

    // ---------------------------------------------------------------- look-at

    /// <summary>
    /// Turns the head (and the neck with it) toward the thing it is currently dealing
    /// with. Runs after the animator every frame, so the clips never have to carry it.
    /// </summary>
    private void Look()
    {
        if (!head || !model) return;
        var dt = Time.deltaTime;
        var wantYaw = 0f;
        var wantPitch = 0f;
        // Only where it means something: a body mid-swing or mid-lift must not crane
        // toward players trailing behind it.
        if (LookAt is { } at && (!Busy || model.Playing is "drain_loop" or "drain_start" or "bolt" or "ritual" or "laugh"))
        {
            var local = transform.InverseTransformDirection(at - head.position);
            wantYaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            wantPitch = Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg;
            // Behind it: look straight ahead rather than spin around.
            if (Mathf.Abs(wantYaw) > 115f) wantYaw = wantPitch = 0f;
            wantYaw = Mathf.Clamp(wantYaw, -60f, 60f);
            wantPitch = Mathf.Clamp(wantPitch, -40f, 30f);
        }
        // Exponential ease, about 5 per second, so the turn is the same at any frame rate.
        var blend = 1f - Mathf.Exp(-dt * 5f);
        lookYaw = Mathf.Lerp(lookYaw, wantYaw, blend);
        lookPitch = Mathf.Lerp(lookPitch, wantPitch, blend);
        // The neck carries part and the head the rest, from the root's own frame so the
        // turn is the same wherever the body happens to be facing.
        Bend(neck, 0.4f);
        // Without a neck bone the head takes the whole turn instead of 60 percent.
        Bend(head, neck ? 0.6f : 1f);
    }

    /// <summary>
    /// Turns a bone by a share of the body-space yaw and pitch from the root's frame,
    /// applied on top of the animated rotation.
    /// </summary>
    private void Bend(Transform bone, float share)
    {
        if (!bone) return;
        // The turn is built in the root's frame and conjugated back to world space, then applied
        // on top of the pose the animator just set.
        var turn = transform.rotation
                 * Quaternion.Euler(-lookPitch * share, lookYaw * share, 0f)
                 * Quaternion.Inverse(transform.rotation);
        bone.rotation = turn * bone.rotation;
    }

    private void OnDisable() => Drain?.Stop();
}
