using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CysaVel
{
    // the level watcher: resets per-level state when a new level is generated, runs the host's per-frame
    // upkeep, logs the level once, and handles the host's debug keys
    internal sealed class World : MonoBehaviour
    {
        static World instance;
        LevelGenerator level;
        bool reported;

        void Awake()
        {
            // the static calls below reach only the latest World that woke.
            instance = this;
            StartCoroutine(Sfx.LoadEmbedded());
        }

        // host only: check a head again once it has settled
        internal static void Settle(PlayerDeathHead head)
        {
            if (instance && head && Net.IsHost) instance.StartCoroutine(instance.Settling(head));
        }

        internal static void Jolt(PlayerDeathHead head, PhysGrabber hands, Vector3 push)
        {
            if (instance && head && Net.IsHost) instance.StartCoroutine(instance.Jolting(head, hands, push));
        }

        IEnumerator Jolting(PlayerDeathHead head, PhysGrabber hands, Vector3 push)
        {
            float give = 0f;
            // the push waits while the same grabber still holds the head, for at most 0.6 seconds
            // in total.
            while (give < 0.6f && head && head.physGrabObject.playerGrabbing.Contains(hands)) { give += Time.deltaTime; yield return null; }

            // a kinematic body ignores forces, so it is skipped.
            if (head && head.physGrabObject.rb && !head.physGrabObject.rb.isKinematic)
            {
                head.physGrabObject.rb.AddForce(push, ForceMode.VelocityChange);
                head.physGrabObject.rb.AddTorque(UnityEngine.Random.insideUnitSphere * 2f, ForceMode.VelocityChange);
            }
        }

        // after two seconds, a head that nobody holds and that is off the navmesh is moved to the nearest
        // navmesh point within eight metres
        IEnumerator Settling(PlayerDeathHead head)
        {
            yield return new WaitForSeconds(2f);
            if (!head || !head.triggered || !head.physGrabObject || head.physGrabObject.playerGrabbing.Count > 0
                || head.overrideSpectated || head.overridePositionRotationTimer > 0f) yield break;
            Vector3 from = head.physGrabObject.centerPoint;
            // only a head more than 1.2 m from the navmesh is moved. It is placed 0.4 m above the
            // sampled point.
            if (!Nav.Sample(from, 1.2f, out _) && Nav.Sample(from, 8f, out Vector3 spot))
            {
                head.physGrabObject.Teleport(spot + Vector3.up * 0.4f, head.transform.rotation);
                Plugin.Debug($"thrall head: it landed out of reach at {from}; moved to {spot}");
            }
        }

        static readonly List<PlayerAvatar> targets = new List<PlayerAvatar>();
        static int targetsFrame = -1;

        // players that are neither disabled nor dead, built once per frame
        internal static List<PlayerAvatar> Targets()
        {
            // the list is shared and rebuilt on the next frame, so callers must not keep it or
            // change it.
            if (targetsFrame == Time.frameCount) return targets;
            targetsFrame = Time.frameCount;
            targets.Clear();
            List<PlayerAvatar> all = SemiFunc.PlayerGetList();
            if (all != null) foreach (PlayerAvatar p in all)
                if (p && !p.isDisabled && !p.deadSet) targets.Add(p);
            return targets;
        }

        void Update() { Safe.Run("world", Tick); }

        void LateUpdate() { Safe.Run("dim", Dim.Tick); }

        void Tick()
        {
            // a new level generator means a new level: forget everything kept for the old one
            if (!ReferenceEquals(level, LevelGenerator.Instance))
            {
                level = LevelGenerator.Instance;
                Nav.Forget();
                Dim.Clear();
                reported = false;
                Brain.debugPending = false;
                Brain.ForgetDebug();
                Thrall.ForgetHeads();
                Heads.Forget();
            }

            // upkeep, the report and the keys run only in a generated level in the main game
            // state.
            if (!InLevel()) return;

            if (Net.IsHost) { Thrall.Keep(); Heads.Tick(); }
            // reported is cleared on each new level, so a verbose log gets one report per level.
            if (!reported && Plugin.Verbose.Value) { reported = true; Report(); }
            Keys();
        }

        // one line per level: its number, whether the Necromancer is in it, and the enemies spawned
        static void Report()
        {
            // levelsCompleted counts finished levels, so the first level shows as 1. 0 means there
            // is no run manager.
            int number = RunManager.instance ? RunManager.instance.levelsCompleted + 1 : 0;
            var lineup = EnemyDirector.instance.enemiesSpawned.Where(p => p).Select(p => p.enemyName).ToList();
            bool any = Shell.All().Any();
            Plugin.Debug($"level {number}: {(any ? "the Necromancer was PICKED" : "no Necromancer")} ({lineup.Count} enemies: " +
                $"{string.Join(", ", lineup)})");
        }

        internal static bool InLevel()
        {
            return PlayerAvatar.instance && LevelGenerator.Instance && LevelGenerator.Instance.Generated
                && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main
                && SemiFunc.RunIsLevel() && EnemyDirector.instance;
        }

        void Keys()
        {
            Keyboard keyboard = Keyboard.current;
            // the keys do nothing for clients or while a text field takes input.
            if (keyboard == null || !Net.IsHost || !SemiFunc.NoTextInputsActive()) return;
            PlayerAvatar me = PlayerAvatar.instance;

            // spawn at a level point within the configured walking distance, facing you
            if (Pressed(keyboard, Plugin.SpawnKey.Value))
            {
                Vector3 where = SpawnSpot(me, out float walk);
                Plugin.Debug($"debug key: {walk:0} m walk from you");
                Brain.DebugSpawn(where, Facing(where, me.transform.position));
            }
            if (Pressed(keyboard, Plugin.DespawnKey.Value)) Brain.DebugDespawn();
            if (Pressed(keyboard, Plugin.AttackKey.Value)) Brain.DebugAttack();
            if (Pressed(keyboard, Plugin.DrainKey.Value)) Brain.DebugAttack(Attack.Drain);
            if (Pressed(keyboard, Plugin.BoltKey.Value)) Brain.DebugAttack(Attack.Bolt);
            if (Pressed(keyboard, Plugin.SweepKey.Value)) Brain.DebugAttack(Attack.Sweep);
            if (Pressed(keyboard, Plugin.StunKey.Value)) Brain.DebugStun();
            if (Pressed(keyboard, Plugin.KillKey.Value)) Brain.DebugKill();

            // the portal, cast beside him: if he isn't in the level, he spawns five metres ahead of you
            // while that still finds a floor, back where you are if it would be somewhere you could not walk
            if (Pressed(keyboard, Plugin.PortalKey.Value))
            {
                Vector3 ahead = me.transform.position + Brain.Flat(me.transform.forward).normalized * 5f;
                // if there is no floor within 3 m of the point 5 m ahead, the portal uses floor
                // within 2 m of the player.
                if (!Nav.Sample(ahead, 3f, out ahead)) Nav.Sample(me.transform.position, 2f, out ahead);
                Brain.DebugPortal(ahead, me.transform.position);
            }

            // the ritual: its spot just ahead, and his spawn spot on the floor beyond it
            if (Pressed(keyboard, Plugin.RitualKey.Value))
            {
                Vector3 spot = me.transform.position + Brain.Flat(me.transform.forward).normalized * 3f;
                if (!Nav.Sample(spot, 2f, out spot)) Nav.Sample(me.transform.position, 2f, out spot);
                // his spawn spot lies 4 m further along the line from the player through the spot. A
                // spot 3 m ahead puts it about 7 m ahead.
                Vector3 spawnAt = spot + Brain.Flat(spot - me.transform.position).normalized * 4f;
                if (!Nav.Sample(spawnAt, 3f, out spawnAt)) spawnAt = spot;
                Brain.DebugRitual(spot, spawnAt);
            }
        }

        static Quaternion Facing(Vector3 from, Vector3 to)
        {
            Vector3 flat = Vector3.ProjectOnPlane(to - from, Vector3.up);
            // when the two points are under about 3 cm apart on the floor plane, the direction
            // falls back to world forward.
            return Quaternion.LookRotation(flat.sqrMagnitude > 0.001f ? flat.normalized : Vector3.forward);
        }

        /// <summary>
        /// Key.None marks an unbound key and never counts as pressed.
        /// </summary>
        static bool Pressed(Keyboard keyboard, Key key) { return key != Key.None && keyboard[key].wasPressedThisFrame; }

        // a random level point within the configured walking distance, else the farthest reachable one,
        // else a spot six metres ahead
        static Vector3 SpawnSpot(PlayerAvatar near, out float walk)
        {
            Vector3 from = near.transform.position;
            var walks = new List<(Vector3 at, float walk)>();
            foreach (LevelPoint p in SemiFunc.LevelPointsGetAll() ?? new List<LevelPoint>())
            {
                // truck points are never spawn spots.
                if (!p || p.Truck) continue;
                float len = Nav.Length(Nav.Path(p.transform.position, from));
                // points with no path to the player have infinite length and are dropped.
                if (!float.IsInfinity(len)) walks.Add((p.transform.position, len));
            }

            // both ends are inclusive. With SpawnMin 10 and SpawnMax 30, a point 25 m away by path
            // qualifies.
            var useful = walks.Where(o => o.walk >= Plugin.SpawnMin.Value && o.walk <= Plugin.SpawnMax.Value).ToList();
            if (useful.Count > 0) { var pick = useful[UnityEngine.Random.Range(0, useful.Count)]; walk = pick.walk; return pick.at; }
            if (walks.Count > 0) { var deepest = walks.OrderByDescending(o => o.walk).First(); walk = deepest.walk; return deepest.at; }

            // here the reported distance is a straight line, not a path length.
            walk = 6f;
            Vector3 ahead = from + Vector3.ProjectOnPlane(near.transform.forward, Vector3.up).normalized * 6f;
            Nav.Sample(ahead, 3f, out ahead);
            return ahead;
        }
    }
}
