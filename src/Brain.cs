// The necromancer's mind.
namespace CysaVel;

using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Drives one necromancer. He thinks on the host only; everyone else draws him from what the host
/// sends (see <see cref="Body"/>).
/// </summary>
internal sealed class Brain : MonoBehaviour, IPunObservable
{
    /// <summary>
    /// Time.time stamps before which an attack may not start: nextAttack gates every attack, and
    /// the other three are the per-attack cooldowns that Use sets when a cast begins.
    /// </summary>
    float nextAttack, nextDrain, nextBolt, nextSweep;
    /// <summary>
    /// Starting far in the past makes Time.time - lastSeenAt large until Seen first runs, so the
    /// tracking and losing checks treat a new target as long unseen.
    /// </summary>
    float lastSeenAt = -99f;
    /// <summary>
    /// drainBlocked counts the seconds the palm has been out of reach in a row, drainOwed carries
    /// fractional drain damage between frames, and drainHealth is his health at the previous drain
    /// frame, used to tell whether he was hit.
    /// </summary>
    float drainBlocked, drainOwed, drainHealth;
    /// <summary>
    /// The player the drain holds, kept apart from target so that the drain stays on one player if
    /// target changes; EndDrain clears it.
    /// </summary>
    PlayerAvatar victim;
    /// <summary>
    /// Flat unit direction of the current attack, set by Use and refined by Sweep; Swing uses it
    /// for the arc and HitEnemies uses it as the hurt direction.
    /// </summary>
    Vector3 aim;

    /// A full strike has landed this attack. A stun won't take that away.
    bool struck, released, drainShook;

    /// His health as everyone else sees it, 0-255 (see OnPhotonSerializeView).
    byte healthShare = 255;
    /// <summary>
    /// Enemies already hurt during this attack, so that a body with several colliders is hurt once;
    /// Use empties it at the start of every cast.
    /// </summary>
    readonly HashSet<Enemy> hitEnemies = new();

    /// <summary>
    /// Seconds into Mode.Bolt at which the bolt leaves the staff, read through Clips.Event; Use
    /// sends the same value with the bolt cue, so the host's shot and the clients' animation use
    /// one timing.
    /// </summary>
    static float BoltRelease => Clips.Event("bolt", "release", 0.55f);
    /// <summary>
    /// Seconds into Mode.Sweep at which the swing lands; Sweep, Swing and the sweep cue all work
    /// from this one value.
    /// </summary>
    static float SweepHit => Clips.Event("sweep", "hit", 0.45f);

    /// <summary>Throws a spell at whoever he's chasing, if one's ready and in reach. Host only.</summary>
    bool TryAttack(float distance)
    {
        // nextAttack is pushed ahead by every cast, recovery and ritual, so this single check
        // keeps a new attack from starting in the middle of one.
        if (Time.time < nextAttack || !target) return false;
        // Only the sweep uses the height gap: a player more than 1.5 m above or below him can
        // still be drained or bolted.
        float height = Mathf.Abs(target.transform.position.y - transform.position.y);

        // Each attack whose range, cooldown and reach check all pass goes into the list, and one
        // is picked at random; for example, with SweepReach 3 the sweep is offered only within 2.7
        // m, so the swing lands inside the 3.3 m that Swing accepts.
        var ready = new List<Attack>();
        if (distance <= Plugin.SweepReach.Value * 0.9f && height < 1.5f && Time.time >= nextSweep)
            ready.Add(Attack.Sweep);
        // Drain and bolt both need a clear reach from the point the spell leaves (the palm or the
        // staff tip). The sweep has no such test here, because Swing checks each player itself.
        if (distance >= Plugin.DrainMin.Value && distance <= Plugin.DrainRange.Value && Time.time >= nextDrain && Reaches(body.Palm, target))
            ready.Add(Attack.Drain);
        if (distance >= Plugin.BoltMin.Value && distance <= Plugin.BoltMax.Value && Time.time >= nextBolt && Reaches(body.StaffTip, target))
            ready.Add(Attack.Bolt);

        // The integer Random.Range excludes its upper bound, so the index runs from 0 to Count -
        // 1; Use can still refuse if the target is disabled or dead.
        return ready.Count > 0 && Use(ready[UnityEngine.Random.Range(0, ready.Count)], false);
    }

    /// <summary>
    /// Starts one casting. <paramref name="forced"/> is the debug key's casting, which doesn't
    /// wait for line of sight or reach.
    /// </summary>
    bool Use(Attack attack, bool forced)
    {
        // The forced path from the debug key passes through this check too, so no attack starts on
        // a missing, disabled or dead target.
        if (!target || target.isDisabled || target.deadSet) return false;
        // Stop clears the navmesh path, so he casts where he stands.
        Stop();
        // normalized returns a zero vector when the flat offset is almost nothing, as with a
        // target straight above or below him; the check on the next line then falls back to his
        // current forward.
        aim = Flat(target.transform.position - transform.position).normalized;
        if (aim.sqrMagnitude < 0.01f) aim = transform.forward;
        // facing is the rotation Turn steers toward at a limited rate, so he turns into the attack
        // rather than snapping to it.
        facing = Quaternion.LookRotation(aim);
        // struck and released are per-cast flags that Sweep and BoltMode use to act only once;
        // they must be cleared here or a second cast of the same kind would never fire.
        struck = released = false;
        hitEnemies.Clear();

        switch (attack)
        {
            case Attack.Drain: // winds up first
                // The victim is fixed at wind-up: DrainWind, Draining and EndDrain all work on
                // this player from here on.
                victim = target;
                Enter(Mode.DrainWind);
                // The cooldown counts from the start of the cast, not its end, so a long drain
                // uses up part of its own cooldown.
                nextDrain = Time.time + Plugin.DrainCooldown.Value;
                drainBlocked = 0f;
                // The wind-up length sent to clients is clamped with the same 0.1 s floor that
                // DrainWind waits on, so the clients' animation and the host's timing agree.
                SendDrain(victim, DrainPhase.WindUp, Mathf.Max(0.1f, Plugin.DrainWindUp.Value));
                Say(Line.Drain);
                break;
            case Attack.Bolt:
                Enter(Mode.Bolt);
                nextBolt = Time.time + Plugin.BoltCooldown.Value;
                Send(Cue.Bolt, BoltRelease);
                if (UnityEngine.Random.value < 0.6f) Say(Line.Bolt);
                break;
            case Attack.Sweep:
                Enter(Mode.Sweep);
                nextSweep = Time.time + Plugin.SweepCooldown.Value;
                Send(Cue.Sweep, SweepHit);
                break;
        }
        // A long hold-off while the cast runs; Done, EndDrain or BreakRitual set nextAttack again
        // when the attack ends, so this value is only the upper bound for a cast that never
        // finishes.
        nextAttack = Time.time + 10f;
        Log($"{attack} at {target.playerName}, {Flat(target.transform.position - transform.position).magnitude:0.0} m{(forced ? " (forced)" : "")}");
        return true;
    }

    /// <summary>An attack is over; leave him off balance for <paramref name="recover"/> s.</summary>
    void Done(float recover)
    {
        // Recovery plus the configured gap, with a negative gap treated as zero; for example,
        // Done(0.4) with AttackGap 1 allows the next attack 1.4 s from now.
        nextAttack = Time.time + recover + Mathf.Max(0f, Plugin.AttackGap.Value);
        Recover(recover);
    }

    /// <summary>
    /// Wind-up phase of the drain. Each frame it checks that the cast still holds and keeps him
    /// facing the victim, and once the clamped wind-up has passed it starts the hold and records
    /// his health as the baseline for hit detection.
    /// </summary>
    void DrainWind()
    {
        Stop();
        // A wind-up that breaks still ends gracefully, so clients get the release phase rather
        // than a hard cut.
        if (!DrainHolds(out string why)) { EndDrain(true); return; }
        Face(victim.transform.position);
        // InMode counts from Enter(Mode.DrainWind) in Use, so the wind-up length is measured from
        // the start of the cast.
        if (InMode < Mathf.Max(0.1f, Plugin.DrainWindUp.Value)) return;

        Enter(Mode.Drain);
        drainOwed = 0f;
        drainShook = false;
        // Baseline for the hit check in Draining; without it the first drain frame would compare
        // against a value left over from an earlier drain.
        drainHealth = enemy.Health.healthCurrent;
        SendDrain(victim, DrainPhase.Hold, Mathf.Max(0.2f, Plugin.DrainSeconds.Value));
        Log($"draining {victim.playerName}");
    }

    /// <summary>
    /// Holding phase. Each frame it checks range and line, breaks on a hit, builds up damage by
    /// time, deals it in whole points, heals him by a share of it, and ends after DrainSeconds.
    /// </summary>
    void Draining()
    {
        Stop();
        if (!DrainHolds(out string why)) { Log($"drain broke: {why}"); EndDrain(true); return; }
        Face(victim.transform.position);

        int health = enemy.Health.healthCurrent;
        // Compared only with his health at the previous frame (the baseline is reset at the end of
        // every frame), so what counts is a loss within one frame; for example, 100 falling to 88
        // with DrainBreakHit 10 breaks the drain, since 12 ≥ 10.
        if (drainHealth - health >= Mathf.Max(1f, Plugin.DrainBreakHit.Value))
        {
            Log($"drain broke: hit for {drainHealth - health}");
            EndDrain(true);
            return;
        }
        // Damage builds up as a rate per second times the frame time, so it does not depend on
        // frame rate; a negative setting adds nothing.
        drainOwed += Mathf.Max(0f, Plugin.DrainDamage.Value) * Time.deltaTime;
        bool ending = InMode >= Mathf.Max(0.2f, Plugin.DrainSeconds.Value);
        // && binds tighter than ||, so damage is dealt once 2 points are owed, or on the final
        // frame once 1 is owed. At 10 damage/s and 60 fps about 0.167 is added per frame, so about
        // every 12th frame deals 2.
        if (drainOwed >= 2f || ending && drainOwed >= 1f)
        {
            // Only the whole part is dealt and the fraction stays in drainOwed, so no damage is
            // lost to rounding across ticks.
            int dealt = Mathf.FloorToInt(drainOwed);
            drainOwed -= dealt;
            Damage(victim, dealt);
            // Only the first damage tick of a drain tries to knock a carried head out of the
            // victim's hands.
            if (!drainShook) { drainShook = true; ShakeLoose(victim, body.Palm); }
            // The heal share is clamped to 0..1 and rounded; 2 dealt with DrainHeal 0.5 heals 1,
            // and his health is capped at its maximum and not raised once he is dead.
            int healed = Mathf.RoundToInt(dealt * Mathf.Clamp01(Plugin.DrainHeal.Value));
            if (healed > 0 && !enemy.Health.dead)
                enemy.Health.healthCurrent = Mathf.Min(enemy.Health.health, enemy.Health.healthCurrent + healed);
        }
        // Taken after the heal so that the next frame measures only loss since this one, and his
        // own healing is never counted against the hit check.
        drainHealth = enemy.Health.healthCurrent;
        // Ends after the final tick so that the last whole point owed is dealt before the release.
        if (ending) EndDrain(true);
    }

