// Stand-in for the Unity engine's physics: colliders as shapes (box, sphere, capsule) on live,
// active objects; Rigidbody velocities integrated in the fixed step; ray, sphere-cast, overlap and
// capsule queries with layer masks and the trigger rule; fixed layer names. Bodies do not collide.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Answers ray, sphere-cast and overlap queries by scanning every live collider that passes the
    /// layer mask and trigger rule, asking each shape for its own cast distance or closest point,
    /// and sorting hits by distance. Rigidbodies are stepped on each fixed step through a handler
    /// their static constructor adds, and a falling body stops on the first Default-layer surface a
    /// downward ray finds below it.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    public struct LayerMask
    {
        static readonly string[] names = new string[32];
        /// <summary>
        /// Layer names are fixed here, while Unity reads them from the project's tag and layer
        /// settings.
        /// </summary>
        static LayerMask()
        {
            string[] known = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "Player", "Enemy",
                "PhysGrabObject", "PhysGrabObjectHinge", "PhysGrabObjectCart", "Triggers", "StaticGrabObject", "RoomVolume",
                "CollisionCheck", "PlayerOnlyCollision", "LightVolume", "PlayerVisuals" };
            for (int i = 0; i < known.Length; i++) names[i] = known[i];
        }
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new() { value = v };
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
        public static int GetMask(params string[] layers)
        {
            int mask = 0;
            foreach (var n in layers) { int i = NameToLayer(n); if (i >= 0) mask |= 1 << i; }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
    }

    public class Rigidbody : Component
    {
        public float mass = 1f, drag, angularDrag = 0.05f;
        public bool isKinematic, useGravity = true;
        public Vector3 velocity, angularVelocity;
        static Rigidbody() { Engine.FixedStep += () => { foreach (var rb in FindObjectsOfType<Rigidbody>()) rb.Integrate(Time.fixedDeltaTime); }; }
        public void AddForce(Vector3 f, ForceMode mode)
        {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime, m = Mathf.Max(1e-4f, mass);
            // The velocity changes at once, while Unity gathers added forces and applies them in
            // the next physics step, so reading velocity right after the call differs.
            velocity += mode switch
            {
                ForceMode.Force => f * (dt / m),
                ForceMode.Acceleration => f * dt,
                ForceMode.Impulse => f / m,
                _ => f,
            };
        }
        public void AddTorque(Vector3 t, ForceMode mode)
        {
            if (isKinematic) return;
            // Force and Impulse both divide by mass with no time step, and no mode uses an inertia
            // tensor, whereas Unity divides torque by the inertia tensor and scales Force by the
            // step.
            angularVelocity += mode is ForceMode.VelocityChange or ForceMode.Acceleration ? t * (mode == ForceMode.Acceleration ? Time.fixedDeltaTime : 1f) : t / Mathf.Max(1e-4f, mass);
        }

        // how far the body's own shape reaches below its centre
        float Lift => GetComponent<SphereCollider>() is { } sphere ? sphere.WorldRadius
            : GetComponent<BoxCollider>() is { } box ? box.size.y * 0.5f * Mathf.Abs(transform.lossyScale.y) : 0f;

        internal void Integrate(float dt)
        {
            if (isKinematic || destroyed || !gameObject.activeInHierarchy) return;
            if (useGravity) velocity += Physics.gravity * dt;
            velocity *= 1f / (1f + drag * dt);
            Vector3 next = transform.position + velocity * dt;
            // a falling body comes to rest on the ground below it
            if (useGravity && velocity.y < 0f && Physics.Ground(transform.position, out float ground, this) && next.y < ground + Lift)
            { next.y = ground + Lift; velocity = new Vector3(velocity.x * 0.8f, 0f, velocity.z * 0.8f); }
            transform.position = next;
            if (angularVelocity.sqrMagnitude > 1e-8f)
            {
                transform.rotation = Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity) * transform.rotation;
                angularVelocity *= 1f / (1f + Mathf.Max(0.05f, angularDrag) * dt);
            }
        }
    }

    public abstract class Collider : Component
    {
        public bool isTrigger;
        public bool enabled = true;
        internal bool Live => !destroyed && enabled && gameObject && gameObject.activeInHierarchy;
        // closest point of the shape to p, in world space
        internal abstract Vector3 Closest(Vector3 p);
        // distance along a unit ray to the shape grown by pad, or -1
        internal abstract float Cast(Vector3 origin, Vector3 dir, float pad, out Vector3 normal);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p) - center, h = size * 0.5f;
            return transform.TransformPoint(center + new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z)));
        }
        internal override float Cast(Vector3 origin, Vector3 dir, float pad, out Vector3 normal)
        {
            normal = Vector3.zero;
            Vector3 s = transform.lossyScale;
            Vector3 h = Vector3.Scale(size * 0.5f, new Vector3(MathF.Abs(s.x), MathF.Abs(s.y), MathF.Abs(s.z))) + Vector3.one * pad;
            Quaternion inv = Quaternion.Inverse(transform.rotation);
            Vector3 o = inv * (origin - transform.TransformPoint(center)), d = inv * dir;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z, hi = i == 0 ? h.x : i == 1 ? h.y : h.z;
                if (MathF.Abs(di) < 1e-9f) { if (oi < -hi || oi > hi) return -1f; continue; }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                float near = MathF.Min(t1, t2), far = MathF.Max(t1, t2);
                if (near > tmin) { tmin = near; axis = i; sign = di > 0 ? -1f : 1f; }
                tmax = MathF.Min(tmax, far);
                if (tmin > tmax) return -1f;
            }
            if (tmin < 0f || axis < 0) return -1f;
            Vector3 n = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign);
            normal = transform.rotation * n;
            return tmin;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal float WorldRadius { get { var s = transform.lossyScale; return radius * MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z))); } }
        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 d = p - WorldCenter;
            return d.magnitude <= WorldRadius ? p : WorldCenter + d.normalized * WorldRadius;
        }
        internal override float Cast(Vector3 origin, Vector3 dir, float pad, out Vector3 normal)
            => Physics.RaySphere(origin, dir, WorldCenter, WorldRadius + pad, out normal);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            float along = direction == 0 ? MathF.Abs(s.x) : direction == 2 ? MathF.Abs(s.z) : MathF.Abs(s.y);
            float across = direction == 0 ? MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z)) : direction == 2 ? MathF.Max(MathF.Abs(s.x), MathF.Abs(s.y)) : MathF.Max(MathF.Abs(s.x), MathF.Abs(s.z));
            r = radius * across;
            float half = MathF.Max(0f, height * along * 0.5f - r);
            Vector3 axis = transform.rotation * (direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up);
            Vector3 c = transform.TransformPoint(center);
            a = c - axis * half; b = c + axis * half;
        }
        internal override Vector3 Closest(Vector3 p)
        {
            Segment(out var a, out var b, out float r);
            Vector3 q = Physics.OnSegment(p, a, b), d = p - q;
            return d.magnitude <= r ? p : q + d.normalized * r;
        }
        internal override float Cast(Vector3 origin, Vector3 dir, float pad, out Vector3 normal)
        {
            Segment(out var pa, out var pb, out float r);
            r += pad;
            normal = Vector3.zero;
            Vector3 ba = pb - pa, oa = origin - pa;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, dir), baoa = Vector3.Dot(ba, oa);
            float rdoa = Vector3.Dot(dir, oa), oaoa = Vector3.Dot(oa, oa);
            float a = baba - bard * bard, bq = baba * rdoa - baoa * bard, c = baba * oaoa - baoa * baoa - r * r * baba;
            float best = -1f;
            if (baba > 1e-9f && a > 1e-9f)
            {
                float h = bq * bq - a * c;
                if (h >= 0f)
                {
                    float t = (-bq - MathF.Sqrt(h)) / a, y = baoa + t * bard;
                    if (y > 0f && y < baba && t >= 0f) best = t;
                }
            }
            foreach (var end in new[] { pa, pb })
            {
                float t = Physics.RaySphere(origin, dir, end, r, out _);
                if (t >= 0f && (best < 0f || t < best)) best = t;
            }
            if (best >= 0f) { Vector3 p = origin + dir * best; normal = (p - Physics.OnSegment(p, pa, pb)).normalized; }
            return best;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new(0, -9.81f, 0);
        public static bool queriesHitTriggers = true;
        static readonly HashSet<(Collider, Collider)> ignored = new();


        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            // Pairs are only recorded, in the order given, since bodies never collide here; in
            // Unity the call keeps the two colliders from colliding whichever order they are
            // passed in.
            if (ignore) ignored.Add((a, b)); else ignored.Remove((a, b));
        }

        internal static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a; float l = Vector3.Dot(ab, ab);
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        internal static float RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out Vector3 normal)
        {
            normal = Vector3.zero;
            Vector3 oc = o - c; float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - r * r, h = b * b - cc;
            if (h < 0f) return -1f;
            float t = -b - MathF.Sqrt(h);
            if (t < 0f) return -1f;
            normal = (o + d * t - c).normalized;
            return t;
        }

        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return Object.FindObjectsOfType<Collider>().Where(c => c.Live && (mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger));
        }

        static List<RaycastHit> Cast(Vector3 origin, Vector3 dir, float pad, float max, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = dir.normalized;
            if (d.sqrMagnitude < 1e-12f) return hits;
            foreach (var c in Colliders(mask, q))
            {
                float t = c.Cast(origin, d, pad, out Vector3 n);
                if (t < 0f || t > max) continue;
                hits.Add(new RaycastHit { collider = c, distance = t, normal = n, point = origin + d * t - n * pad });
            }
            // Hits come back nearest first, while Unity gives RaycastAll and SphereCastAll results
            // in no set order; so RaycastNonAlloc keeps the nearest hits when results is too
            // short.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float max, int mask, QueryTriggerInteraction q)
        {
            var hits = Cast(origin, dir, 0f, max, mask, q);
            hit = hits.FirstOrDefault();
            return hits.Count > 0;
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 dir, float max, int mask, QueryTriggerInteraction q) => Cast(origin, dir, 0f, max, mask, q).ToArray();
        public static int RaycastNonAlloc(Vector3 origin, Vector3 dir, RaycastHit[] results, float max, int mask, QueryTriggerInteraction q)
        {
            var hits = Cast(origin, dir, 0f, max, mask, q);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 dir, float max, int mask, QueryTriggerInteraction q) =>
            Cast(origin, dir, radius, max, mask, q).ToArray();
        public static Collider[] OverlapSphere(Vector3 p, float r, int mask) => OverlapSphere(p, r, mask, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapSphere(Vector3 p, float r, int mask, QueryTriggerInteraction q) =>
            Colliders(mask, q).Where(c => (c.Closest(p) - p).magnitude <= r).ToArray();
        public static bool CheckSphere(Vector3 p, float r, int mask, QueryTriggerInteraction q) => OverlapSphere(p, r, mask, q).Length > 0;
        public static bool CheckCapsule(Vector3 a, Vector3 b, float r, int mask, QueryTriggerInteraction q)
        {
            // Nine spheres at eighths of the way from a to b stand in for the capsule Unity tests
            // exactly, so with a and b 8 apart and r 0.25 the sample centres sit 1 apart and a
            // collider between two of them can be missed.
            for (int i = 0; i <= 8; i++) if (CheckSphere(Vector3.Lerp(a, b, i / 8f), r, mask, q)) return true;
            return false;
        }

        // the top of the nearest solid surface below a point, for resting bodies
        internal static bool Ground(Vector3 p, out float y, Rigidbody self)
        {
            y = 0f;
            foreach (var hit in RaycastAll(p + Vector3.up * 0.5f, Vector3.down, 50f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
            {
                if (self && hit.transform.IsChildOf(self.transform)) continue;
                y = hit.point.y; return true;
            }
            return false;
        }
    }
}
