/*
 * Builds and animates the visible thrall by copying a Semibot rig, stripping it down to
 * transforms, meshes and renderers with their own material copies, and hanging it under a holder
 * on a child of the physics body. Create must run first. Wear then copies the rig, records its
 * rest pose, hides the head and lights flames at the neck. In each LateUpdate, Tick keeps the body
 * riding the physics body and smooths its velocity. While a look is worn, Shamble resets the nodes
 * to rest, layers walk, lean, arm and swipe rotations on top, and Shine drives the overlay colour
 * and the fire. Collapse hands the holder, materials and light to Ashes before Undress clears the
 * remaining references.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace CysaVel;

/// The shambling body of a thrall: a stripped copy of a Semibot that walks,
/// swings its arms, burns at the neck and crumbles to ashes.
internal sealed class ThrallBody : MonoBehaviour
{
    /// <summary>
    /// Name fragments checked by Strip: any node under the copied rig whose name contains one of
    /// them is destroyed, together with its subtree.
    /// </summary>
    static readonly string[] Skip =
    [
        "Health", "Local Shadows", "Mesh Flat", "Climb", "Particle", "Effect", "Phys ", "Grabber",
        "Map Tool", "TTS", "Upgrade"
    ];
    /// <summary>
    /// Property IDs looked up once. Shine writes the two overlay IDs every frame; Strip writes
    /// Albedo and Emission only when tinting.
    /// </summary>
    static readonly int Overlay = Shader.PropertyToID("_ColorOverlay");
    static readonly int OverlayAmount = Shader.PropertyToID("_ColorOverlayAmount");
    static readonly int Albedo = Shader.PropertyToID("_AlbedoColor");
    static readonly int Emission = Shader.PropertyToID("_EmissionColor");
    /// <summary>
    /// Keyed by Path under the prefab rig. It is filled on the first Rest call of any body and then
    /// shared by all of them. If no prefab was found it stays empty but non-null, so it is never
    /// read again.
    /// </summary>
    static Dictionary<string, (Vector3 pos, Quaternion rot, Vector3 scale)> restTable;

    /// <summary>
    /// Pose lifts the holder from 1.5 units below its place up to rest over this many seconds.
    /// </summary>
    internal const float RiseSeconds = 0.9f;
    internal Enemy Enemy;
    internal Thrall Thrall;
    internal Crown Crown;

    /// <summary>
    /// Set by Nodes and Neck, and null before Wear or after Undress. A rig can lack any of them, so
    /// every use checks first.
    /// </summary>
    Transform rigid, holder, rig, lean, bot, bodyBot, bodyTop, armL, armR;
    Transform legL, legR, kneeL, kneeR, neck, seat;
    /// <summary>
    /// The local direction each arm's mesh extends, measured by Reach. Arm turns this direction
    /// onto the wanted one.
    /// </summary>
    Vector3 reachL, reachR;
    ParticleSystem fire, embers;
    Light fireLight;
    AudioSource voice, feet, fx;
    /// <summary>
    /// Nodes with their rest local pose. Pose restores each of them at the start of every frame, so
    /// the procedural rotations never build up.
    /// </summary>
    readonly List<(Transform, Vector3, Quaternion, Vector3)> rest = [];
    /// <summary>
    /// Instances owned by this body. Undress destroys them, or Collapse hands them to Ashes.
    /// </summary>
    readonly List<Material> materials = [];
    readonly Ride ride = new();
    /// <summary>
    /// riseStarted and swipeAt start at -99 so their elapsed times are large. That way neither the
    /// rise nor a swipe is active before the first Rise or Swipe cue: rise clamps to 1 and age is
    /// past swipeWarn + 0.35.
    /// </summary>
    float phase, flash, judder, riseStarted = -99f, swipeAt = -99f, swipeWarn, seed;
    Vector3 lastPosition, velocity;
    bool worn, wasStunned;
    int lastStep;

    internal Vector3 Eyes
    {
        get
        {
            // Without a neck (before Wear or after Undress), the eyes fall back to 1.3 units above
            // the body's origin.
            if (!neck) return transform.position + Vector3.up * 1.3f;
            return neck.position + Vector3.up * 0.1f;
        }
    }

    internal Vector3 NeckPosition =>
        neck ? neck.position : transform.position + Vector3.up * 1.3f;

    /// <summary>
    /// The up of the frame the neck hangs in, so it tilts as the body leans.
    /// </summary>
    internal Vector3 NeckUp =>
        neck && neck.parent ? neck.parent.up : Vector3.up;

    internal Vector3 HeadSeat =>
        seat ? seat.position : NeckPosition + NeckUp * 0.12f;

    bool Tugged => Crown && Crown.State == HeadState.Tug;
    bool Stunned => Enemy && Enemy.IsStunned();

    /// <summary>
    /// Makes a "Thrall" child under the physics body, three audio sources at different heights and
    /// ranges, and a Crown bound to both. The body has no look until Wear.
    /// </summary>
    internal static ThrallBody Create(Transform physicsBody)
    {
        var host = new GameObject("Thrall");
        host.transform.SetParent(physicsBody, false);
        var body = host.AddComponent<ThrallBody>();
        body.rigid = physicsBody;
        // Offsets Time.time in Pose and Shine, so separate thralls do not sway or glow in step.
        body.seed = Random.Range(0f, 100f);
        Fx.Init();
        body.voice = Sfx.Source(host, 22f, false, Vector3.up * 1.2f);
        body.voice.minDistance = 3f;
        body.feet = Sfx.Source(host, 12f, false);
        body.feet.minDistance = 1.5f;
        body.fx = Sfx.Source(host, 18f, false, Vector3.up * 0.9f);
        body.fx.minDistance = 3f;
        // Seeded here so the first Tick does not read a velocity from the world origin.
        body.lastPosition = host.transform.position;
        body.Crown = host.AddComponent<Crown>();
        body.Crown.Init(body, physicsBody);
        return body;
    }

    /// The Semibot's body, skinned into something of mine.
    internal void Wear(PlayerAvatar player, int colourIndex)
    {
        // Clears any previous look, so Wear can be called again.
        Undress();
        var source = Rig(player ? player.playerAvatarVisuals : null);
        // If the player is null or has no rig, the stock prefab is copied instead. Only then is
        // colourIndex used; Strip gets -1 otherwise and keeps the player's own colours.
        var stock = !source;
        if (stock) source = Rig(Prefab());
        if (!source)
        {
            Plugin.Log.LogWarning("thrall: no Semibot to copy");
            return;
        }
        // Instantiating under an inactive holder means the copied behaviours never get Awake or
        // OnEnable before Strip destroys them.
        holder = new GameObject("Thrall look").transform;
        holder.gameObject.SetActive(false);
        holder.SetParent(transform, false);
        // The copy is reset to an identity local transform, so it sits exactly at the holder
        // whatever offsets the source had.
        rig = Object.Instantiate(source.gameObject, holder).transform;
        rig.name = "[RIG]";
        rig.localPosition = Vector3.zero;
        rig.localRotation = Quaternion.identity;
        rig.localScale = Vector3.one;
        // Order matters: Rest needs the arm nodes from Nodes to measure Reach, Pose needs the
        // records from Rest, and Neck runs once the nodes hold their rest values.
        Strip(rig, stock ? colourIndex : -1);
        Nodes();
        Rest();
        // Where the arms point while the clip is still at rest, for the log.
        var aimL = armL ? holder.InverseTransformDirection(armL.TransformDirection(reachL)) : Vector3.zero;
        var aimR = armR ? holder.InverseTransformDirection(armR.TransformDirection(reachR)) : Vector3.zero;
        Pose(0f);
        Neck();
        holder.gameObject.SetActive(true);
        // Set only once the build is complete. Shamble and Collapse check it.
        worn = true;
        Kindle();
        Plugin.Debug($"thrall: wearing {(stock ? $"the stock Semibot in colour {colourIndex}" : $"{player.playerName}'s body")}, " +
                     $"{materials.Count} materials, " +
                     $"rest from {(restTable != null && restTable.Count > 0 ? $"the prefab ({rest.Count} nodes)" : "the copy")}, " +
                     $"rig {source.name}: lean {lean != rig}, arms {(bool)armL}/{(bool)armR}, " +
                     $"legs {(bool)legL}/{(bool)legR}, body {(bool)bodyTop}, arms at rest point L {aimL} R {aimR}");
    }

    static PlayerAvatarVisuals Prefab()
    {
        // Tries PlayerController's prefab, then NetworkManager's, and returns null if neither
        // exists.
        var prefab = PlayerController.instance ? PlayerController.instance.playerAvatarPrefab : null;
        if (!prefab && NetworkManager.instance) prefab = NetworkManager.instance.playerAvatarPrefab;
        return prefab ? prefab.GetComponentInChildren<PlayerAvatarVisuals>(true) : null;
    }

    static Transform Rig(PlayerAvatarVisuals v)
    {
        if (!v) return null;
        var rig = v.transform.Find("[RIG]");
        // Prefers a "[RIG]" child, falls back to meshParent, and returns null if neither exists.
        return rig ? rig : v.meshParent ? v.meshParent.transform : null;
    }

    void Strip(Transform root, int tint)
    {
        // The tintable renderers are read before their PlayerMaterial goes
        // with the other behaviours, so the copies can be coloured afterwards.
        var tinted = new Dictionary<Renderer, PlayerMaterial.TintType>();
        // Read first, because the PlayerMaterial components are destroyed in the loops below.
        foreach (var tag in root.GetComponentsInChildren<PlayerMaterial>(true))
            if (tag.tintable && tag.GetComponent<Renderer>() is { } tagged)
                tinted[tagged] = tag.tintType;
        // The list is a snapshot, since objects are destroyed while it is walked. Destroying a
        // parent also removes children still in the list, hence the null check.
        foreach (var t in root.GetComponentsInChildren<Transform>(true).ToList())
        {
            if (t && t != root && Skip.Any(s => t.name.Contains(s)))
                Object.DestroyImmediate(t.gameObject);
        }
        // Pass 0 removes MonoBehaviours, pass 1 everything except rigidbodies and renderers, pass
        // 2 the rest. Transforms, MeshFilters, MeshRenderers and SkinnedMeshRenderers are always
        // kept. Unity will not destroy a component another one requires, so dependents go before
        // what they rely on.
        for (var pass = 0; pass < 3; pass++)
        {
            foreach (var c in root.GetComponentsInChildren<Component>(true).ToList())
            {
                if (!c || c is Transform or MeshFilter or MeshRenderer or SkinnedMeshRenderer) continue;
                // Behaviours first, then all but rigidbodies and renderers,
                // then whatever is left.
                if (pass == 0 && c is not MonoBehaviour) continue;
                if (pass == 1 && (c is Rigidbody or Renderer)) continue;
                Object.DestroyImmediate(c);
            }
        }
        var map = new Dictionary<Material, Material>();
        // Falls back to white when there is no manager or the index is out of range. For example,
        // tint 99 with ten colours still tints, but with white.
        var tone = tint >= 0 && MetaManager.instance && MetaManager.instance.colors != null && tint < MetaManager.instance.colors.Count
            ? MetaManager.instance.colors[tint].color
            : Color.white;
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            r.gameObject.layer = 0;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            // The bounds are recomputed every frame, so the procedurally posed mesh is not culled
            // when it leaves its original bounds.
            if (r is SkinnedMeshRenderer skinned) skinned.updateWhenOffscreen = true;
            var mats = r.sharedMaterials;
            for (var i = 0; i < mats.Length; i++)
            {
                var m = mats[i];
                if (!m) continue;
                // A material shared by several slots or renderers gets one instance. Whether that
                // instance is tinted is decided by the first renderer that meets it.
                if (!map.TryGetValue(m, out var instance))
                {
                    instance = new Material(m) { name = m.name + " (thrall)" };
                    map[m] = instance;
                    materials.Add(instance);
                    if (tint >= 0 && tinted.TryGetValue(r, out var kind))
                    {
                        // Base tints only the albedo, Emission only the emission, and any other
                        // kind tints both.
                        if (kind != PlayerMaterial.TintType.Emission)
                            ApplyTint(instance, Albedo, tone);
                        if (kind != PlayerMaterial.TintType.Base)
                            ApplyTint(instance, Emission, tone);
                    }
                }
                mats[i] = instance;
            }
            // sharedMaterials hands back a copy of the array, so the edited array has to be
            // assigned back.
            r.sharedMaterials = mats;
        }
    }

    // Only the colour is taken; the material keeps its own alpha.
    static void ApplyTint(Material m, int property, Color tone)
    {
        if (!m.HasProperty(property)) return;
        var current = m.GetColor(property);
        m.SetColor(property, new Color(tone.r, tone.g, tone.b, current.a));
    }

    Transform Node(string name) =>
        rig.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

    void Nodes()
    {
        // Without a code_lean node the whole rig leans.
        lean = Node("code_lean") ?? rig;
        bot = Node("ANIM BOT");
        bodyBot = Node("ANIM BODY BOT");
        bodyTop = Node("ANIM BODY TOP");
        armL = Node("ANIM ARM L");
        armR = Node("ANIM ARM R");
        legL = Node("ANIM LEG L BOT");
        legR = Node("ANIM LEG R BOT");
        kneeL = Node("ANIM LEG L TOP");
        kneeR = Node("ANIM LEG R TOP");
    }

    void Rest()
    {
        rest.Clear();
        // The shell's nodes go back to the prefab's rest pose, read once.
        if (restTable == null)
        {
            restTable = new();
            var prefab = Rig(Prefab());
            if (prefab)
                foreach (var t in prefab.GetComponentsInChildren<Transform>(true))
                    restTable[Path(prefab, t)] = (t.localPosition, t.localRotation, t.localScale);
        }
        foreach (var t in rig.GetComponentsInChildren<Transform>(true))
        {
            if (t == rig) continue;
            // Matching by Path rather than by name keeps same-named nodes in the two legs paired
            // with their own prefab nodes.
            if (restTable.TryGetValue(Path(rig, t), out var r))
            {
                rest.Add((t, r.pos, r.rot, r.scale));
                continue;
            }
            // No prefab to read: only the animated nodes are reset, to an
            // identity pose.
            if (restTable.Count == 0 && (t.name.StartsWith("ANIM ") || t.name is "code_lean" or "code_tilt" or "code_leg_twist" or "code_body_top_up" or "code_body_top_side"))
                rest.Add((t, Vector3.zero, Quaternion.identity, Vector3.one));
        }
        // Measured on the copy as it stands, before Pose has moved anything.
        reachL = Reach(armL);
        reachR = Reach(armR);
    }

    /// A node's path from the root, each step numbered among its same-named
    /// siblings: the two legs both carry the same names down their chains.
    static string Path(Transform root, Transform t)
    {
        var parts = new List<string>();
        // Stops at the root, or at null if t is not under root; the root itself yields an empty
        // path. For example, two children named "Foot" under one parent get "Foot#0" and "Foot#1".
        for (var cur = t; cur && cur != root; cur = cur.parent)
        {
            var twins = 0;
            var up = cur.parent;
            for (var i = 0; up && i < cur.GetSiblingIndex(); i++)
                if (up.GetChild(i).name == cur.name) twins++;
            parts.Add(cur.name + "#" + twins);
        }
        parts.Reverse();
        return string.Join("/", parts);
    }

    /// The direction the arm's own mesh stretches, measured in its rest pose.
    static Vector3 Reach(Transform arm)
    {
        if (!arm) return Vector3.down;
        var sum = Vector3.zero;
        var n = 0;
        foreach (var f in arm.GetComponentsInChildren<MeshFilter>(true))
        {
            if (!f.sharedMesh) continue;
            sum += arm.InverseTransformPoint(f.transform.TransformPoint(f.sharedMesh.bounds.center));
            n++;
        }
        // Averages the bounds centres of the arm's meshes in the arm's space, then normalises. For
        // example, centres (0,-0.3,0) and (0,-0.5,0.1) average to (0,-0.4,0.05). With no arm, no
        // meshes or a zero average, it points down.
        return n > 0 && sum.sqrMagnitude > 1e-6f ? (sum / n).normalized : Vector3.down;
    }

    void Neck()
    {
        var head = Node("ANIM HEAD BOT");
        var frame = head ? head.parent : bodyTop;
        neck = new GameObject("Neck").transform;
        neck.SetParent(frame ? frame : rig, false);
        // The neck sits 0.03 above the head's local position, or 0.35 up in the frame when the rig
        // has no head node.
        neck.localPosition = (head ? head.localPosition : Vector3.up * 0.35f) + Vector3.up * 0.03f;
        seat = new GameObject("Head seat").transform;
        seat.SetParent(neck.parent, false);
        // The seat sits at the middle of the head mesh, else of the whole
        // head, else just above the neck.
        seat.localPosition = HeadCentre(head, neck.parent, true)
                             ?? HeadCentre(head, neck.parent)
                             ?? (neck.localPosition + Vector3.up * 0.12f);
        // The real head is hidden and the flames at the neck stand where it was.
        if (head) head.gameObject.SetActive(false);
        fire = Fx.Flames(neck, new Color(0.95f, 0.75f, 1f), Fx.Void, 90f, 0.32f, 1.1f,
            ParticleSystemShapeType.Cone, 0.13f);
        fireLight = Fx.PointLight(neck, Fx.Void, 3f, "Neck fire");
        fireLight.transform.localPosition = Vector3.up * 0.15f;
        // Embers hang on the upper body, loop, and drift slowly upward through a slight negative
        // gravity.
        var embersHost = new GameObject("Embers");
        embersHost.transform.SetParent(bodyTop ? bodyTop : rig, false);
        embers = Fx.Particles(embersHost, Fx.Mote);
        var main = embers.main;
        main.loop = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.015f, 0.04f);
        main.startColor = new ParticleSystem.MinMaxGradient(Fx.Void, new Color(0.4f, 0.9f, 0.3f));
        main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.05f);
        var emission = embers.emission;
        emission.rateOverTime = 9f;
        var shape = embers.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.32f;
        Fx.Fading(embers);
    }

    /// The middle of the head's meshes, in [frame]'s space. Measured once,
    /// while the clip is still at rest.
    static Vector3? HeadCentre(Transform head, Transform frame, bool headOnly = false)
    {
        if (!head) return null;
        var found = false;
        Bounds b = default;
        foreach (var f in head.GetComponentsInChildren<MeshFilter>(true))
        {
            if (!f.sharedMesh) continue;
            if (headOnly && !f.name.StartsWith("mesh_head")) continue;
            var m = f.sharedMesh;
            // The three bits of i pick the sign of each axis, so all eight corners of the mesh
            // bounds are carried into the frame's space; i = 5 gives (+,-,+). The result is an
            // axis-aligned box in that space.
            for (var i = 0; i < 8; i++)
            {
                var local = m.bounds.center + Vector3.Scale(m.bounds.extents, new Vector3(
                    (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var p = frame.InverseTransformPoint(f.transform.TransformPoint(local));
                if (found) b.Encapsulate(p);
                else { b = new Bounds(p, Vector3.zero); found = true; }
            }
        }
        // Null when no mesh matched, which lets Neck fall through to its next choice.
        return found ? b.center : null;
    }

    void Undress()
    {
        // Leaves ride and Crown alone. Only the look, its owned materials and the node references
        // go.
        worn = false;
        if (holder) Destroy(holder.gameObject);
        foreach (var m in materials)
            if (m) Destroy(m);
        materials.Clear();
        rest.Clear();
        holder = rig = lean = bot = bodyBot = bodyTop = null;
        armL = armR = legL = legR = kneeL = kneeR = neck = seat = null;
        fire = embers = null;
        fireLight = null;
    }

    void Kindle()
    {
        // Playing is skipped while inactive. OnEnable calls this again, so the fire starts once
        // the object is enabled.
        if (!gameObject.activeInHierarchy) return;
        if (fire && !fire.isPlaying) fire.Play();
        if (embers && !embers.isPlaying) embers.Play();
    }

    void OnEnable() => Kindle();

    /// Starts the rise from the floor, with a burst of flame at the spot.
    internal void Rise(Vector3 spot)
    {
        // Restarts the rise clock and cancels any swipe and flash. A zero spot means "no spot",
        // and the body's own position is used.
        ride.Reset();
        riseStarted = Time.time;
        swipeAt = -99f;
        flash = 0f;
        if (holder) holder.gameObject.SetActive(true);
        Kindle();
        var place = spot != Vector3.zero ? spot : transform.position;
        Fx.Burst(Rite.Floor(place) + Vector3.up * 0.1f, Vector3.up, 40, 4f,
            Fx.Void, Fx.VoidDeep, -0.2f, 0.07f, 1f);
    }

    internal void Play(ThrallCue cue, float value)
    {
        switch (cue)
        {
            // value is the wind-up time, at least 0.1 s. For example, with 0.5, Arm winds up from
            // 0 to 0.5 s, then slashes until 0.85 s.
            case ThrallCue.Swipe: swipeAt = Time.time; swipeWarn = Mathf.Max(0.1f, value); break;
            case ThrallCue.Crumble: Collapse(); break;
        }
    }

    internal void Say(AudioClip clip)
    {
        if (!clip || !voice) return;
        // The same whisper again and again sounds like a stuck record.
        voice.pitch = Random.Range(0.9f, 1.08f);
        voice.PlayOneShot(clip, Plugin.ThrallVolume.Value);
    }

    /// A rotting staff landing.
    internal void Hit(PlayerAvatar victim)
    {
        if (!victim) return;
        var spot = Brain.Chest(victim);
        Sfx.At(spot, "fx_staff_hit", Plugin.ThrallVolume.Value * 0.8f, 14f, Random.Range(1.1f, 1.25f));
        Fx.Burst(spot, spot - transform.position, 12, 2.5f, Fx.Void, Fx.Fel, 0.4f, 0.05f, 0.8f);
        if (victim.isLocal) Fx.Struck(new Color(0.3f, 0.12f, 0.45f), 0.3f);
    }

    /// Flashes and judders when damaged.
    internal void Hurt()
    {
        // In Shine, flash falls to zero over 0.3 s. judder shakes the holder in Pose for 0.25 s.
        flash = 1f;
        judder = 0.25f;
    }

    /// Falls apart, leaving ashes behind.
    internal void Collapse()
    {
        if (!worn || !holder) return;
        // Order matters. The holder is detached with its world pose kept, and the particles stop
        // emitting while live ones finish. Ashes takes a copy of the material list, the light and
        // the neck. Clearing materials and nulling holder afterwards stops Undress from destroying
        // what Ashes now owns.
        Crown.Drop();
        holder.SetParent(null, true);
        if (fire) fire.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        if (embers) embers.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        holder.gameObject.AddComponent<Ashes>().Init(materials.ToList(), fireLight, neck);
        Sfx.At(holder.position + Vector3.up * 0.8f, "thrall_crumble", Plugin.ThrallVolume.Value, 18f, 1f);
        materials.Clear();
        holder = null;
        Undress();
    }

    /// <summary>
    /// Runs after every Update, so the look follows this frame's final physics-body position.
    /// </summary>
    void LateUpdate() => Safe.Run("thrall body", Tick);

    void Tick()
    {
        var dt = Time.deltaTime;
        Upright(dt);
        // A zero dt (paused) is skipped to avoid dividing by zero.
        if (dt > 0f)
        {
            var v = (transform.position - lastPosition) / dt;
            // Samples above 20 units/s are ignored as jumps, keeping the old velocity. Otherwise
            // it is exponential smoothing: at 60 fps each frame closes 1 - e^(-1/6) ≈ 15% of the
            // gap.
            velocity = v.magnitude > 20f ? velocity : Vector3.Lerp(velocity, v, 1f - Mathf.Exp(-dt * 10f));
        }
        lastPosition = transform.position;
        if (worn && rig) Shamble(dt);
        // Crown ticks every frame, even without a look.
        Crown.Tick();
    }

    void Shamble(float dt)
    {
        var flat = new Vector3(velocity.x, 0, velocity.z).magnitude;
        var stunned = Stunned;
        // The hit voice plays once, on the frame a stun begins.
        if (stunned && !wasStunned) Say(Sfx.Random("thrall_hit"));
        wasStunned = stunned;
        var hz = flat / 0.55f * Mathf.PI;
        // The phase advances π for every 0.55 units travelled, so each footfall marks 0.55 units.
        // At 1.1 units/s that is two steps a second. Below 0.1 units/s the phase freezes.
        phase += dt * (flat > 0.1f ? hz : 0f);
        var step = Mathf.FloorToInt(phase / Mathf.PI);
        if (step != lastStep)
        {
            lastStep = step;
            // A footfall on each half cycle of the walk.
            if (flat > 0.3f && !stunned)
                Sfx.Play(feet, "thrall_step", Plugin.ThrallStepVolume.Value, Random.Range(0.85f, 1.1f));
        }
        // Walking speed mapped to 0..1, full at 1.2 units/s; for example, 0.6 units/s gives 0.5.
        var moving = Mathf.Clamp01(flat / 1.2f);
        Pose(moving);
        Shine(dt, stunned);
    }

    void Pose(float moving)
    {
        // Back to rest, and on from there.
        foreach (var (t, pos, rot, scale) in rest)
            if (t)
            {
                t.localPosition = pos;
                t.localRotation = rot;
                t.localScale = scale;
            }
        if (!holder) return;
        var time = Time.time + seed;
        var stunned = Stunned;
        var sn = Mathf.Sin(phase);
        var cs = Mathf.Cos(phase);
        var drift = Mathf.Sin(time * 0.9f);
        // How far the rise has gone: the body is lifted up from below the floor.
        var rise = Mathf.Clamp01((Time.time - riseStarted) / RiseSeconds);
        var kneel = 1 - rise;
        // During the rise, y = lerp(-1.5, 0, 1 - kneel²). Halfway, at 0.45 s, kneel is 0.5 and y
        // is -0.375, an ease-out. Judder adds up to 0.03 of random shake.
        holder.localPosition =
            new Vector3(0, rise < 1f ? Mathf.Lerp(-1.5f, 0f, 1 - kneel * kneel) : 0f, 0f) +
            (judder > 0f ? Random.insideUnitSphere * 0.03f : Vector3.zero);
        // The Semibot leans forward into its walk.
        var tilt = Tugged
            ? -16f + 6f * Mathf.Sin(time * 13f)
            : stunned
                ? 32f
                : 12f + 8f * moving + 4f * Mathf.Abs(sn) * moving;
        Turn(lean, Vector3.right, tilt + (stunned ? 5f * drift : 0f));
        Turn(lean, Vector3.forward, 6f * sn * moving + 3f * drift * (1f - moving) + (stunned ? 8f * Mathf.Sin(time * 0.6f) : 0f));
        Turn(lean, Vector3.up, 6f * sn * moving);
        // The hips dip on each step, deepest at the crossing points of the stride.
        if (bot) bot.localPosition += Vector3.down * 0.035f * Mathf.Abs(cs) * moving;
        // The legs swing against each other with the step.
        Turn(legL, Vector3.right, 22f * sn * moving);
        Turn(legR, Vector3.right, -11f * sn * moving);
        Turn(kneeL, Vector3.right, -10f * sn * moving);
        Turn(kneeR, Vector3.right, 6f * sn * moving);
        if (legL) legL.localPosition += Vector3.up * 0.05f * Mathf.Max(0f, sn) * moving; // foot up, dragging
        if (legR) legR.localPosition += Vector3.up * 0.025f * Mathf.Max(0f, -sn) * moving;
        Turn(bodyBot, Vector3.up, 7f * sn * moving);
        Turn(bodyTop, Vector3.right, stunned ? 15f : 8f);
        Turn(bodyTop, Vector3.forward, -5f * sn * moving + 2f * drift);
        Arms(sn, time, stunned, rise);
    }

    void Arms(float sn, float time, bool stunned, float rise)
    {
        Arm(armL, reachL, -1f, time, rise, stunned);
        Arm(armR, reachR, 1f, time, rise, stunned);
    }

    void Arm(Transform arm, Vector3 reach, float side, float time, float rise, bool stunned)
    {
        if (!arm) return;
        // The cases rank as stunned, tugged, swipe wind-up, slash, rising, then idle. Each wanted
        // direction is in the holder's space.
        var age = Time.time - swipeAt;
        Vector3 want;
        if (stunned)
            want = new Vector3(0.3f * side, -1f, 0.2f + 0.05f * Mathf.Sin(time * 0.8f + side));
        else if (Tugged)
            want = new Vector3(0.25f * side, 0.85f, 0.4f + 0.1f * Mathf.Sin(time * 11f + side));
        else if (age >= 0f && age < swipeWarn)
            want = Vector3.Slerp(new Vector3(0.15f * side, -0.15f, 1f), new Vector3(0.45f * side, 0.8f, -0.45f),
                Mathf.SmoothStep(0f, 1f, age / swipeWarn));
        else if (age >= swipeWarn && age < swipeWarn + 0.35f)
            want = Vector3.Slerp(new Vector3(0.45f * side, 0.8f, -0.45f), new Vector3(-0.2f * side, -0.6f, 1f),
                Mathf.Clamp01((age - swipeWarn) / 0.12f));
        else if (rise < 1f)
            want = new Vector3(0.25f * side, 1f, 0.3f); // reaching up out of the floor
        else
            want = new Vector3(0.12f * side, -0.12f + 0.08f * Mathf.Sin(phase + side) + 0.03f * Mathf.Sin(time * 1.7f + side), 1f);
        var current = arm.TransformDirection(reach);
        var desired = holder.rotation * want.normalized;
        // The shortest rotation that carries the arm's measured reach onto the wanted direction,
        // applied in world space.
        arm.rotation = Quaternion.FromToRotation(current, desired) * arm.rotation;
    }

    void Turn(Transform t, Vector3 axis, float degrees)
    {
        // Rotates about the holder's axis in world space, on top of what earlier calls did. Only
        // Pose calls it, after checking the holder.
        if (t && Mathf.Abs(degrees) > 0.001f) t.rotation = Quaternion.AngleAxis(degrees, holder.rotation * axis) * t.rotation;
    }

    void Shine(float dt, bool stunned)
    {
        flash = Mathf.MoveTowards(flash, 0f, dt / 0.3f);
        judder = Mathf.Max(0f, judder - dt);
        var time = Time.time + seed;
        // A slow sickness rather than a pulse.
        var heart = 0.5f + 0.5f * Mathf.Sin(time * 1.3f);
        var rot = Color.Lerp(new Color(0.1f, 0.22f, 0.08f), new Color(0.32f, 0.08f, 0.48f), heart);
        var ichor = Color.Lerp(rot, new Color(0.85f, 0.5f, 1f), flash);
        // Whichever is larger wins. With a tinge of 0.5 and heart at 0, it is 0.425; just after
        // Hurt, flash gives 0.9.
        var amount = Mathf.Clamp01(Mathf.Max(
            Plugin.ThrallTinge.Value * (0.85f + 0.15f * heart),
            flash * 0.9f));
        foreach (var m in materials)
            if (m.HasProperty(Overlay))
            {
                m.SetColor(Overlay, ichor);
                m.SetFloat(OverlayAmount, amount);
            }
        var shell = Crown && Crown.State == HeadState.On;
        if (fire)
        {
            var emission = fire.emission;
            // With the crown on, the fire drops to a tenth of its rate.
            emission.rateOverTime = shell ? 10f : 90f;
        }
        if (fireLight)
        {
            // Unsteady the way a torch is.
            var flicker = 0.6f + 0.4f * Mathf.PerlinNoise(time * 8f, 0.4f);
            // Unstunned, crown off, full flicker and a glow of 1 gives 1.6, plus 2 just after
            // Hurt. Glow counts as at least 0.2.
            fireLight.intensity = (stunned ? 0.5f : 1.6f) * (shell ? 0.3f : 1f) * flicker * Mathf.Max(0.2f, Plugin.Glow.Value) + flash * 2f;
        }
    }

    /// Keeps the body riding on the physics body; it lies down while the
    /// thrall is stunned or grabbed by a player.
    void Upright(float dt)
    {
        if (!rigid) return;
        // The body lies down when any player holds its grab object, as well as when stunned.
        var grabbed = Enemy && Enemy.Rigidbody && Enemy.Rigidbody.physGrabObject
                      && Enemy.Rigidbody.physGrabObject.playerGrabbing.Count > 0;
        ride.Place(transform, rigid, Stunned || grabbed, dt, Shell.ThrallBodyHeight, Vector3.zero);
    }

    void OnDisable()
    {
        // The look is thrown away only when the thrall is down or crumbling. Otherwise it is kept,
        // and OnEnable relights it.
        if (worn && Thrall && Thrall.Mode is ThrallMode.Down or ThrallMode.Crumble) Undress();
    }
}