    /// <summary>True while the cast holds; otherwise says why. Host only.</summary>
    bool DrainHolds(out string why)
    {
        // why is only filled in when the cast fails, so callers read it only after a false result.
        why = null;
        if (!victim || victim.isDisabled || victim.deadSet) { why = "victim gone"; return false; }
        // The distance is measured in 3D from his palm to the victim's chest, so a victim who
        // climbs or falls away breaks it as surely as one who runs.
        if (Vector3.Distance(body.Palm, Chest(victim)) > Plugin.DrainBreakRange.Value) { why = "out of range"; return false; }
        // The blocked timer resets whenever reach returns, so only a continuous block breaks the
        // drain. Calling this more than once in a frame would add Time.deltaTime more than once.
        drainBlocked = Reaches(body.Palm, victim) ? 0f : drainBlocked + Time.deltaTime;
        if (drainBlocked > Mathf.Max(0.05f, Plugin.DrainBreakBlocked.Value))
        {
            // Names whatever sight last reported as blocking, for the log only; without a blocker
            // the reason is plain "blocked".
            var blocker = sight.Blocker;
            why = blocker
                ? $"blocked by {blocker.name} (layer {LayerMask.LayerToName(blocker.gameObject.layer)}, {(blocker.parent ? blocker.parent.name : "no parent")})"
                : "blocked";
            return false;
        }
        return true;
    }

    /// <summary>Ends the cast. <paramref name="graceful"/> runs his retreat; false cuts to a short recovery.</summary>
    void EndDrain(bool graceful)
    {
        // Does nothing outside the two drain modes, which lets death, stun, despawn, portal and
        // raise code call it whenever they like.
        if (mode is not (Mode.Drain or Mode.DrainWind)) return;
        float release = Mathf.Max(0.1f, Plugin.DrainRelease.Value);
        // Clients see Release for a graceful end and Off for a cut, over the same clamped release
        // time.
        SendDrain(victim, graceful ? DrainPhase.Release : DrainPhase.Off, release);
        // Cleared after SendDrain, which still needs the victim's view id for the message.
        victim = null;
        // The next attack waits out the release animation plus the configured gap, whichever way
        // the drain ended.
        nextAttack = Time.time + release + Mathf.Max(0f, Plugin.AttackGap.Value);
        // A graceful end goes to DrainEnd, which after the release time calls Done(0.3); a cut
        // goes straight to a 0.5 s recovery.
        if (graceful) Enter(Mode.DrainEnd);
        else Recover(0.5f);
    }

    /// <summary>He lifts his hand while the held player falls back, then recovers.</summary>
    void DrainEnding()
    {
        Stop();
        // Waits the same clamped release time that EndDrain sent to clients.
        if (InMode >= Mathf.Max(0.1f, Plugin.DrainRelease.Value)) Done(0.3f);
    }

    /// <summary>
    /// Bolt cast: he faces the target until release, fires once at BoltRelease, then holds 0.45 s
    /// before recovering.
    /// </summary>
    void BoltMode()
    {
        Stop();
        float release = BoltRelease;
        if (!released && target) Face(target.transform.position);
        if (!released && InMode >= release)
        {
            released = true;
            Vector3 origin = body.StaffTip;
            // If the target is gone or disabled at the moment of release, the bolt still fires,
            // straight ahead 5 m from the staff tip.
            Vector3 point = target && !target.isDisabled ? Chest(target) : origin + transform.forward * 5f;
            // The direction is passed unnormalized, as the vector from the staff tip to the aim
            // point.
            SendBolt(origin, point - origin, target);
        }
        // With a release at 0.55 s, the bolt fires at 0.55 s and Done(0.4) runs at 1.0 s.
        if (InMode >= release + 0.45f) Done(0.4f);
    }

    /// <summary>A bolt struck <paramref name="p"/>. Host only.</summary>
    internal void BoltHitPlayer(PlayerAvatar p, Vector3 at, Vector3 dir)
    {
        if (!p || p.isDisabled) return;
        // Judged before the damage lands: a player with health at or under BoltDamage counts as
        // killed and is not knocked, since there is no one left to tumble.
        bool killed = p.playerHealth.health <= Plugin.BoltDamage.Value;
        Damage(p, Mathf.RoundToInt(Plugin.BoltDamage.Value));
        SendHit(p, at, false);
        // The shove point sits behind the impact along the bolt, so a carried head is thrown
        // onward in the bolt's direction.
        ShakeLoose(p, at - dir);
        // The knock is a flat push of 5 along the bolt plus 2.5 upward, held for BoltTumble
        // seconds; Knock does nothing when that time is zero or less.
        if (!killed) Knock(p, Flat(dir).normalized * 5f + Vector3.up * 2.5f, Plugin.BoltTumble.Value);
        Log($"bolt hit {p.playerName}" + (killed ? ": killed" : ""));
    }

    /// <summary>The bolt struck level geometry, detached loot, or another enemy. Host only.</summary>
    internal void BoltStruck(Collider c, Vector3 at, Vector3 dir)
    {
        if (!c) return;

        // A head someone is holding counts as a hit on whoever holds it.
        var grabbed = c.GetComponentInParent<PhysGrabObject>();
        // A held death head passes the hit to the first valid player holding it, and the method
        // returns there, so the head is not also shoved.
        if (grabbed && grabbed.playerGrabbing.Count > 0 && grabbed.GetComponent<PlayerDeathHead>())
            foreach (var grab in grabbed.playerGrabbing)
                if (grab && grab.playerAvatar && !grab.playerAvatar.isDisabled)
                {
                    BoltHitPlayer(grab.playerAvatar, at, dir);
                    return;
                }

        // An enemy is found through its EnemyRigidbody when the collider belongs to one, else
        // through an Enemy component higher up.
        var rb = c.GetComponentInParent<EnemyRigidbody>();
        var other = rb ? rb.enemy : c.GetComponentInParent<Enemy>();
        // Any enemy hit ends here, so a bolt on an enemy never also shoves loose items; his own
        // body is skipped so the bolt cannot hurt him.
        if (other && other != enemy)
        {
            // His own thralls are spared, and a BoltEnemyDamage of zero or less turns enemy damage
            // off.
            if (other.HasHealth && Plugin.BoltEnemyDamage.Value > 0f && !Serves(other))
            {
                other.Health.Hurt(Mathf.RoundToInt(Plugin.BoltEnemyDamage.Value), dir);
                Log($"bolt hit a {other.EnemyParent?.enemyName}");
            }
            return;
        }
        // Anything else that was struck gets a shove of loose items within 0.6 m of the impact.
        Shove(at, dir, Plugin.BoltShove.Value, 0.6f);
    }

    /// <summary>
    /// Sweep cast: he follows the target for the first 70% of the wind-up, then keeps that aim.
    /// With a hit at 0.45 s he tracks until 0.315 s, swings at 0.45 s and recovers from 0.9 s.
    /// </summary>
    void Sweep()
    {
        Stop();
        float hit = SweepHit;
        if (!struck && target && InMode < hit * 0.7f)
        {
            Face(target.transform.position);
            aim = Flat(target.transform.position - transform.position).normalized;
        }
        // struck makes the swing land only once, even though this runs every frame after the hit
        // time.
        if (!struck && InMode >= hit) { struck = true; Swing(); }
        if (InMode >= hit + 0.45f) Done(0.5f);
    }

    /// <summary>
    /// The sweep's area: everyone in an arc ahead, plus everything loose that the staff gets
    /// near it. Host only.
    /// </summary>
    void Swing()
    {
        float reach = Plugin.SweepReach.Value;
        // Line-of-sight checks start from here rather than from his feet, so a low ledge between
        // them doesn't block the swing.
        Vector3 origin = transform.position + Vector3.up * 1.1f; // roughly staff height
        // Same zero-vector fallback as in Use, for when aim has been set from a target straight
        // above or below.
        if (aim.sqrMagnitude < 0.01f) aim = transform.forward;

        // Each living target is tested on its own, so one swing can hit several players.
        foreach (PlayerAvatar p in World.Targets())
        {
            Vector3 to = Chest(p) - transform.position;
            // A player counts when the chest is within reach + 0.3 m on the flat and between 0.6 m
            // below and 2.2 m above his feet.
            if (Flat(to).magnitude > reach + 0.3f || to.y < -0.6f || to.y > 2.2f) continue;
            // A dot product of at least 0.15 means within about 81° either side of the aim, an arc
            // of about 163°.
            if (Vector3.Dot(Flat(to).normalized, aim) < 0.15f) continue; // outside the arc
            if (!Reaches(origin, p)) continue;

            // As with the bolt, a blow that takes all remaining health counts as a kill, and the
            // dead player is not knocked.
            bool killed = p.playerHealth.health <= Plugin.SweepDamage.Value;
            Damage(p, Mathf.RoundToInt(Plugin.SweepDamage.Value));
            SendHit(p, Chest(p), true);
            ShakeLoose(p, transform.position); // swinging at a player jars a carried head loose, too
            if (!killed) Knock(p, Flat(to).normalized * Plugin.SweepShove.Value + Vector3.up * 2.5f, Plugin.SweepTumble.Value);
            Log($"swept {p.playerName}" + (killed ? ": killed" : ""));
        }

        // The staff's stroke point lies 60% of the reach ahead of the staff origin; with reach 3
        // it is 1.8 m out, enemies are hurt within 1.4 m of it, and loose items within 1.15 m are
        // shoved at half SweepShove.
        Vector3 stroke = origin + aim * reach * 0.6f;
        HitEnemies(stroke, 0.5f + reach * 0.3f, Plugin.SweepEnemyDamage.Value);
        Shove(stroke, aim, Plugin.SweepShove.Value * 0.5f, 0.4f + reach * 0.25f);
    }

    bool Serves(Enemy other)
    {
        // Only a thrall whose Master is this brain counts, so thralls raised by another
        // necromancer can still be hurt.
        var thrall = other.GetComponent<Thrall>();
        return thrall != null && thrall.Master == this;
    }

    /// <summary>Hurts other enemies near a point (staff strikes, the sweep). Host only.</summary>
    void HitEnemies(Vector3 at, float radius, float damage)
    {
        // A damage of zero or less turns enemy hits off altogether, with no overlap query.
        if (damage <= 0f) return;

        // Level geometry and the enemies' own layer.
        var mask = SemiFunc.LayerMaskGetVisionObstruct() | LayerMask.GetMask("Enemy");
        // Triggers are included, so enemy colliders set as triggers are found as well.
        foreach (var c in Physics.OverlapSphere(at, radius, mask, QueryTriggerInteraction.Collide))
        {
            var rb = c.GetComponentInParent<EnemyRigidbody>();
            var other = rb ? rb.enemy : c.GetComponentInParent<Enemy>();
            if (!other || other == enemy || !other.HasHealth || Serves(other)) continue;
            // HashSet.Add returns false for an enemy already hurt in this attack, whichever of its
            // colliders is found.
            if (!hitEnemies.Add(other)) continue; // once per attack, not per collider
            // The enemy is hurt along the attack's aim, not away from the hit point.
            other.Health.Hurt(Mathf.RoundToInt(damage), aim);
            Log($"hit a {other.EnemyParent?.enemyName}");
        }
    }

    /// <summary>Knocks loose physical items near a point.</summary>
    void Shove(Vector3 at, Vector3 dir, float force, float radius)
    {
        // A force of zero or less skips the shove and its effect.
        if (force <= 0f) return;
        // A body can have several colliders; this set makes each object move once per shove.
        var done = new HashSet<PhysGrabObject>();
        foreach (var c in Physics.OverlapSphere(at, radius, SemiFunc.LayerMaskGetPhysGrabObject(), QueryTriggerInteraction.Ignore))
        {
            var grabbable = c.GetComponentInParent<PhysGrabObject>();
            // done.Add runs before the rigidbody checks, so every grabbable found is counted even
            // when it is skipped after that.
            if (!grabbable || !done.Add(grabbable) || !grabbable.rb || grabbable.rb.isKinematic) continue;
            if (grabbable.GetComponent<EnemyRigidbody>()) continue;
            if (grabbable.GetComponent<PlayerTumble>()) continue; // players are knocked by Knock instead
            if (grabbable.GetComponent<PhysGrabHinge>()) continue;
            // VelocityChange ignores mass, and the tilted direction is normalized again, so every
            // item gains exactly force units of speed, slightly upward.
            grabbable.rb.AddForce((dir.normalized + Vector3.up * 0.3f).normalized * force, ForceMode.VelocityChange);
        }
        // Because done holds every grabbable that was found, the effect plays when any was in the
        // sphere, moved or not.
        if (done.Count > 0) SendFx(Effect.Shove, at, dir);
    }

