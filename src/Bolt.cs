using System.Collections.Generic;
using UnityEngine;

namespace CysaVel;

// The necromancer's ranged attack: a glowing void skull that flies at a player,
// turning towards them as it goes, and bursts on the first player or wall it
// meets.
//
// Every instance belongs to the host's necromancer. Impacts are decided on the
// host and broadcast, so every client shows the burst in the same place.
internal sealed class Bolt : MonoBehaviour
{
    private const float Life = 3f;
    private const float PlayerRadius = 0.45f;
    private const float Radius = 0.18f;

    /// <summary>
    /// Live bolts by id, so a network burst can find the bolt it names. A later bolt with the same
    /// id takes the earlier one's place here.
    /// </summary>
    private static readonly Dictionary<int, Bolt> flying = new();
    private static Texture2D skull;

    private Brain owner;
    private Transform necro;
    private PlayerAvatar target;
    private Vector3 dir;
    private float speed;
    private float turn;
    private float born;
    private int id;
    private int mask;
    private bool done;
    private Material faceMaterial;
    private Material haloMaterial;
    private Transform face;
    private Light light;
    private ParticleSystem wisps;
    private AudioSource hiss;

    internal static void Fire(Brain brain, Transform necro, int id, Vector3 origin, Vector3 direction,
                              PlayerAvatar target, float speed, float turn)
    {
        Fx.Init();
        var go = new GameObject("Necromancer bolt");
        go.transform.position = origin;

        var bolt = go.AddComponent<Bolt>();
        bolt.owner = brain;
        bolt.necro = necro;
        bolt.id = id;
        bolt.target = target;
        // A near-zero direction has no usable normal, so the bolt flies along world forward
        // instead.
        bolt.dir = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
        // Speed is at least 1 and turn rate is never negative.
        bolt.speed = Mathf.Max(1f, speed);
        bolt.turn = Mathf.Max(0f, turn);
        bolt.born = Time.time;
        // & binds tighter than |, so this is (vision obstruct without Player) plus Enemy. The
        // necromancer's own colliders on that layer are filtered out later by Mine().
        bolt.mask = SemiFunc.LayerMaskGetVisionObstruct() & ~LayerMask.GetMask("Player")
                    | LayerMask.GetMask("Enemy");
        bolt.Build();

        flying[id] = bolt;

        Fx.Flash(origin, 0.8f, 2.5f, 0.25f, Fx.Void);
        Sfx.At(origin, "fx_bolt_cast", Plugin.AttackVolume.Value, 25f, 1f);
    }

    // An impact reported over the network. Without a live bolt of that id,
    // only the burst itself is shown.
    internal static void Burst(int id, Vector3 at, Vector3 normal)
    {
        if (!flying.TryGetValue(id, out var bolt) || !bolt)
        {
            Impact(at, normal);
            return;
        }
        // Move to the host's point first, so the trail and burst finish where the host saw the
        // hit.
        bolt.transform.position = at;
        bolt.End(at, normal);
    }

    // ---- construction ---------------------------------------------------

    private void Build()
    {
        // A soft void halo the skull sits inside, additive so it glows over
        // whatever is behind.
        haloMaterial = Fx.Additive(Fx.SoftTexture, 0.6f);
        var halo = Fx.Quad("Halo", transform, haloMaterial).transform;
        halo.localScale = Vector3.one * 0.7f;
        halo.gameObject.AddComponent<Fx.Billboard>();

        // The skull, drawn from a mask (see Skull()). It faces the camera too.
        skull = Skull();
        faceMaterial = Fx.Additive(skull, 0.8f);
        face = Fx.Quad("Skull", transform, faceMaterial).transform;
        face.localScale = Vector3.one * 0.32f;
        face.gameObject.AddComponent<Fx.Billboard>();

        Fx.SetTint(haloMaterial, Fx.Void, 1.1f);
        Fx.SetTint(faceMaterial, Color.Lerp(Fx.Void, Color.white, 0.35f), 1.6f);

        // A thin wake behind it, and wisps around it.
        var trail = gameObject.AddComponent<TrailRenderer>();
        trail.sharedMaterial = Fx.Trail;
        trail.time = 0.35f;
        trail.startWidth = 0.22f;
        trail.endWidth = 0f;
        trail.minVertexDistance = 0.05f;
        trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        trail.alignment = LineAlignment.View;

        wisps = Fx.Flames(transform, new Color(0.8f, 0.5f, 1f), Fx.VoidDeep, 60f, Radius, 0.3f,
                          ParticleSystemShapeType.Sphere, 0.12f);
        light = Fx.PointLight(transform, Fx.Void, 4f, "Light");
        light.intensity = 2f * Plugin.Glow.Value;

        var loop = Sfx.One("fx_bolt_loop");
        if (loop is not null)
        {
            hiss = Sfx.Source(gameObject, 14f, true, null);
            hiss.minDistance = 2f;
            hiss.clip = loop;
            hiss.volume = Plugin.AttackVolume.Value * 0.7f;
            hiss.Play();
        }
    }

