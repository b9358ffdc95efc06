// Stand-in for the Unity engine's navigation (UnityEngine.AI): the level registers walkable floor
// areas (rectangles at a height); sampling, paths through overlapping areas, navmesh raycasts and
// agents that walk their path at their speed each frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit { public Vector3 position; public float distance; public bool hit; }
    public struct NavMeshQueryFilter { public int agentTypeID { get; set; } public int areaMask { get; set; } }
    public struct NavMeshBuildSettings { public int agentTypeID; }

    public class NavMeshPath
    {
        public Vector3[] corners = new Vector3[0];
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
        public void ClearCorners() { corners = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        /// <summary>A walkable rectangle of floor at height y.</summary>
        public sealed class Area { public float minX, maxX, minZ, maxZ, y; }
        static readonly List<Area> areas = new();
        static readonly List<int> agentTypes = new() { 0 };

        public static void AddArea(float minX, float maxX, float minZ, float maxZ, float y) => areas.Add(new Area { minX = minX, maxX = maxX, minZ = minZ, maxZ = maxZ, y = y });
        public static void RemoveAllAreas() => areas.Clear();

        public static int GetSettingsCount() => agentTypes.Count;
        public static NavMeshBuildSettings GetSettingsByIndex(int i) => new() { agentTypeID = agentTypes[i] };
        static bool Known(NavMeshQueryFilter f) => agentTypes.Contains(f.agentTypeID);

        static Vector3 ClosestOn(Area a, Vector3 p) => new(Mathf.Clamp(p.x, a.minX, a.maxX), a.y, Mathf.Clamp(p.z, a.minZ, a.maxZ));
        static bool Inside(Area a, Vector3 p) => p.x >= a.minX - 1e-4f && p.x <= a.maxX + 1e-4f && p.z >= a.minZ - 1e-4f && p.z <= a.maxZ + 1e-4f && MathF.Abs(p.y - a.y) < 1.5f;
        static Area Nearest(Vector3 p, out Vector3 at)
        {
            Area best = null; at = p; float bd = float.MaxValue;
            foreach (var a in areas)
            {
                Vector3 q = ClosestOn(a, p); float d = (q - p).sqrMagnitude;
                if (d < bd) { bd = d; best = a; at = q; }
            }
            return best;
        }

        /// <summary>
        /// The filter's areaMask is ignored here; Unity only samples polygons whose area is in the
        /// mask.
        /// </summary>
        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            hit = default;
            if (!Known(filter)) return false;
            Area a = Nearest(source, out Vector3 at);
            if (a == null || (at - source).magnitude > maxDistance) return false;
            hit = new NavMeshHit { position = at, distance = (at - source).magnitude, hit = true };
            return true;
        }
        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask) =>
            SamplePosition(source, out hit, maxDistance, new NavMeshQueryFilter { agentTypeID = 0, areaMask = areaMask });

        static bool Overlap(Area a, Area b, out Vector3 portal)
        {
            float x0 = MathF.Max(a.minX, b.minX), x1 = MathF.Min(a.maxX, b.maxX), z0 = MathF.Max(a.minZ, b.minZ), z1 = MathF.Min(a.maxZ, b.maxZ);
            portal = new Vector3((x0 + x1) * 0.5f, (a.y + b.y) * 0.5f, (z0 + z1) * 0.5f);
            return x0 <= x1 && z0 <= z1 && MathF.Abs(a.y - b.y) < 1.5f;
        }

        public static bool CalculatePath(Vector3 source, Vector3 target, NavMeshQueryFilter filter, NavMeshPath path)
        {
            path.ClearCorners();
            if (!Known(filter)) return false;
            Area from = areas.FirstOrDefault(a => Inside(a, source)), to = areas.FirstOrDefault(a => Inside(a, target));
            if (from == null) return false;
            var prev = new Dictionary<Area, Area> { [from] = null };
            var queue = new Queue<Area>(); queue.Enqueue(from);
            while (queue.Count > 0)
            {
                var a = queue.Dequeue();
                foreach (var b in areas) if (!prev.ContainsKey(b) && Overlap(a, b, out _)) { prev[b] = a; queue.Enqueue(b); }
            }
            Area goal = to != null && prev.ContainsKey(to) ? to : prev.Keys.OrderBy(a => (ClosestOn(a, target) - target).sqrMagnitude).First();
            var chain = new List<Area>();
            for (Area a = goal; a != null; a = prev[a]) chain.Insert(0, a);
            var corners = new List<Vector3> { source };
            for (int i = 1; i < chain.Count; i++)
            {
                // go through the shared stretch at the point nearest the straight line
                Overlap(chain[i - 1], chain[i], out Vector3 portal);
                var shared = new Area { minX = MathF.Max(chain[i - 1].minX, chain[i].minX), maxX = MathF.Min(chain[i - 1].maxX, chain[i].maxX), minZ = MathF.Max(chain[i - 1].minZ, chain[i].minZ), maxZ = MathF.Min(chain[i - 1].maxZ, chain[i].maxZ), y = portal.y };
                // Unity's paths are the shortest way through the portals; this stub crosses each
                // shared rectangle at its point nearest the midpoint of the last corner and the
                // target, so its corners can differ from Unity's.
                Vector3 p = ClosestOn(shared, Vector3.Lerp(corners[^1], target, 0.5f));
                if ((p - corners[^1]).sqrMagnitude > 1e-6f) corners.Add(p);
            }
            bool complete = goal == to;
            Vector3 end = complete ? target : ClosestOn(goal, target);
            if ((end - corners[^1]).sqrMagnitude > 1e-6f || corners.Count == 1) corners.Add(end);
            path.corners = corners.ToArray();
            path.status = complete ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }

        public static bool Raycast(Vector3 source, Vector3 target, out NavMeshHit hit, NavMeshQueryFilter filter)
        {
            hit = new NavMeshHit { position = target, distance = (target - source).magnitude };
            Vector3 last = source;
            // Unity traces the mesh edge exactly; this stub tests points about 0.1 apart, so a gap
            // narrower than that can be stepped over, and the filter is not used.
            int steps = Math.Max(1, (int)((target - source).magnitude / 0.1f));
            for (int i = 0; i <= steps; i++)
            {
                Vector3 p = Vector3.Lerp(source, target, i / (float)steps);
                if (!areas.Any(a => Inside(a, p))) { hit = new NavMeshHit { position = last, distance = (last - source).magnitude, hit = true }; return true; }
                last = p;
            }
            return false;
        }
        internal static bool OnMesh(Vector3 p) => areas.Any(a => Inside(a, p) && MathF.Abs(p.y - a.y) < 0.6f);
    }

    public class NavMeshAgent : Behaviour
    {
        public int agentTypeID;
        public float speed = 3.5f, acceleration = 8f, angularSpeed = 120f, stoppingDistance, radius = 0.5f, height = 2f;
        public bool updatePosition = true, updateRotation = true, isStopped;
        public Vector3 velocity { get; private set; }
        Vector3[] corners = new Vector3[0];
        int next;
        public Vector3 destination { get; private set; }
        public bool hasPath => corners.Length > 1 && next < corners.Length;
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy && NavMesh.OnMesh(transform.position);
        public float remainingDistance
        {
            get
            {
                if (!hasPath) return 0f;
                float d = Vector3.Distance(transform.position, corners[next]);
                for (int i = next + 1; i < corners.Length; i++) d += Vector3.Distance(corners[i - 1], corners[i]);
                return d;
            }
        }

        static NavMeshAgent() { Engine.PreUpdate += () => { foreach (var a in FindObjectsOfType<NavMeshAgent>()) a.Move(Time.deltaTime); }; }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            var path = new NavMeshPath();
            if (!NavMesh.CalculatePath(transform.position, target, new NavMeshQueryFilter { agentTypeID = agentTypeID, areaMask = -1 }, path)) return false;
            // The path is set at once here; in Unity it may be computed over later frames while
            // pathPending is true.
            destination = target; corners = path.corners; next = 1;
            return true;
        }
        public void ResetPath() { corners = new Vector3[0]; next = 0; velocity = Vector3.zero; }
        public bool Warp(Vector3 p)
        {
            if (!NavMesh.SamplePosition(p, out NavMeshHit hit, 1f, new NavMeshQueryFilter { agentTypeID = agentTypeID, areaMask = -1 })) return false;
            transform.position = hit.position; ResetPath();
            return true;
        }

        void Move(float dt)
        {
            if (!isActiveAndEnabled || isStopped || !hasPath || dt <= 0f) { velocity = Vector3.zero; return; }
            if (remainingDistance <= stoppingDistance) { velocity = Vector3.zero; return; }
            // Unlike Unity, acceleration and radius have no effect here: the agent moves at full
            // speed from the first frame and steers around no other agents.
            float budget = speed * dt;
            Vector3 start = transform.position, p = start;
            while (budget > 0f && next < corners.Length)
            {
                Vector3 to = corners[next];
                float d = Vector3.Distance(p, to);
                if (d <= budget) { p = to; budget -= d; next++; }
                else { p = Vector3.MoveTowards(p, to, budget); budget = 0f; }
            }
            velocity = (p - start) / dt;
            if (updatePosition) transform.position = p;
            Vector3 flat = new(velocity.x, 0f, velocity.z);
            if (updateRotation && flat.sqrMagnitude > 1e-4f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
        }
    }
}