    internal Enemy Enemy => enemy;

    internal Body Body => body;

    /// <summary>
    /// Host-side state machine mode; OnPhotonSerializeView sends it to the other clients.
    /// </summary>
    Mode mode;
    bool lockedOn;

    /// <summary>
    /// True while he is in a fighting mode with a live target, as set each Think and synced to
    /// clients.
    /// </summary>
    internal bool LockedOn => lockedOn;

    /// <summary>
    /// Alive needs a live health component and a spawned parent; a despawned necromancer is not
    /// alive even at full health.
    /// </summary>
    internal bool Alive => enemy && enemy.Health && !enemy.Health.dead && parent && parent.Spawned;

    Enemy enemy;
    EnemyParent parent;
    PhotonView view;
    Body body;
    Sight sight;
    Transform feet;
    /// <summary>
    /// wasStunned makes the stun's entry and exit actions run once each rather than every frame.
    /// </summary>
    bool looking, wasStunned;
    PlayerAvatar target;
    Vector3 lastSeen, lookAt, goal;
    /// <summary>
    /// Last heard position, set only while he is roaming, investigating or searching; Hunt turns it
    /// into an investigation.
    /// </summary>
    Vector3? noise;
    /// <summary>
    /// All Time.time stamps except recoverFor, which is a length in seconds measured against
    /// InMode.
    /// </summary>
    float modeAt, chaseStarted, tipOffAt, lookAroundUntil, leaveUntil, recoverFor, nextThink, nextIdle, nextHurtLine;
    float speed;
    bool hasGoal, holding;
    Quaternion facing;
    int spawns;
    int boltCount;
    /// <summary>
    /// Set by DebugSpawn and read and cleared by the next OnSpawn on any brain, only to say in the
    /// log how he appeared.
    /// </summary>
    internal static bool debugPending;
    Attack nextForced;
    /// <summary>
    /// A pending debug portal, shared by all brains; the first brain to reach KeepThralls in a free
    /// mode clears it and acts on it.
    /// </summary>
    static bool debugPortal;
    float nextFind, lookUntil;
    Raise raising;
    /// <summary>
    /// Bodies to raise, taken from the front by StartRaise, so the first kill is raised first.
    /// </summary>
    readonly List<Raise> owed = new();            // bodies to raise, in turn
    readonly List<Thrall> thralls = new();        // his house, capped by MaxThralls
    /// <summary>
    /// The enemy slot Thrall.Reserve returned for the raise in progress; every path that ends a
    /// raise passes it to Thrall.Release or clears it after the rise.
    /// </summary>
    EnemyParent reserved;                         // the slot kept for the one rising now
    /// <summary>
    /// risen flips once the thrall has come through, after which the body and head checks in Ritual
    /// stop applying.
    /// </summary>
    bool risen;
    /// <summary>
    /// Both are seconds into Mode.Ritual, worked out by BeginRitual.
    /// </summary>
    float riseAt, ritualEnds;
    /// <summary>
    /// A pending debug ritual spot, shared by all brains and taken by the first free one in
    /// KeepThralls.
    /// </summary>
    static Vector3? debugRitual;

    /// <summary>
    /// Runs on every client: finds his components and the feet and rigidbody transforms under his
    /// parent, builds his Body, and hooks spawn, hurt, death and investigate events.
    /// </summary>
    void Awake()
    {
        enemy = GetComponent<Enemy>();
        view = GetComponent<PhotonView>();
        parent = GetComponentInParent<EnemyParent>(true);
        var rig = transform.parent.Find("Rigidbody");
        feet = rig.Find("Feet Transform");
        body = Body.Create(transform, rig);
        body.Enemy = enemy;
        body.Brain = this;

        // The range is passed as a function, so a change to VisionRange takes effect without
        // rebuilding the sight.
        sight = new Sight(parent ? parent.transform : transform.parent, () => Plugin.VisionRange.Value);

        facing = transform.rotation;
        // OnSpawn, OnHurt and OnDeath all run on every client; each checks Net.IsHost itself
        // before doing host work.
        GetComponent<EnemyStateSpawn>().OnSpawn.AddListener(OnSpawn);
        var health = GetComponent<EnemyHealth>();
        health.onHurt.AddListener(OnHurt);
        health.onDeath.AddListener(OnDeath);
        // The pattern match skips the hook when the enemy has no investigate state; the lambda
        // reads the position when the event fires.
        if (GetComponent<EnemyStateInvestigate>() is { } ears)
            ears.onInvestigateTriggered.AddListener(() => Heard(ears.onInvestigateTriggeredPosition));
    }

    void OnSpawn()
    {
        // The reset before the host check runs on every client, so each client's Body starts a
        // spawn in the appear pose.
        looking = lockedOn = false;
        mode = Mode.Appear;
        body.Reset();
        if (!Net.IsHost) return;
        // If SemiFunc.EnemySpawn returns false, the host leaves the rest of the setup undone.
        if (!SemiFunc.EnemySpawn(enemy)) return;

        target = null;
        noise = null;
        wasStunned = false;
        hasGoal = false;
        facing = transform.rotation;
        // A new spawn waits 10 s before drifting toward players, 10 to 25 s before an idle line,
        // and 2 s before any attack.
        tipOffAt = Time.time + 10f;
        nextIdle = Time.time + UnityEngine.Random.Range(10f, 25f);
        nextAttack = Time.time + 2f;
        // A spawn starts with nothing owed and no raise pending, keeping only thralls still alive.
        ResetRaising();
        Enter(Mode.Appear);
        SendFx(Effect.Appear, transform.position, transform.forward);
        // spawns counts spawns of this brain instance, so the log can tell a first spawn from a
        // return.
        spawns++;
        string how = debugPending ? "by the debug key" : "naturally";
        debugPending = false;
        Log(spawns == 1 ? $"spawned {how}" : $"spawned {how} (back again, #{spawns} this level)");
    }

    void OnHurt()
    {
        // Every client plays the hurt reaction, but only the host chooses a voice line, at most
        // every 1.5 s, and never during a ritual.
        body.Hurt();
        if (Net.IsHost && Time.time >= nextHurtLine && mode != Mode.Ritual)
        {
            nextHurtLine = Time.time + 1.5f;
            Say(Line.Hurt);
        }
    }

    void OnDeath()
    {
        // Runs through Safe.Run on every client before the host check, so the death shows even
        // where the host logic does not run.
        Safe.Run("death", body.Died);
        if (!Net.IsHost) return;
        Log("killed");
        // The drain ends first so clients get the Off phase while the victim is still known; then
        // the raise is dropped, his thralls crumble, and his parent despawns.
        EndDrain(false);
        AbortRaising("he died");
        CrumbleThralls("he died");
        target = null;
        parent.Despawn();
    }

    /// <summary>
    /// During chase or attacks a noise is ignored, so sound never pulls him away from a fight.
    /// </summary>
    void Heard(Vector3 position) // host only
    {
        if (Net.IsHost && mode is Mode.Roam or Mode.Investigate or Mode.Search)
            noise = position;
    }

    void Update()
    {
        // Everyone but the host only draws where he looks.
        if (!Net.IsHost) { body.LookAt = looking ? lookAt : null; return; }
        // Nothing is decided until the level exists, since roaming, leaving and the level point
        // calls all need it.
        if (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated) return; // no level, no mind
        Safe.Run("brain", Think);
    }

    void Enter(Mode m)
    {
        // Switching to a new mode drops the walk goal and the hold; re-entering the same mode
        // keeps them but still restarts the mode clock.
        if (mode != m) { hasGoal = holding = false; }
        mode = m;
        modeAt = Time.time;
    }

    /// <summary>
    /// Seconds since the last Enter (or since BreakRitual set modeAt directly).
    /// </summary>
    float InMode => Time.time - modeAt;

    /// <summary>One think step. Host only.</summary>
    void Think()
    {
        // One host step: share his health, handle despawn and stun, start any owed raise, run the
        // mode's handler, then work out where he looks, turn him, and maybe say an idle line.
        var health = enemy.Health;
        // Health as a byte for clients; 50 of 200 gives 255 × 0.25 = 63.75, rounded to 64, and the
        // Max guards against a maximum of zero.
        healthShare = (byte)Mathf.Clamp(Mathf.RoundToInt(255f * health.healthCurrent / Mathf.Max(1f, health.health)), 0, 255);

        // Despawn gets the same teardown as death, so no drain, raise or thrall is left running.
        if (enemy.CurrentState == EnemyState.Despawn)
        {
            EndDrain(false);
            AbortRaising("he despawned");
            CrumbleThralls("he despawned");
            target = null;
            parent.Despawn();
            return;
        }
        // Runs before the stun check; debug portal and ritual requests inside it check the stun
        // themselves.
        KeepThralls(); // someone may have been revived; let their thralls go

        if (enemy.IsStunned())
        {
            // The entry actions run only on the first stunned frame: the log, a line, the drain
            // cut, and a ritual or vigil ended.
            if (!wasStunned)
            {
                wasStunned = true;
                Log("stunned");
                Say(Line.Stun);
                EndDrain(false);
                // A ritual breaks only before the thrall has risen and only when Interruptible is
                // on; a stun during Approach leaves the raise in place.
                if (mode == Mode.Ritual && !risen && Plugin.Interruptible.Value) BreakRitual();
                else if (mode == Mode.Behold) { Log("stunned before he could open the portal"); DropRaise(); }
            }
            // Hold him in place while stunned.
            enemy.NavMeshAgent.Disable(0.1f);
            // Pins him to the rigidbody's feet, which the stun may move.
            transform.position = feet.position;
            lockedOn = looking = false;
            body.LookAt = null;
            return;
        }
        if (wasStunned)
        {
            wasStunned = false;
            // The agent is warped to where the stun left his feet, so it doesn't walk him back to
            // where it stood before.
            enemy.NavMeshAgent.Warp(feet.position, false);
            enemy.NavMeshAgent.ResetPath();
            hasGoal = false;
            // An attack can come within 1.5 s of the stun ending, but never later than already
            // planned.
            nextAttack = Mathf.Min(nextAttack, Time.time + 1.5f);
            // Approach and Ritual resume where they were; any other mode gets a short recovery.
            if (mode is not (Mode.Approach or Mode.Ritual)) Recover(0.8f);
        }

        // A body is owed: go for it even mid-fight.
        if (owed.Count > 0 && mode is not (Mode.Appear or Mode.Approach or Mode.Ritual or Mode.Behold)) StartRaise();

        switch (mode)
        {
            // He stays put for the length of the appear clip, then starts roaming.
            case Mode.Appear: Stop(); if (InMode >= Clips.Length("appear", 1.5f)) Enter(Mode.Roam); break;
            case Mode.Spot: Spotting(); break;
            case Mode.Chase: Chase(); break;
            case Mode.Search: Search(); break;
            case Mode.Recover: Recovering(); break;
            case Mode.DrainWind: DrainWind(); break;
            case Mode.Drain: Draining(); break;
            case Mode.DrainEnd: DrainEnding(); break;
            case Mode.Bolt: BoltMode(); break;
            case Mode.Sweep: Sweep(); break;
            case Mode.Approach: Approach(); break;
            case Mode.Ritual: Ritual(); break;
            case Mode.Behold: Behold(); break;
            // Roam, Investigate and Leave all run through Hunt.
            default: Hunt(); break;
        }

        bool fighting = mode is Mode.Spot or Mode.Chase or Mode.Recover or Mode.DrainWind or Mode.Drain
            or Mode.DrainEnd or Mode.Bolt or Mode.Sweep;
        // lockedOn needs a fighting mode and a live target; clients read it through
        // OnPhotonSerializeView.
        lockedOn = fighting && target && !target.isDisabled;
        bool behold = mode is Mode.Approach or Mode.Ritual or Mode.Behold;
        looking = behold || lockedOn;
        // What he looks at, in order: the head while waiting in Behold, then the ritual spot
        // during a raise, then the target's eyes when locked on. The zero vector is never used,
        // because looking is false in that case.
        lookAt = mode == Mode.Behold && raising?.Head ? raising.Head.physGrabObject.centerPoint
               : mode is Mode.Approach or Mode.Ritual or Mode.Behold ? RitualSpot + Vector3.up * 0.3f
               : looking ? PlayerEyes(target)
               : Vector3.zero;
        body.LookAt = looking ? lookAt : null;
        Turn();
        Idle();
    }