    // A white skull shape on a transparent square - eye sockets, nasal cavity,
    // teeth - so it renders in the additive pass like everything on the bolt.
    private static Texture2D Skull()
    {
        // Shared by every bolt and built once. The Unity null check rebuilds it if the texture was
        // destroyed.
        if (skull) return skull;

        const int size = 64;
        skull = new Texture2D(size, size, TextureFormat.RGBA32, true)
        {
            wrapMode = TextureWrapMode.Clamp,
            name = "Necromancer skull",
        };

        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                // Maps the pixel index 0..63 onto -1..1, e.g. x = 0 gives -1 and x = 63 gives 1.
                var u = x / (float)(size - 1) * 2f - 1f;
                var v = y / (float)(size - 1) * 2f - 1f;

                // The skull sits high; the jaw and teeth below it.
                var d = new Vector2(u, (v - 0.1f) * 1.1f).magnitude;
                var jaw = Mathf.Abs(u) < 0.42f && v < -0.25f && v > -0.85f ? 1f : 0f;
                // Fully opaque for d up to 0.655 and fading to nothing at 0.78. The jaw adds 1,
                // which can push alpha past 1; the SetPixel call clamps it.
                var alpha = Mathf.Clamp01((0.78f - d) * 8f) + jaw;

                // Eye sockets and a nasal cavity cut out of it.
                var left = new Vector2((Mathf.Abs(u) - 0.3f) * 1.1f, v - 0.08f).magnitude;
                // Abs(u) mirrors one socket into both. Alpha is fully cut within 0.2 of a socket's
                // centre and back to full by 0.3.
                alpha *= Mathf.Clamp01((Mathf.Min(left, 1f) - 0.2f) * 10f);

                var nose = new Vector2(u * 1.6f, v + 0.2f).magnitude;
                // The nasal cavity is fully cut within 0.11 and opaque from about 0.19.
                alpha *= Mathf.Clamp01((nose - 0.11f) * 12f);

                // Teeth: a broken line across the jaw.
                if (v < -0.45f && v > -0.6f && Mathf.Repeat(u * 5f, 1f) < 0.2f) alpha *= 0.2f;

                skull.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(alpha)));
            }
        }
        // Uploads the pixels and builds the mip chain requested at creation.
        skull.Apply();
        return skull;
    }

    // ---- flight ---------------------------------------------------------

    private void Update() => Safe.Run("bolt", Fly);

    private void Fly()
    {
        // After End the object lingers for its fade, so it must no longer move or collide.
        if (done) return;

        var dt = Time.deltaTime;
        // After 3 s it bursts where it is, facing back along its path.
        if (Time.time - born > Life)
        {
            End(transform.position, -dir);
            return;
        }

        // Pull towards the player. Only forwards: a bolt that circles back on
        // itself is worse than one that misses.
        if (target && !target.isDisabled && turn > 0f)
        {
            var to = Brain.Chest(target) - transform.position;
            // It only steers while the player is more than 0.1 m away and ahead of it. At turn =
            // 90 and dt = 0.02 it turns at most 1.8° per frame, and a zero magnitude delta keeps
            // dir a unit vector.
            if (to.sqrMagnitude > 0.01f && Vector3.Dot(to, dir) > 0f)
                dir = Vector3.RotateTowards(dir, to.normalized, turn * Mathf.Deg2Rad * dt, 0f);
        }

        var from = transform.position;
        var step = dir * speed * dt;

        var hit = Wall(from, step, out var hitInfo);
        // How far this step may go before a wall, which is the full step when there is none.
        var limit = hit ? hitInfo.distance : step.magnitude;

        // Player bodies are checked against the swept segment, and only on the
        // host, so the result is the same for everyone.
        if (Net.IsHost)
        {
            foreach (var avatar in World.Targets())
            {
                var chest = Brain.Chest(avatar);

                // Closest point of the swept segment to the body, and how far
                // along it was - so a bolt that passes through a body on its
                // way past a closer wall is the wall's, not the player's.
                var d = Distance(chest, from, from + step, out var along);
                // A body counts if the segment passes within 0.45 m of the chest, up to 0.45 m
                // beyond the wall. With a wall at 0.3 m, a chest reached at 0.6 m still takes the
                // hit. The first qualifying avatar in World.Targets order wins.
                if (d > PlayerRadius || along > limit + PlayerRadius) continue;

                if (owner) owner.BoltHitPlayer(avatar, chest, dir);
                Report(chest, -dir);
                // Return so the same step can't also report a wall.
                return;
            }
        }

        if (hit)
        {
            if (Net.IsHost)
            {
                if (owner) owner.BoltStruck(hitInfo.collider, hitInfo.point, dir);
                Report(hitInfo.point, hitInfo.normal);
            }
            else
            {
                // Clients end on walls themselves. Player hits reach them only through Burst.
                End(hitInfo.point, hitInfo.normal);
            }
            return;
        }

        transform.position = from + step;

        // It flickers as it flies, so two of them don't look like one.
        if (face) face.localPosition = Random.insideUnitSphere * 0.01f;
        // Seeding the noise with id gives each bolt its own flicker, about 1.6 to 2.1 times Glow.
        if (light) light.intensity = (1.6f + 0.5f * Mathf.PerlinNoise(Time.time * 10f, id)) * Plugin.Glow.Value;
    }

    // The host's side of an impact: put it where it landed and tell everyone.
    // Without an owner to send it, it ends here.
    private void Report(Vector3 at, Vector3 normal)
    {
        transform.position = at;
        // With an owner the bolt is not ended here; only its position is fixed at the impact.
        if (owner) owner.SendBurst(id, at, normal);
        else End(at, normal);
    }

    // ---- the world ------------------------------------------------------

    // The nearest wall along the step, ignoring the necromancer and anything
    // that belongs to a player.
    private bool Wall(Vector3 from, Vector3 step, out RaycastHit best)
    {
        best = default;
        var near = float.MaxValue;
        var found = false;

        // SphereCastAll returns hits unordered, so the nearest is picked by hand.
        var hits = Physics.SphereCastAll(from, Radius, step.normalized, step.magnitude, mask,
                                         QueryTriggerInteraction.Ignore);
        foreach (var hit in hits)
        {
            if (hit.distance >= near) continue;
            if (Mine(hit.transform)) continue;
            // Player parts are left to the chest test in Fly.
            if (hit.collider.GetComponentInParent<PlayerTumble>()) continue;
            near = hit.distance;
            best = hit;
            found = true;
        }
        return found;
    }

    // This bolt's own necromancer, on any of its parts.
    private bool Mine(Transform t)
    {
        if (necro && t.IsChildOf(necro)) return true;

        // Covers parts of the enemy that are not parented under the necromancer's transform.
        var body = t.GetComponentInParent<EnemyRigidbody>();
        return body && owner && body.enemy == owner.Enemy;
    }

    // Show the impact, hide the visible parts and let the trail and wisps
    // fade before the object goes.
    private void End(Vector3 at, Vector3 normal)
    {
        if (done) return;
        done = true;
        // Any later Burst for this id then shows only the effect.
        flying.Remove(id);

        Impact(at, normal);

        if (face) face.gameObject.SetActive(false);
        if (light) light.enabled = false;
        if (wisps) wisps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        if (hiss) hiss.Stop();

        // Matches the name given to the halo in Build().
        foreach (Transform child in transform)
            if (child.name == "Halo") child.gameObject.SetActive(false);

        // 0.6 s outlasts the 0.35 s trail, so the wake fades out before removal.
        Destroy(gameObject, 0.6f);
    }

    private static void Impact(Vector3 at, Vector3 normal)
    {
        // Lifted 0.1 m off the surface so the flash isn't buried in it.
        Fx.Flash(at + normal * 0.1f, 1.2f, 3f * Plugin.Glow.Value, 0.35f, Fx.Void);
        Fx.Burst(at, normal, 30, 3.5f, Fx.Void, new Color(0.9f, 0.7f, 1f), 0.3f, 0.05f, 0.8f);
        Sfx.At(at, "fx_bolt_hit", Plugin.AttackVolume.Value, 22f, Random.Range(0.95f, 1.05f));
        Fx.Shake(at, 2f, 6f, 0.25f);
    }

    // Distance from p to the segment a-b, and how far along the segment the
    // closest point lies.
    private static float Distance(Vector3 p, Vector3 a, Vector3 b, out float along)
    {
        var ab = b - a;
        // A segment under 1 mm counts as its start point. For a = (0,0,0), b = (0,0,2) and p =
        // (0.3,0,0.5): t = 0.25, along = 0.5, distance = 0.3.
        var t = ab.sqrMagnitude < 1e-6f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
        along = t * ab.magnitude;
        return Vector3.Distance(p, a + ab * t);
    }

    private void OnDestroy()
    {
        // Covers destruction that never went through End. The shared skull texture is kept.
        flying.Remove(id);
        if (faceMaterial) Destroy(faceMaterial);
        if (haloMaterial) Destroy(haloMaterial);
    }
}
