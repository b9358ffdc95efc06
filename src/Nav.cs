using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace CysaVel
{
    /// <summary>
    /// Thin wrapper over Unity's NavMesh: which agent types exist, and straight or
    /// pathed answers about reaching a point. The agent type is discovered from the
    /// monsters rather than assumed.
    /// </summary>
    internal static class Nav
    {
        private static readonly NavMeshPath scratch = new NavMeshPath();
        private static int? agentType;
        private static List<int> candidates;

        /// <summary>Called when a new level is generated, since nothing found yet applies to it.</summary>
        internal static void Forget()
        {
            // Agent type ids found on one level are not trusted on the next.
            agentType  = null;
            candidates = null;
        }

        private static NavMeshQueryFilter Filter(int type)
        {
            return new NavMeshQueryFilter { agentTypeID = type, areaMask = NavMesh.AllAreas };
        }

        private static IEnumerable<int> Candidates()
        {
            // Once one type has answered, only that one is tried.
            if (agentType.HasValue) return new[] { agentType.Value };
            if (candidates == null)
            {
                candidates = new List<int>();
                // Types used by agents in the scene are tried before the remaining configured
                // types.
                foreach (var agent in UnityEngine.Object.FindObjectsOfType<NavMeshAgent>())
                {
                    if (!candidates.Contains(agent.agentTypeID)) candidates.Add(agent.agentTypeID);
                }
                for (int i = 0; i < NavMesh.GetSettingsCount(); i++)
                {
                    int id = NavMesh.GetSettingsByIndex(i).agentTypeID;
                    if (!candidates.Contains(id)) candidates.Add(id);
                }
            }
            return candidates;
        }

        /// <summary>Nearest point the necromancer can stand on, if any agent type agrees.</summary>
        internal static bool Sample(Vector3 position, float range, out Vector3 onMesh)
        {
            foreach (int type in Candidates())
            {
                if (NavMesh.SamplePosition(position, out var hit, range, Filter(type)))
                {
                    // The first type that finds the mesh is kept for later queries.
                    agentType ??= type;
                    onMesh = hit.position;
                    return true;
                }
            }
            onMesh = position;
            return false;
        }

        /// <summary>
        /// Corners of a route from <paramref name="start"/> to <paramref name="end"/>, or
        /// null when there isn't one an agent could follow.
        /// </summary>
        internal static Vector3[] Path(Vector3 start, Vector3 end)
        {
            foreach (int type in Candidates())
            {
                var filter = Filter(type);
                // Start is snapped within 2 units and the end within 3.
                if (!NavMesh.SamplePosition(start, out var a, 2f, filter)) continue;
                if (!NavMesh.SamplePosition(end, out var b, 3f, filter)) continue;
                if (!NavMesh.CalculatePath(a.position, b.position, filter, scratch)) continue;
                // A single corner means start and end snapped to the same point, which gives
                // nothing to walk.
                if (scratch.status == NavMeshPathStatus.PathInvalid || scratch.corners.Length <= 1) continue;
                // A partial answer that stops well short of the goal is useless to us.
                if (scratch.status == NavMeshPathStatus.PathPartial &&
                    Vector3.Distance(scratch.corners[scratch.corners.Length - 1], b.position) > 1.5f) return null;
                if (!agentType.HasValue)
                {
                    agentType = type;
                    Plugin.Debug($"navmesh agent type {type}");
                }
                // The array belongs to the shared scratch path; callers keep it as returned, but
                // later queries fill a new one.
                return scratch.corners;
            }
            return null;
        }

        /// <summary>True when walking in a straight line from a to b never leaves the mesh.</summary>
        internal static bool Straight(Vector3 a, Vector3 b, out Vector3 stop)
        {
            stop = b;
            // The ray is cast with the remembered type, which Sample sets when it succeeds.
            if (!Sample(a, 2f, out var onMesh) || agentType == null) return false;
            if (NavMesh.Raycast(onMesh, b, out var hit, Filter(agentType.Value)))
            {
                stop = hit.position;
                return false;
            }
            return true;
        }

        /// <summary>Both ends sit on the same connected piece of navmesh, however long the route.</summary>
        internal static bool Connected(Vector3 a, Vector3 b)
        {
            foreach (int type in Candidates())
            {
                var filter = Filter(type);
                if (!NavMesh.SamplePosition(a, out var pa, 2f, filter)) continue;
                if (!NavMesh.SamplePosition(b, out var pb, 2f, filter)) continue;
                // Only the first type that finds both ends decides; others are not tried.
                return NavMesh.CalculatePath(pa.position, pb.position, filter, scratch) &&
                       scratch.status == NavMeshPathStatus.PathComplete;
            }
            return false;
        }

        internal static float Length(Vector3[] corners)
        {
            // No route counts as infinitely long, so it loses any length comparison.
            if (corners == null) return float.PositiveInfinity;
            float total = 0f;
            for (int i = 1; i < corners.Length; i++) total += Vector3.Distance(corners[i - 1], corners[i]);
            return total;
        }
    }
}