    /// <summary>
    /// The idle timer is reset every time it comes due, fighting or not, but a line is said only in
    /// the wandering modes; IdleSeconds 20 gives 15 to 25 s, and any setting under 5 counts as 5.
    /// </summary>
    void Idle()
    {
        if (Time.time < nextIdle) return;
        nextIdle = Time.time + Mathf.Max(5f, Plugin.IdleSeconds.Value) * UnityEngine.Random.Range(0.75f, 1.25f);
        if (mode is Mode.Roam or Mode.Investigate or Mode.Search or Mode.Leave) Say(Line.Idle);
    }

    /// <summary>
    /// Wandering behaviour, in order of priority: a player in sight or a loose head, then leaving,
    /// then a heard noise, then roaming.
    /// </summary>
    void Hunt()
    {
        // A disabled target is dropped so Search does not walk back to a player who has gone.
        if (target && target.isDisabled) target = null;
        if (mode != Mode.Leave && (Notice() || Find())) return;
        // Once leaving, Leave is the only thing he does until it ends; neither players nor heads
        // interrupt it.
        if (mode == Mode.Leave || SemiFunc.EnemyForceLeave(enemy)) { Leave(); return; }

        if (noise is { } heard)
        {
            if (mode != Mode.Investigate) Enter(Mode.Investigate);
            // Investigates at 1.3 times roam speed and gives up on arrival within 2 m (1.5 plus
            // the slack in Arrived), when stuck, or after 25 s, then searches around there.
            GoTo(heard, Plugin.RoamSpeed.Value * 1.3f);
            if (Arrived(1.5f) || Stuck() || InMode > 25f) { noise = null; StartSearch(); }
        }
        else Roam();
    }

    /// <summary>Spots a player if one is in sight. Host only.</summary>
    bool Notice()
    {
        // Only the first player that sight.Look returns is taken.
        var seen = sight.Look(body.Eyes, body.transform.forward, false);
        if (seen.Count == 0) return false;

        target = seen[0];
        Seen();
        // The chase limit is counted from here, so seeing the target again does not extend it.
        chaseStarted = Time.time;
        Log($"spotted {target.playerName}, {Flat(target.transform.position - transform.position).magnitude:0} m");
        Enter(Mode.Spot);
        Stop();
        // A laugh 25% of the time, else the spotting line.
        if (UnityEngine.Random.value < 0.25f) { Send(Cue.Laugh); Say(Line.Laugh); }
        else Say(Line.Spot);
        return true;
    }

    /// <summary>Faces the player and waits a moment before going after them.</summary>
    void Spotting()
    {
        // He stands and faces the player for 1.1 s before the chase begins.
        Stop();
        if (target) Face(target.transform.position);
        if (InMode >= 1.1f) Enter(Mode.Chase);
    }

    void StartSearch()
    {
        Enter(Mode.Search);
        // Zero means the look-around has not started; Search sets the real end time the first time
        // it stands still.
        lookAroundUntil = 0f;
    }

    /// <summary>
    /// Keeps after the target. False once the chase is off (he's back in Search or lost them
    /// outright). Host only.
    /// </summary>
    bool Chasing(out bool seeing, out float distance)
    {
        // Both out values are set before any early return, so callers can read them even on false.
        seeing = false;
        distance = 0f;
        if (!target || target.isDisabled || target.deadSet) { target = null; StartSearch(); return false; }

        // During a chase he sees at 1.5 times his normal vision range.
        seeing = sight.Visible(target, body.Eyes, Plugin.VisionRange.Value * 1.5f);
        if (seeing) Seen();
        distance = Flat(target.transform.position - transform.position).magnitude;

        // A lost target is kept, so Search can still walk to where it was last seen.
        if (Time.time - lastSeenAt > Plugin.LoseSeconds.Value || Stuck())
        {
            Log($"lost {target.playerName}");
            StartSearch();
            return false;
        }
        // Past ChaseSeconds the target is dropped outright, however well he can see them.
        if (Time.time - chaseStarted > Plugin.ChaseSeconds.Value)
        {
            Log($"gave up on {target.playerName}");
            target = null;
            StartSearch();
            return false;
        }
        return true;
    }

    void Chase()
    {
        // Heads knocked loose in the last 6 s can pull him out of the chase to raise one.
        if (FindInFight()) return;
        if (!Chasing(out bool seeing, out float distance)) return;
        // He tries to attack at most twice a second, and only while he can see the target.
        if (seeing && Time.time >= nextThink)
        {
            nextThink = Time.time + 0.5f;
            if (TryAttack(distance)) return;
        }

        // Holding is made stickier once it begins: the hold range grows by 1.5 m and the blind
        // band's upper edge drops 0.4 m. With CastMax 8 he starts holding at 8 m and keeps holding
        // out to 9.5 m, so he doesn't flip between walking and standing at the edge.
        float pin = holding ? 1f : 0f;
        // The blind band is too far for the sweep and too near for a drain or bolt. With
        // SweepReach 3, DrainMin 5 and BoltMin 6, 2.4 m to 5 m is blind, and he keeps walking in
        // rather than standing.
        bool blind = distance > Plugin.SweepReach.Value * 0.8f &&
                     distance < Mathf.Min(Plugin.DrainMin.Value, Plugin.BoltMin.Value) - 0.4f * pin;
        // Tracking means seen within the last 0.4 s; only then does he chase the live position
        // rather than the last known one.
        bool tracking = Time.time - lastSeenAt < 0.4f;
        if (tracking && distance <= Plugin.CastMax.Value + 1.5f * pin && !blind)
        {
            holding = true;
            Stop();
            Face(target.transform.position);
            return;
        }
        holding = false;
        GoTo(tracking ? target.transform.position : lastSeen, Plugin.ChaseSpeed.Value);
    }

    void Recover(float seconds)
    {
        Enter(Mode.Recover);
        // recoverFor is compared with InMode, which Enter has just reset to zero.
        recoverFor = seconds;
    }

    /// <summary>
    /// He stays put facing the target until the recovery time is up, then looks for a loose head,
    /// then goes back to the chase if the target was seen within LoseSeconds, and otherwise
    /// searches.
    /// </summary>
    void Recovering()
    {
        Stop();
        if (target) Face(target.transform.position);
        if (InMode < recoverFor) return;
        if (FindInFight()) return;
        if (target && !target.isDisabled && Time.time - lastSeenAt < Plugin.LoseSeconds.Value) Enter(Mode.Chase);
        else StartSearch();
    }

    void Search()
    {
        // In Search he sees only at his normal range, not the longer chase range.
        if (target && !target.isDisabled && sight.Visible(target, body.Eyes, Plugin.VisionRange.Value))
        {
            Seen();
            Enter(Mode.Chase);
            return;
        }
        if (Notice() || Find()) return;

        // A noise drops the target and moves him to Roam, so Hunt starts the investigation on the
        // next step.
        if (noise != null) { target = null; Enter(Mode.Roam); return; }

        // With a target still known, he walks to its last seen place at 0.8 times chase speed for
        // up to 12 s, or until he arrives or is stuck.
        if (target && !Arrived(1f) && !Stuck() && InMode < 12f)
        {
            GoTo(lastSeen, Plugin.ChaseSpeed.Value * 0.8f);
            return;
        }
        Stop();
        // The look-around window is started once, the first time he stands still in this search.
        if (lookAroundUntil == 0f) lookAroundUntil = Time.time + Plugin.SearchSeconds.Value;
        // Turns the facing 45° a second, so he slowly scans the room.
        facing *= Quaternion.Euler(0f, 45f * Time.deltaTime, 0f);
        if (Time.time > lookAroundUntil) { target = null; Enter(Mode.Roam); Log("gave up looking"); }
    }

    void Roam()
    {
        if (mode != Mode.Roam) Enter(Mode.Roam);
        // The director's own idle pause: he stands still while it lasts.
        if (SemiFunc.EnemySpawnIdlePause()) { Stop(); return; }

        // A current goal is followed until he arrives within 2 m or is stuck, and only then is a
        // new point chosen.
        if (hasGoal && !Arrived(1.5f) && !Stuck()) { GoTo(goal, Plugin.RoamSpeed.Value); return; }

        // Truck points are left out, and a null list counts as empty, so he idles where he is if
        // the level has no points.
        var all = (SemiFunc.LevelPointsGetAll() ?? new List<LevelPoint>()).Where(p => p && !p.Truck).ToList();
        if (all.Count == 0) return;

        Vector3 to;
        // Every TipOffSeconds he picks at random among the 4 level points nearest the nearest
        // player, so he drifts toward players without going straight to them.
        if (Time.time >= tipOffAt)
        {
            var near = Nearest();
            if (near != null)
            {
                tipOffAt = Time.time + Plugin.TipOffSeconds.Value;
                to = all.OrderBy(p => (p.transform.position - near.transform.position).sqrMagnitude)
                        .Take(4).OrderBy(_ => UnityEngine.Random.value)
                        .First().transform.position;
                Log($"drifting toward {near.playerName}'s area");
            }
            else to = all[UnityEngine.Random.Range(0, all.Count)].transform.position;
        }
        else to = all[UnityEngine.Random.Range(0, all.Count)].transform.position;
        // Clearing hasGoal makes GoTo take the new point even when it is within 0.5 m of the old
        // goal.
        hasGoal = false;
        GoTo(to, Plugin.RoamSpeed.Value);
    }

    /// <summary>Walks off to a far part of the level. Host only.</summary>
    void Leave()
    {
        if (mode != Mode.Leave)
        {
            // 30-50 m from the players, or else as far from them as there is.
            var point = SemiFunc.LevelPointGetPlayerDistance(transform.position, 30f, 50f, false)
                     ?? SemiFunc.LevelPointGetFurthestFromPlayer(transform.position, 5f);
            // If neither point is found he just roams, and Mode.Leave is never entered.
            if (!point) { Roam(); return; }

            Enter(Mode.Leave);
            noise = null;
            leaveUntil = Time.time + 25f;
            // Tells the game he has started leaving, so its leave handling knows.
            SemiFunc.EnemyLeaveStart(enemy);
            GoTo(point.transform.position, Plugin.RoamSpeed.Value * 1.4f);
            Log("leaving");
        }
        else
        {
            // Keeps to the goal that GoTo stored on entry, and stops leaving on arrival, when
            // stuck, or after 25 s.
            GoTo(goal, Plugin.RoamSpeed.Value * 1.4f);
            if (Arrived(1.5f) || Stuck() || Time.time > leaveUntil) Enter(Mode.Roam);
        }
    }

    void Seen()
    {
        lastSeen = target.transform.position;
        lastSeenAt = Time.time;
    }

    /// <summary>Host only.</summary>
    internal void Damage(PlayerAvatar p, int damage)
    {
        // Does nothing for a missing, disabled or dead player, or for damage of zero or less.
        if (!p || p.isDisabled || p.deadSet || damage <= 0) return;
        // The damage is credited to this enemy's index, which is what lets PlayerDied trace a kill
        // back to him.
        int source = SemiFunc.EnemyGetIndex(enemy);
        // The player on this machine is hurt through Hurt; every other player through HurtOther.
        if (p.isLocal) p.playerHealth.Hurt(damage, false, source, false);
        else p.playerHealth.HurtOther(damage, Vector3.zero, false, source, false);
    }

    /// <summary>Sends the target tumbling (host only). The game may clear the timer while they tumble.</summary>
    static void Knock(PlayerAvatar p, Vector3 force, float seconds)
    {
        // A time of zero or less skips the whole knock, not only the timer.
        if (!p.tumble || p.isDisabled || seconds <= 0) return;
        p.tumble.TumbleRequest(true, false);
        p.tumble.TumbleForce(force);
        // Torque about the player's left axis pitches them over backwards.
        p.tumble.TumbleTorque(-p.transform.right * 20f);
        p.tumble.TumbleOverrideTime(seconds);
    }

    bool Reaches(Vector3 from, PlayerAvatar p) => sight.Reaches(from, p);

    /// <summary>Level geometry only; his own body and players don't block.</summary>
    bool Clear(Vector3 from, Vector3 to)
    {
        // Only the Default layer counts, and a hit on his own rigidbody, on anything Sight.Owner
        // accepts, or on an object tagged Player is passed over; any other hit on the line blocks
        // it.
        var mask = LayerMask.GetMask("Default");
        foreach (var hit in Physics.RaycastAll(from, to - from, Vector3.Distance(from, to), mask, QueryTriggerInteraction.Ignore))
            if (!Mine(hit.transform) && !Sight.Owner(hit.transform) && !hit.transform.CompareTag("Player")) return false;
        return true;
    }

    bool Mine(Transform t)
    {
        // True only for colliders under an EnemyRigidbody that belongs to this enemy.
        var rb = t.GetComponentInParent<EnemyRigidbody>();
        return rb != null && rb.enemy == enemy;
    }

    /// <summary>
    /// Returns null when World.Targets is empty.
    /// </summary>
    PlayerAvatar Nearest() => World.Targets().OrderBy(p => (p.transform.position - transform.position).sqrMagnitude).FirstOrDefault();

    void GoTo(Vector3 destination, float moveSpeed)
    {
        // speed feeds Stuck and Turn, so it is updated even when the goal is not.
        speed = moveSpeed;
        // The goal changes only when the new destination is more than 0.5 m away on the flat, so a
        // moving target doesn't restart the stall timer every frame.
        if (!hasGoal || Flat(goal - destination).magnitude > 0.5f)
        {
            goal = destination;
            hasGoal = true;
            // The stall timer is zeroed for a new goal, so Stuck does not fire on a stall from the
            // previous one.
            enemy.Rigidbody.notMovingTimer = 0f;
        }
        // The stored goal, not the new destination, is sent to the agent, so within 0.5 m the path
        // keeps its old end.
        enemy.NavMeshAgent.SetDestination(goal);
        enemy.NavMeshAgent.OverrideAgent(speed, enemy.NavMeshAgent.DefaultAcceleration, 0.2f);
    }

    void Stop()
    {
        speed = 0f;
        // speed is set to zero as well, so Stuck can't fire and Turn treats a searching stop as
        // planted.
        enemy.NavMeshAgent.ResetPath();
    }

    /// <summary>
    /// The check allows 0.5 m on top of the given distance; Arrived(1.5f) is true under 2 m.
    /// </summary>
    bool Arrived(float within) => hasGoal && Flat(transform.position - goal).magnitude < within + 0.5f;

    /// <summary>
    /// Stuck needs a goal, a speed over 0.5 and more than 3 s without moving, so standing still on
    /// purpose never counts.
    /// </summary>
    bool Stuck() => hasGoal && speed > 0.5f && enemy.Rigidbody.notMovingTimer > 3f;

    void Face(Vector3 point)
    {
        Vector3 to = Flat(point - transform.position);
        // A point almost on top of him leaves facing unchanged, as LookRotation on a near-zero
        // vector would be meaningless.
        if (to.sqrMagnitude > 0.01f) facing = Quaternion.LookRotation(to);
    }

    void Turn()
    {
        // In moving modes he faces the way he walks once his flat speed passes 0.2 m/s; planted
        // modes keep the facing that their handler set.
        Vector3 velocity = Flat(enemy.NavMeshAgent.AgentVelocity);
        bool planted = mode is Mode.Appear or Mode.Spot or Mode.Recover
            or Mode.DrainWind or Mode.Drain or Mode.DrainEnd or Mode.Bolt or Mode.Sweep
            or Mode.Ritual or Mode.Behold
            || (mode == Mode.Search && speed <= 0f);
        if (!planted && velocity.sqrMagnitude > 0.04f) facing = Quaternion.LookRotation(velocity);
        else if (mode == Mode.Chase && target) Face(target.transform.position);
        // He turns at 200° a second, or 120° while draining, toward facing.
        transform.rotation = Quaternion.RotateTowards(transform.rotation, facing,
            (mode == Mode.Drain ? 120f : 200f) * Time.deltaTime);
    }

    void Say(Line line)
    {
        // A negative index from Body.Pick means no line, and nothing is said or sent.
        int index = Body.Pick(line);
        if (index < 0) return;
        // In multiplayer RpcTarget.All reaches the host too, so every machine plays the line
        // through SayRPC; alone he plays it straight on the Body.
        if (SemiFunc.IsMultiplayer()) view.RPC(nameof(SayRPC), RpcTarget.All, (byte)line, (byte)index);
        else body.Say(line, index);
    }

    void Send(Cue cue, float value = 0f)
    {
        // The same RPC-or-direct split as Say, for animation cues.
        if (SemiFunc.IsMultiplayer()) view.RPC(nameof(CueRPC), RpcTarget.All, (byte)cue, value);
        else body.Play(cue, value);
    }

    void SendDrain(PlayerAvatar p, DrainPhase phase, float seconds)
    {
        if (SemiFunc.IsMultiplayer())
            view.RPC(nameof(DrainRPC), RpcTarget.All, p ? p.photonView.ViewID : -1, (byte)phase, seconds, Slow);
        else PlayDrain(p, phase, seconds, Slow);
    }

    /// <summary>
    /// Slow is kept between 0.1 and 1.
    /// </summary>
    static float Slow => Mathf.Clamp(Plugin.DrainSlow.Value, 0.1f, 1f);

    void PlayDrain(PlayerAvatar p, DrainPhase phase, float seconds, float slow)
    {
        switch (phase)
        {
            // Off has no cue of its own; it only sets the drain state.
            case DrainPhase.WindUp: body.Play(Cue.DrainStart, seconds); break;
            case DrainPhase.Hold: body.Play(Cue.DrainHold, seconds); break;
            case DrainPhase.Release: body.Play(Cue.DrainEnd, seconds); break;
        }
        // The drain state is set for every phase, Off included, so clients end it as well.
        body.Drain.Set(p, phase, seconds, slow);
    }

    void SendHit(PlayerAvatar p, Vector3 point, bool staff)
    {
        // -1 again stands for no player, and HitRPC turns it back into null.
        if (SemiFunc.IsMultiplayer()) view.RPC(nameof(HitRPC), RpcTarget.All, p ? p.photonView.ViewID : -1, point, staff);
        else body.Hit(point, p, staff);
    }

    void SendBolt(Vector3 origin, Vector3 dir, PlayerAvatar p)
    {
        int viewId = view ? view.ViewID : 0;
        // ++ binds tighter than %, so this is the view id times 1000 plus the bolt count mod 1000;
        // the third bolt of view 1005 gets 1005003, and ids repeat after 1000 bolts.
        int id = viewId * 1000 + ++boltCount % 1000;
        // A bolt speed under 1 is raised to 1, and a negative turn to 0.
        float boltSpeed = Mathf.Max(1f, Plugin.BoltSpeed.Value);
        float turn = Mathf.Max(0f, Plugin.BoltTurn.Value);
        if (SemiFunc.IsMultiplayer())
            view.RPC(nameof(BoltRPC), RpcTarget.All, id, origin, dir, p ? p.photonView.ViewID : -1, boltSpeed, turn);
        else Bolt.Fire(this, transform.parent, id, origin, dir, p, boltSpeed, turn);
    }

    /// <summary>A bolt ended. Host only, like the damage.</summary>
    internal void SendBurst(int id, Vector3 at, Vector3 normal)
    {
        // The same id as at launch, so Bolt.Burst can tell which bolt ended.
        if (SemiFunc.IsMultiplayer()) view.RPC(nameof(BurstRPC), RpcTarget.All, id, at, normal);
        else Bolt.Burst(id, at, normal);
    }

    void SendFx(Effect kind, Vector3 at, Vector3 dir)
    {
        // Effect kinds go over the wire as bytes, and FxRPC casts them back.
        if (SemiFunc.IsMultiplayer()) view.RPC(nameof(FxRPC), RpcTarget.All, (byte)kind, at, dir);
        else PlayFx(kind, at, dir);
    }

    /// <summary>Whatever a body needs drawing or playing beyond its state (see <see cref="Effect"/>).</summary>
    void PlayFx(Effect kind, Vector3 at, Vector3 dir)
    {
        switch (kind)
        {
            // Appear plays on the Body; the two others are drawn at the point with a burst and,
            // for Shove, a shake, or for Loose, a flash and a sound.
            case Effect.Appear: body.Appear(at); break;
            case Effect.Shove: Fx.Burst(at, dir, 25, 3f, Fx.Void, Fx.VoidDeep, 0.2f, 0.05f, 0.8f); Fx.Shake(at, 3f, 8f, 0.3f); break;
            case Effect.Loose:
                Fx.Flash(at, 0.6f, 1.5f, 0.3f, Fx.Fel);
                Fx.Burst(at, dir, 18, 2f, Fx.Fel, Color.Lerp(Fx.Fel, Color.white, 0.5f), 0.2f, 0.05f, 0.6f);
                Sfx.At(at, "fx_drain_end", Plugin.AttackVolume.Value * 0.7f, 14f, 1.4f);
                break;
        }
    }

    [PunRPC]
    void CueRPC(byte cue, float value, PhotonMessageInfo info = default)
    {
        // Every RPC below acts only when SemiFunc.MasterOnlyRPC(info) returns true.
        if (SemiFunc.MasterOnlyRPC(info)) body.Play((Cue)cue, value);
    }

    [PunRPC]
    void SayRPC(byte line, byte index, PhotonMessageInfo info = default)
    {
        if (SemiFunc.MasterOnlyRPC(info)) body.Say((Line)line, index);
    }

    [PunRPC]
    void DrainRPC(int player, byte phase, float seconds, float slow, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        // Turns the -1 sent for no player back into null before the phase is played.
        PlayDrain(player >= 0 ? SemiFunc.PlayerAvatarGetFromPhotonID(player) : null, (DrainPhase)phase, seconds, slow);
    }

    [PunRPC]
    void HitRPC(int player, Vector3 point, bool staff, PhotonMessageInfo info = default)
    {
        if (SemiFunc.MasterOnlyRPC(info)) body.Hit(point, player >= 0 ? SemiFunc.PlayerAvatarGetFromPhotonID(player) : null, staff);
    }

    [PunRPC]
    void BoltRPC(int id, Vector3 origin, Vector3 dir, int player, float boltSpeed, float turn, PhotonMessageInfo info = default)
    {
        // Every client launches its own bolt with the same id, origin, direction, speed and turn,
        // and a null target when -1 was sent.
        if (SemiFunc.MasterOnlyRPC(info))
            Bolt.Fire(this, transform.parent, id, origin, dir,
                      player >= 0 ? SemiFunc.PlayerAvatarGetFromPhotonID(player) : null, boltSpeed, turn);
    }

    [PunRPC]
    void BurstRPC(int id, Vector3 at, Vector3 normal, PhotonMessageInfo info = default)
    {
        if (SemiFunc.MasterOnlyRPC(info)) Bolt.Burst(id, at, normal);
    }

    [PunRPC]
    void FxRPC(byte kind, Vector3 at, Vector3 dir, PhotonMessageInfo info = default)
    {
        if (SemiFunc.MasterOnlyRPC(info)) PlayFx((Effect)kind, at, dir);
    }

    // The ritual's look and sound, on everyone (RpcTarget.All includes the host, like Cue).
    [PunRPC]
    void RiteRPC(Vector3 spot, float seconds, byte line, PhotonMessageInfo info = default)
    {
        // 255 is the byte sent for no line and becomes -1 again here, matching what BeginRitual
        // passes when alone.
        if (SemiFunc.MasterOnlyRPC(info))
            body.Ritual(spot, seconds, line == 255 ? -1 : line);
    }

    [PunRPC]
    void RiteBreakRPC(PhotonMessageInfo info = default)
    {
        if (SemiFunc.MasterOnlyRPC(info)) body.RiteBroken();
    }

    [PunRPC]
    void RaiseRPC(int thrallView, int player, int colour, Vector3 spot, PhotonMessageInfo info = default)
    {
        // Sent only to Others: the host has already bound the thrall in RiseNow.
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        // The thrall's own instance on this client.
        var thrall = PhotonView.Find(thrallView) is { } v ? v.GetComponentInChildren<Thrall>(true) : null;
        var who = player >= 0 ? SemiFunc.PlayerAvatarGetFromPhotonID(player) : null;
        if (thrall) thrall.Raised(who, colour, spot);
        else Plugin.Log.LogWarning($"raise: no thrall with view {thrallView} here");
    }

    /// <summary>
    /// The host writes five values and clients read them back in the same order; the write and read
    /// lists must stay in step.
    /// </summary>
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        if (stream.IsWriting)
        {
            stream.SendNext((byte)mode);
            stream.SendNext(looking);
            stream.SendNext(lookAt);
            stream.SendNext(lockedOn);
            stream.SendNext(healthShare);
        }
        else if (SemiFunc.MasterOnlyRPC(info))
        {
            mode = (Mode)(byte)stream.ReceiveNext();
            looking = (bool)stream.ReceiveNext();
            lookAt = (Vector3)stream.ReceiveNext();
            lockedOn = (bool)stream.ReceiveNext();
            healthShare = (byte)stream.ReceiveNext();
        }
    }

    // The actions behind the debug keys. All host only.

    internal static void DebugSpawn(Vector3 spot, Quaternion facing)
    {
        // Only the first shell is used; debugPending is true when this call will bring about a
        // spawn, so OnSpawn logs it as debug.
        var existing = Shell.All().FirstOrDefault();
        debugPending = !existing || !existing.Spawned;
        if (!existing)
        {
            var spawned = REPOLib.Modules.Enemies.SpawnEnemy(Shell.Setup, spot, facing, false);
            Plugin.Log.LogInfo(spawned?.Count > 0 ? $"debug: spawned at {spot}" : "debug: spawn failed");
        }
        else
        {
            // An existing shell is spawned if needed and then teleported, so the key also moves
            // one already walking.
            if (!existing.Spawned) existing.Spawn();
            existing.Enemy.EnemyTeleported(spot);
            Plugin.Log.LogInfo($"debug: moved to {spot}");
        }
    }

    internal static void DebugDespawn()
    {
        // Each spawned shell gets the same teardown as a despawn in Think, before its parent is
        // despawned.
        foreach (var p in Shell.All().Where(p => p.Spawned))
        {
            var brain = p.GetComponentInChildren<Brain>();
            if (brain)
            {
                brain.EndDrain(false);
                brain.AbortRaising("the debug key");
                brain.CrumbleThralls("the debug key");
            }
            p.Despawn();
            Plugin.Log.LogInfo("debug: despawned");
        }
    }

    internal static void DebugStun()
    {
        foreach (var brain in Shell.Living())
            if (brain.enemy.HasStateStunned)
            {
                // A 4 s stun, through the enemy's own stun state.
                brain.enemy.StateStunned.Set(4f);
                Plugin.Log.LogInfo("debug: stunned");
            }
    }

    internal static void DebugKill()
    {
        foreach (var brain in Shell.Living())
            if (brain.enemy.HasHealth)
            {
                // One point more than his current health, so the hit is enough to kill.
                brain.enemy.Health.Hurt(brain.enemy.Health.healthCurrent + 1, Vector3.up); // a little over
                Plugin.Log.LogInfo("debug: killed");
            }
    }

    /// <summary>Casts the next attack on whoever is nearest. Host only.</summary>
    internal static void DebugAttack(Attack? which = null)
    {
        foreach (var brain in Shell.Living())
        {
            // A brain that is stunned, appearing, mid-attack or busy with a raise is skipped and
            // logged as busy.
            if (brain.enemy.IsStunned() || brain.mode is Mode.Appear or Mode.DrainWind or Mode.Drain or Mode.DrainEnd
                or Mode.Bolt or Mode.Sweep or Mode.Approach or Mode.Ritual or Mode.Behold)
            {
                Plugin.Log.LogInfo($"debug: busy ({brain.mode})");
                continue;
            }
            // The nearest player becomes the target and is marked as just seen, so the chase that
            // follows the attack doesn't lose them at once.
            brain.target = brain.Nearest();
            if (!brain.target) continue;
            brain.Seen();
            brain.chaseStarted = Time.time;

            // With no attack given, the next one in the cycle is used, and the cycle steps
            // forward, wrapping to value 0 after Attack.Sweep.
            var attack = which ?? brain.nextForced;
            if (which == null) brain.nextForced = (Attack)(((byte)attack + 1) % (byte)(Attack.Sweep + 1));
            bool started = brain.Use(attack, true);
            Plugin.Log.LogInfo($"debug: {attack} on {brain.target.playerName}{(started ? "" : " (couldn't)")}");
        }
    }

    void Log(string text) => Plugin.Debug($"necromancer #{body.Id}: {text}");

    internal static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);

    internal static Vector3 Chest(PlayerAvatar player)
    {
        // A tumbling player's body is the tumble object, so that is used instead of an offset from
        // their feet.
        if (player.isTumbling && player.tumble) return player.tumble.transform.position;
        // Otherwise the chest is 1 m up, 0.6 m when crouching and 0.3 m when crawling.
        return player.transform.position + Vector3.up *
            (player.isCrawling ? 0.3f : player.isCrouching ? 0.6f : 1f);
    }

    internal static Vector3 PlayerEyes(PlayerAvatar player)
    {
        if (player.PlayerVisionTarget && player.PlayerVisionTarget.VisionTransform)
            return player.PlayerVisionTarget.VisionTransform.position;
        // Without a vision target the eyes are taken as 1.5 m above the feet.
        return player.transform.position + Vector3.up * 1.5f;
    }

    /// <summary>While a fight's on, keeps looking for heads this often (see <see cref="lookUntil"/>).</summary>
    bool FindInFight() => Time.time < lookUntil && Find();

    /// <summary>Looks for a loose head to raise from. Host only.</summary>
    bool Find()
    {
        // No search while a raise is running or owed, when the thrall setup is missing, or within
        // 0.5 s of the last search.
        if (!Plugin.FindHeads.Value || Time.time < nextFind || raising != null || owed.Count > 0 || !Shell.ThrallSetup) return false;
        nextFind = Time.time + 0.5f;
        // Keeping counts owed and rising bodies too, and a MaxThralls of 0 turns head raising off.
        if (Keeping >= Mathf.Max(0, Plugin.MaxThralls.Value)) return false;
        var all = SemiFunc.PlayerGetList();
        if (all == null) return false;

        Vector3 eyes = body.Eyes;
        PlayerAvatar found = null;
        PlayerDeathHead head = null;
        // best starts at the range limit (at least 1 m), so only heads within it qualify, and it
        // shrinks to the closest one found.
        float best = Mathf.Max(1f, Plugin.FindRange.Value);
        foreach (var p in all)
        {
            if (!Heads.Free(p, out var h)) continue;
            Vector3 at = h.physGrabObject.centerPoint;
            float far = Vector3.Distance(eyes, at);
            // A head needs a clear line from his eyes and must not be claimed by any living
            // necromancer.
            if (far <= best && Clear(eyes, at) && !Taken(p))
            {
                best = far;
                found = p;
                head = h;
            }
        }
        // Even with a head found, StartPortal can fail, and then Find returns false so the handler
        // calling it carries on.
        return head && StartPortal(found, head, head.physGrabObject.centerPoint, false);
    }

    /// <summary>
    /// Knocks any head out of <paramref name="p"/>'s hands: he lets go of it, the head is thrown
    /// clear, and the search for heads is on again. Host only.
    /// </summary>
    internal void ShakeLoose(PlayerAvatar p, Vector3 from)
    {
        // Every player's death head is checked, and each one this grabber holds is let go and
        // thrown.
        if (!Plugin.KnockLoose.Value || !p || !p.physGrabber) return;
        var grabber = p.physGrabber;
        var all = SemiFunc.PlayerGetList();
        if (all == null) return;
        foreach (var player in all)
        {
            var head = player ? player.playerDeathHead : null;
            if (!head || !head.triggered || !head.physGrabObject || !head.physGrabObject.playerGrabbing.Contains(grabber)) continue;

            // In multiplayer the release goes to all clients through the grabber's own RPC; alone
            // it is released directly.
            if (SemiFunc.IsMultiplayer()) grabber.photonView.RPC("ReleaseObjectRPC", RpcTarget.All, false, 1f, head.photonView.ViewID);
            else grabber.ReleaseObject(head.photonView.ViewID, 1f);
            Heads.Loosed(head, grabber);
            // Clearing nextFind lets the next Find run at once, and lookUntil opens 6 s of head
            // searching during a fight.
            nextFind = 0f;
            lookUntil = Time.time + 6f;

            // The head is thrown away from the blow's origin on the flat, or along the holder's
            // forward if the two coincide, plus 0.6 up, at 3 times that vector.
            Vector3 back = Flat(head.physGrabObject.centerPoint - from);
            Vector3 away = (back.sqrMagnitude > 0.01f ? back.normalized : Flat(p.transform.forward).normalized) + Vector3.up * 0.6f;
            World.Jolt(head, grabber, away * 3f);
            SendFx(Effect.Loose, head.physGrabObject.centerPoint, away);
            Log($"knocked {player.playerName}'s head out of {p.playerName}'s hands");
        }
    }

    /// <summary>Someone's head already started raising (or is waiting to be taken to). One head, one thrall.</summary>
    static bool Taken(PlayerAvatar p)
    {
        // Checks every living necromancer, so two can't claim the same player's head.
        foreach (var brain in Shell.Living())
        {
            if (brain.raising?.Player == p) return true;
            if (brain.owed.Exists(r => r.Player == p)) return true;
        }
        return false;
    }

    /// <summary>
    /// Claims a loose head: keeps a thrall ready, stands by the head, then opens a portal for it.
    /// Host only.
    /// </summary>
    bool StartPortal(PlayerAvatar who, PlayerDeathHead head, Vector3 toward, bool debug)
    {
        // With no room for a portal the head is put on a 10 s cool-down, so Find doesn't pick it
        // again at once.
        if (!PlacePortal(toward, out var spot, out var facing))
        {
            // No room here; leave this head be for a while.
            Log("no clear space beside him for a portal" + (who ? $" for {who.playerName}" : ""));
            Heads.Cool(head, 10f);
            return false;
        }
        // A failed reserve returns false without cooling the head, so it can be tried again after
        // the 0.5 s search interval.
        reserved = Thrall.Reserve(this, spot);
        if (!reserved) return false;

        // Portal marks this as a head raise, so Ritual keeps checking the head and RiseNow uses
        // the portal spot and facing.
        raising = new Raise { Player = who, Spot = spot, Colour = ColourOf(who), Debug = debug, Portal = true, Head = head, Facing = facing };
        risen = false;
        // Any drain is cut off without its release, since the vigil takes over at once.
        EndDrain(false);
        Stop();
        Send(Cue.Idle); // the vigil pose while he waits
        Enter(Mode.Behold);
        Face(toward);
        // 35% a laugh, 35% a gloat, and 30% silence.
        float chance = UnityEngine.Random.value;
        if (chance < 0.35f) { Send(Cue.Laugh); Say(Line.Laugh); }
        else if (chance < 0.7f) Say(Line.Gloat);
        Log($"found {(who ? who.playerName : "a")}'s head {Flat(toward - transform.position).magnitude:0.0} m off{(debug ? " (debug)" : "")}; portal at {spot}, facing {facing}");
        return true;
    }

    /// <summary>Stands with the head and watches; if it stays free, opens the portal. Host only.</summary>
    void Behold()
    {
        // He waits 0.9 s facing the head; if it stops being free (debug portals skip this check)
        // the raise is dropped, and otherwise the ritual starts.
        Stop();
        if (raising == null) { Enter(Mode.Roam); return; }
        if (raising.Head) Face(raising.Head.physGrabObject.centerPoint);

        if (!raising.Debug && !Heads.Free(raising.Player, out _)) { Log("the head was taken before he began"); DropRaise(); return; }
        if (InMode >= 0.9f) BeginRitual();
    }

    /// <summary>
    /// A floor he can stand on, on the navmesh and within reach, with room for a player and a line
    /// of sight from his eyes. Host only.
    /// </summary>
    bool PlacePortal(Vector3 toward, out Vector3 floor, out Vector3 facing)
    {
        // Up to 27 candidates are tried, at each distance in turn (PortalDistance, then 0.5 m
        // further, then 0.5 m nearer), over the angles in order, and the first spot that passes
        // every check is taken.
        Vector3 from = transform.position;
        Vector3 bearing = Flat(toward - from);
        Vector3 direction = bearing.sqrMagnitude > 0.01f ? bearing.normalized : Flat(transform.forward).normalized;
        float distance = Mathf.Max(1f, Plugin.PortalDistance.Value);
        foreach (float step in PortalSteps)
            foreach (float turn in PortalAngles)
            {
                Vector3 want = from + Quaternion.Euler(0f, turn, 0f) * direction * (distance + step);
                // A candidate has to lie on the navmesh within 0.6 m, be at most 1 m above or
                // below his feet, have room for a standing player, be in view from his eyes, and
                // be reachable in a straight line on the navmesh.
                if (Nav.Sample(want, 0.6f, out Vector3 there) && Mathf.Abs(there.y - from.y) <= 1f
                    && Room(there, 0.45f) && Clear(body.Eyes, there + Vector3.up * 0.4f)
                    && Nav.Straight(from, there, out _))
                {
                    Vector3 to = Flat(toward - there);
                    floor = there;
                    // The portal faces the head when the head is over 0.5 m from the spot, else
                    // away from him.
                    facing = to.sqrMagnitude > 0.25f ? to.normalized : Flat(there - from).normalized;
                    return true;
                }
            }
        // On failure both outputs are zero vectors, and callers must check the result.
        floor = facing = default;
        return false;
    }

    /// <summary>
    /// The angles try either side of the head first, straight at it only late, and behind him last.
    /// </summary>
    static readonly float[] PortalAngles = { 50f, -50f, 90f, -90f, 25f, -25f, 0f, 130f, -130f };
    static readonly float[] PortalSteps = { 0f, 0.5f, -0.5f };

    /// <summary>Level geometry and hinges are enough to rule a spot out.</summary>
    static bool Room(Vector3 floor, float radius)
    {
        var mask = LayerMask.GetMask("Default", "PhysGrabObjectHinge");
        // With a radius of 0.45 the capsule spans from 0.2 m to 2.1 m above the floor, so a low
        // step or the floor itself does not count.
        return !Physics.CheckCapsule(floor + Vector3.up * (radius + 0.2f), floor + Vector3.up * (2.1f - radius), radius, mask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>The portal key: a portal for the local player, with no head to watch.</summary>
    void DebugPortalNow()
    {
        var who = PlayerAvatar.instance;
        if (!who) return;
        // The limit used here is at least 1, so the key can still open a portal when MaxThralls is
        // 0.
        if (Keeping >= Mathf.Max(1, Plugin.MaxThralls.Value))
        {
            Plugin.Log.LogInfo($"debug: he already keeps {Keeping} thralls (MaxThralls)");
            return;
        }
        // Passes a null head with the debug flag set, which lets Behold and Ritual skip their head
        // checks.
        Plugin.Log.LogInfo(StartPortal(who, null, who.transform.position, true) ? "debug: portal" : "debug: no room for a portal here");
    }

    internal static void DebugPortal(Vector3 spawnAt, Vector3 near)
    {
        // The request waits in the static flag until a free brain takes it in KeepThralls; if none
        // is alive, one is spawned facing the given point.
        debugPortal = true;
        if (!Shell.Living().Any())
        {
            var toward = Flat(near - spawnAt);
            DebugSpawn(spawnAt, Quaternion.LookRotation(toward.sqrMagnitude > 0.01f ? toward : Vector3.forward));
        }
    }

    /// <summary>Where the raising happens; his own spot if there's none.</summary>
    Vector3 RitualSpot => raising == null ? transform.position : raising.Spot;


    /// <summary>A player died here; whoever killed him, raises him. Host only. -1 if the killer wasn't an enemy.</summary>
    internal static void PlayerDied(PlayerAvatar p, int enemyIndex)
    {
        // The enemy index is the one that Damage passed when the player was hurt.
        var killer = SemiFunc.EnemyGetFromIndex(enemyIndex);
        if (!killer || !p) return;

        // Through his own hand, or through one of his kin.
        var brain = killer.GetComponent<Brain>();
        bool byThrall = false;
        if (!brain)
        {
            var thrall = killer.GetComponent<Thrall>();
            if (thrall == null) return;
            if (!Plugin.ThrallKillsRaise.Value) { Plugin.Debug($"{p.playerName} was killed by a thrall; ThrallKillsRaise is off"); return; }
            // A thrall's kill is credited to its master.
            brain = thrall.Master;
            byThrall = true;
        }
        // A dead or despawned master raises nobody.
        if (!brain || !brain.Alive) return;
        brain.Killed(p, DeathSpot(p), byThrall);
    }

    /// <summary>Where the body is: the tumble around a player who died while tumbling, else his feet.</summary>
    static Vector3 DeathSpot(PlayerAvatar p)
    {
        Vector3 from = p.isTumbling && p.tumble ? p.tumble.transform.position : p.transform.position;
        // The spot is dropped to the floor from 0.2 m above the body, then snapped to the navmesh
        // within 2 m if there is mesh there.
        from = Rite.Floor(from + Vector3.up * 0.2f); // the floor under him
        return Nav.Sample(from, 2f, out var onMesh) ? onMesh : from;
    }

    /// <summary>His colour number, for painting the thrall (0 if there's none).</summary>
    static int ColourOf(PlayerAvatar p)
    {
        int[] all = p && p.playerAvatarVisuals && p.playerAvatarVisuals.playerCosmetics
            ? p.playerAvatarVisuals.playerCosmetics.colorsEquipped : null;
        const int slot = 7;
        // Reads a fixed slot of the equipped colours, and gives 0 when the list is missing, too
        // short, or the slot holds a negative value.
        return all == null || slot >= all.Length || all[slot] < 0
            ? 0 : all[slot];
    }

    /// <summary>Thralls alive, bodies owed, and the one rising now.</summary>
    int Keeping => thralls.Count(t => t && t.Alive) + owed.Count + (raising != null && !risen ? 1 : 0);

    /// <summary>His player just died to him (or, with <paramref name="byThrall"/>, through one of his thralls).</summary>
    void Killed(PlayerAvatar p, Vector3 where, bool byThrall)
    {
        Log($"killed {p.playerName}{(byThrall ? " (through a thrall)" : "")} at {where}");
        // The gloat is held back during a ritual, when his voice is busy with the chant.
        if (mode != Mode.Ritual) Say(Line.Gloat);

        // The cap is checked when the kill happens, counting the owed queue, so the queue can't
        // grow past MaxThralls.
        if (Keeping >= Mathf.Max(0, Plugin.MaxThralls.Value))
        {
            Log($"already keeps {Keeping} thralls; {p.playerName} stays dead");
            return;
        }
        if (Thrall.HasThrall(p))
        {
            Log($"{p.playerName} already walks as a thrall");
            return;
        }
        // Queued only; Think starts the raise once he is free.
        Owe(new Raise { Player = p, Spot = where, Colour = ColourOf(p) });
    }

    /// <summary>Someone to come for, as soon as he's free to (see <see cref="StartRaise"/>).</summary>
    void Owe(Raise r) => owed.Add(r);

    /// <summary>Starts on the first body owed. Host only.</summary>
    void StartRaise()
    {
        // The raise is taken off the queue before it is checked, so a body that can't be raised is
        // dropped, not retried.
        raising = owed[0];
        owed.RemoveAt(0);
        // A body whose player has been revived or has left is skipped; debug raises have no body
        // to check.
        if (!raising.Debug && (!raising.Player || !raising.Player.deadSet))
        {
            Log("the body's gone (revived, or they left)");
            raising = null;
            return;
        }
        if (!Shell.ThrallSetup)
        {
            raising = null;
            return;
        }

        // Any drain is cut off, and he strikes the vigil pose.
        EndDrain(false);
        Send(Cue.Idle); // the vigil pose while he approaches
        // Without a reserved slot nothing can rise, so the raise ends here.
        reserved = Thrall.Reserve(this, raising.Spot);
        if (!reserved)
        {
            Log("no thrall could be made");
            raising = null;
            return;
        }
        risen = false;

        // Close enough already: the ritual starts without any approach.
        if (CanCast())
        {
            BeginRitual();
            return;
        }
        Enter(Mode.Approach);
        Log($"gliding to {(raising.Player ? raising.Player.playerName : "the")}'s body");
    }

    /// <summary>Close enough to do the ritual: within the walk-up range, or in view of the spot within casting range (host only).</summary>
    bool CanCast()
    {
        // The check is made at 0.4 m above the spot, so the floor itself doesn't block the line.
        Vector3 to = raising.Spot + Vector3.up * 0.4f;
        float flat = Flat(to - transform.position).magnitude;
        // With ApproachDistance 2 and CastDistance 6: at 1.5 m he casts whatever is in the way, at
        // 5 m only with a clear line, and at 7 m not at all.
        return flat <= Mathf.Max(0.5f, Plugin.ApproachDistance.Value)
            || (flat <= Plugin.CastDistance.Value && Clear(body.Eyes, to));
    }

    /// <summary>Keep coming until close enough to cast, keeping an eye on the body. Host only.</summary>
    void Approach()
    {
        // Each frame checks that the body is still there, starts the ritual once he is in casting
        // range, and gives up after RaiseGiveUp seconds (at least 3) or when stuck.
        if (raising == null) { Enter(Mode.Roam); return; }
        if (!raising.Debug && (!raising.Player || !raising.Player.deadSet))
        {
            Log("the body was revived (or its player left) before he reached it");
            DropRaise();
            return;
        }
        // Within casting range but beyond ApproachDistance, he still walks for 0.3 s before
        // casting.
        if (CanCast() && (InMode > 0.3f || Flat(raising.Spot - transform.position).magnitude <= Plugin.ApproachDistance.Value))
        {
            BeginRitual();
            return;
        }
        GoTo(raising.Spot, Plugin.ChaseSpeed.Value);
        if (InMode > Mathf.Max(3f, Plugin.RaiseGiveUp.Value) || Stuck())
        {
            Log("couldn't reach the body");
            DropRaise();
        }
    }

    /// <summary>Starts the ritual (host only): the ground's lit, the chant (when it has a line for this wait), and he holds still.</summary>
    void BeginRitual()
    {
        // Stops him, times the rise to the ritual clip, sets the next attack after it, and sends
        // the spot, wait and chant line to every client.
        Stop();
        Enter(Mode.Ritual);
        Face(RitualSpot);
        risen = false;
        float wait = Mathf.Max(1f, Plugin.RitualSeconds.Value);
        float cast = Clips.Length("ritual", 3.5f);
        // A local that hides the speed field; playback speed is the clip length over the
        // configured wait, kept between 0.5 and 2.
        float speed = Mathf.Clamp(cast / wait, 0.5f, 2f);
        // The rise time is the clip's rise point scaled by the playback speed; with a 3.5 s clip
        // and a 7 s wait the speed is 0.5, so a rise point at 2.9 s falls at 5.8 s.
        riseAt = Clips.Event("ritual", "rise", cast * 0.83f) / speed;
        // The ritual ends when the scaled clip ends, but never sooner than 0.6 s after the rise;
        // for the example above, at max(7, 6.4) = 7 s.
        ritualEnds = Mathf.Max(cast / speed, riseAt + 0.6f);
        nextAttack = Time.time + ritualEnds + Mathf.Max(0f, Plugin.AttackGap.Value);
        // Only a line that fits before the rise is chosen, with 0.2 s spare; -1 means none.
        int line = Body.PickFitting(Line.Rise, riseAt - 0.2f);
        // Clients get the configured wait, not the scaled end time.
        if (SemiFunc.IsMultiplayer()) view.RPC(nameof(RiteRPC), RpcTarget.All, raising.Spot, wait, (byte)(line < 0 ? 255 : line));
        else body.Ritual(raising.Spot, wait, line);
        Log($"{(raising.Portal ? "portal" : "ritual")} for {(raising.Player ? raising.Player.playerName : "nobody")}, rising in {riseAt:0.0} s");
    }

    /// <summary>Holds the ritual until the thrall rises and the cast ends, then recovers. Host only.</summary>
    void Ritual()
    {
        Stop();
        if (raising == null) { Recover(0.5f); return; }
        Face(RitualSpot);

        // The body and head checks stop once the thrall has risen; a debug raise skips both.
        if (!risen && !raising.Debug && (!raising.Player || !raising.Player.deadSet))
        {
            Log("the body was revived (or its player left) before it rose");
            BreakRitual();
            return;
        }
        // A claimed head is cooled with Heads.Cool's default time before the ritual breaks.
        if (!risen && raising.Portal && !raising.Debug && !Heads.Free(raising.Player, out _))
        {
            Log("the head was taken (held, saved or claimed) before the body came through");
            Heads.Cool(raising.Head);
            BreakRitual();
            return;
        }
        // After the rise time he waits for the reserved thrall to be ready, and breaks the ritual
        // if it still isn't 3 s later.
        if (!risen && InMode >= riseAt)
        {
            if (Thrall.Ready(reserved)) RiseNow();
            else if (InMode > riseAt + 3f)
            {
                Log("the thrall never got ready");
                BreakRitual();
                return;
            }
        }
        if (risen && InMode >= ritualEnds)
        {
            // The raise is complete: the reserved slot now belongs to a living thrall, so it is
            // cleared here rather than released.
            raising = null;
            reserved = null;
            nextAttack = Mathf.Min(nextAttack, Time.time + 1.5f);
            // 35% of the time he laughs and recovers for the length of the laugh clip; otherwise
            // for 0.5 s.
            if (UnityEngine.Random.value < 0.35f)
            {
                Send(Cue.Laugh);
                Say(Line.Laugh);
                Recover(Clips.Length("laugh", 2f));
            }
            else Recover(0.5f);
        }
    }

    /// <summary>The thrall comes through (host only): at the portal, or just off the body toward him.</summary>
    void RiseNow()
    {
        // Set first, so Keeping stops counting this raise as pending before the thrall is added to
        // the list.
        risen = true;
        var thrall = reserved.GetComponentInChildren<Thrall>(true);
        Vector3 spot = raising.Portal ? raising.Spot : RiseSpot(raising.Spot);
        // Bind runs before the RPC and before Spawn, so the thrall knows its master, player and
        // spot when it appears.
        thrall.Bind(this, raising.Player, raising.Colour, raising.Debug, spot, raising.Portal ? raising.Facing : null, raising.Since);

        if (SemiFunc.IsMultiplayer())
        {
            int who = raising.Player ? raising.Player.photonView.ViewID : -1;
            view.RPC(nameof(RaiseRPC), RpcTarget.Others, reserved.photonView.ViewID, who, raising.Colour, spot);
        }
        reserved.Spawn();
        thralls.Add(thrall);
        Log($"raised {(raising.Player ? raising.Player.playerName : "a thrall")} ({thralls.Count(x => x && x.Alive)} now)");
    }

    /// <summary>Just off the body toward him, on the navmesh if there is one (host only).</summary>
    Vector3 RiseSpot(Vector3 spot)
    {
        // Steps 0.9 m from the body toward him, or along his forward if he stands on it, and snaps
        // to the navmesh within 1.5 m, else uses the body spot.
        Vector3 away = Flat(transform.position - spot);
        Vector3 want = spot + (away.sqrMagnitude > 0.01f ? away.normalized : transform.forward) * 0.9f;
        return Nav.Sample(want, 1.5f, out Vector3 floor) ? floor : spot;
    }

    /// <summary>Breaks off the ritual (host only): the thrall never comes.</summary>
    void BreakRitual()
    {
        // Every client plays the broken rite, the host included through RpcTarget.All.
        if (SemiFunc.IsMultiplayer()) view.RPC(nameof(RiteBreakRPC), RpcTarget.All);
        else body.RiteBroken();
        Log($"ritual broken{(raising?.Player ? "; " + raising.Player.playerName + " stays dead" : "")}");
        // The reserved slot goes back, so a thrall that never rose is not counted or left waiting.
        Thrall.Release(reserved);
        reserved = null;
        raising = null;
        risen = false;
        nextAttack = Mathf.Min(nextAttack, Time.time + 1.5f);
        // Sets the recovery directly rather than through Recover; unlike Enter, this leaves
        // hasGoal and holding as they were.
        mode = Mode.Recover;
        modeAt = Time.time;
        recoverFor = 0.5f;
    }

    /// <summary>Stops raising entirely (the enemy despawned): unrisen body ends, nothing is owed. Host only.</summary>
    void AbortRaising(string why)
    {
        // Mid-ritual before the rise, the clients are shown the broken rite first.
        if (mode == Mode.Ritual && !risen && raising != null) BreakRitual();
        if (raising != null || owed.Count > 0) Log($"gave up raising ({why})");
        Thrall.Release(reserved);
        reserved = null;
        raising = null;
        // The whole queue is dropped, so nobody owed before death or despawn is raised later.
        owed.Clear();
        // A raise mode is left for Roam, since without a raise Behold and Approach would only go
        // to Roam on the next step.
        if (mode is Mode.Approach or Mode.Ritual or Mode.Behold) Enter(Mode.Roam);
    }

    /// <summary>Leaving the body mid-approach or unable to get there: drop it (host only).</summary>
    void DropRaise()
    {
        // The owed queue is left alone, so the next body can still be raised.
        Thrall.Release(reserved);
        reserved = null;
        raising = null;
        risen = false;
        // Ritual mode is not changed here; callers in Ritual use BreakRitual instead.
        if (mode is Mode.Approach or Mode.Behold) Enter(Mode.Roam);
    }

    /// <summary>New level: a fresh house (host only).</summary>
    void ResetRaising()
    {
        Thrall.Release(reserved);
        reserved = null;
        raising = null;
        risen = false;
        owed.Clear();
        // Only gone or dead thralls are forgotten; any still alive stay in his house.
        thralls.RemoveAll(t => !t || !t.Alive);
    }

    /// <summary>
    /// Crumbles everyone he's raised (host only; called when he dies or despawns).
    /// </summary>
    internal void CrumbleThralls(string why)
    {
        // Each living thrall is told to crumble, and then the list is emptied whatever state they
        // were in.
        foreach (var thrall in thralls)
            if (thrall && thrall.Alive) thrall.Crumble(why);
        thralls.Clear();
    }

    /// <summary>Forgets thralls that are gone and runs a waiting debug portal or ritual (host only).</summary>
    void KeepThralls()
    {
        // A thrall still rising is kept even though it isn't alive yet, so Keeping does not drop
        // it mid-rise.
        thralls.RemoveAll(t => !t || (!t.Alive && !t.Rising));

        // Debug portals and rituals wait until this brain is not appearing, not raising and not
        // stunned; the first brain that gets there clears the shared flag.
        if (debugPortal && mode is not (Mode.Appear or Mode.Approach or Mode.Ritual or Mode.Behold) && !enemy.IsStunned())
        {
            debugPortal = false;
            DebugPortalNow();
        }
        if (debugRitual.HasValue && mode is not (Mode.Appear or Mode.Approach or Mode.Ritual or Mode.Behold) && !enemy.IsStunned())
        {
            Vector3 spot = debugRitual.Value;
            debugRitual = null;
            // Even with MaxThralls 0, one debug raise is allowed, and a request over the limit is
            // dropped, not kept waiting.
            if (Keeping >= Mathf.Max(1, Plugin.MaxThralls.Value))
            {
                Plugin.Log.LogInfo($"debug: he already keeps {Keeping} thralls (MaxThralls)");
                return;
            }
            // Queued like a real kill but marked Debug, so the body checks are skipped.
            Owe(new Raise { Player = PlayerAvatar.instance, Spot = spot, Colour = ColourOf(PlayerAvatar.instance), Debug = true });
            Plugin.Log.LogInfo($"debug: ritual at {spot}");
        }
    }

    internal static void DebugRitual(Vector3 spot, Vector3 spawnAt)
    {
        // The spot waits in the static field until a free brain takes it; if none is alive, one is
        // spawned facing the spot.
        debugRitual = spot;
        if (!Shell.Living().Any())
        {
            var toward = Flat(spot - spawnAt);
            DebugSpawn(spawnAt, Quaternion.LookRotation(toward.sqrMagnitude > 0.01f ? toward : Vector3.forward));
        }
    }

    /// <summary>Forgets everything (new level).</summary>
    internal static void ForgetDebug()
    {
        // Clears both pending debug requests, so neither carries into the next level.
        debugRitual = null;
        debugPortal = false;
    }

    /// <summary>Effects played on every client beyond the body's state.</summary>
    enum Effect : byte
    {
        /// <summary>
        /// Values travel as bytes in FxRPC and are cast back with (Effect)kind, so each member's
        /// position is what clients decode.
        /// </summary>
        Appear,
        Shove,
        Loose,
    }
}
