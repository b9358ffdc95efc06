/*
 * Tests the Necromancer's hunting and fighting: the Sight class's rule that lower poses need more
 * looks in a row, and its limits at walls and range; his spotting, chasing, holding still in
 * casting range, losing and giving up on a player; Drain Life's timing, damage, healing, slow and
 * the things that break it; the void bolt, the sweep, his cries of pain, stun, death and return;
 * and a player's death by his hand. Spells are forced with Brain.DebugAttack, and results are read
 * from log lines, health, positions, modes and the PhotonNetwork.Sent record. Config values a test
 * changes are put back in a finally.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace CysaVel.Tests;

public class HuntTests
{
    // ---- sight
    static int LooksUntilNoticed(PlayerAvatar p, Vector3 eyes, Vector3 forward, int most = 30)
    {
        // Each call builds its own Sight, so the look count starts at zero; the range delegate
        // reads VisionRange on every look.
        var sight = new Sight(new GameObject("eyes").transform, () => Plugin.VisionRange.Value);
        for (int looks = 0; looks < most;)
        {
            // Every look follows a 0.25 s frame; the result is the 1-based number of the look that
            // first sees p, or -1 after most looks.
            Engine.Frame(0.25f);
            looks++;
            if (sight.Look(eyes, forward).Contains(p)) return looks;
        }
        return -1;
    }

    [Fact]
    public void SightNeedsMoreLooksTheLowerThePlayer()
    {
        var ann = Game.Level();
        // With him despawned, only the Sight built here is looking.
        Host.Necromancer().Despawn();
        Vector3 eyes = new(16f, 1.88f, 6f);
        Host.Place(ann, 24f, 6f);
        // noticed on the look after 4, 10 or 20 looks in a row
        Assert.Equal(5, LooksUntilNoticed(ann, eyes, Vector3.right));
        Host.Pose(ann, "crouch");
        Assert.Equal(11, LooksUntilNoticed(ann, eyes, Vector3.right));
        Host.Pose(ann, "crawl");
        Assert.Equal(21, LooksUntilNoticed(ann, eyes, Vector3.right));
        Host.Pose(ann, "stand");
        Host.Place(ann, 17.5f, 6f);
        // At 1.5 m she is seen on the very first look, so the look count does not hold that close.
        Assert.Equal(1, LooksUntilNoticed(ann, eyes, Vector3.right));
    }

    [Fact]
    public void SightStopsAtWallsAndAtItsRange()
    {
        var ann = Game.Level();
        Host.Necromancer().Despawn();
        Host.Place(ann, 16f, 16f);   // the north room, behind the wall at z = 12
        // Eight looks is past the five a standing player needs at 8 m in the open, so -1 here
        // comes from the wall.
        Assert.Equal(-1, LooksUntilNoticed(ann, new Vector3(16f, 1.88f, 6f), Vector3.forward, 8));
        Host.Place(ann, 44f, 6f);    // straight through both doors, 28 m off
        Assert.Equal(-1, LooksUntilNoticed(ann, new Vector3(16f, 1.88f, 6f), Vector3.right, 8));
    }

    [Fact]
    public void HeSpotsChasesAndLosesAPlayer()
    {
        var ann = Game.Level();
        Necro.Put(16f, 6f, Vector3.right);
        Host.Place(ann, 29f, 6f);
        Assert.True(Game.RunUntil(() => Game.Logged("spotted Ann, 12 m"), 2f));
        Assert.Equal(Mode.Spot, Necro.Mode);
        // Spot mode comes first, then Chase within 2 s.
        Assert.True(Game.RunUntil(() => Necro.Mode == Mode.Chase, 2f));
        Host.Place(ann, 36f, 6f);    // beyond his spells' reach: he glides after her
        Host.Run(0.2f);
        Vector3 from = Necro.Position;
        Host.Run(1f);
        float moved = Vector3.Distance(from, Necro.Position);
        // One second of gliding must cover at least 1.5 m and at most one second at chase speed,
        // plus 0.05 m of slack.
        Assert.InRange(moved, 1.5f, Plugin.ChaseSpeed.Value + 0.05f);
        // within casting range he holds still
        Host.Place(ann, Necro.Position.x + 9f, 6f);
        Host.Run(0.3f);
        from = Necro.Position;
        Host.Run(1f);
        Assert.True(Vector3.Distance(from, Necro.Position) < 0.2f);
        Host.Place(ann, 46f, 2f);    // out of sight, round the corner of the east room
        // Losing her takes up to the configured lose time plus 3 s of slack, and leaves him
        // searching.
        Assert.True(Game.RunUntil(() => Game.Logged("lost Ann"), Plugin.LoseSeconds.Value + 3f));
        Assert.Equal(Mode.Search, Necro.Mode);
    }

    [Fact]
    public void HeGivesUpAfterChaseSeconds()
    {
        var ann = Game.Level();
        // With the chase capped at 2 s, giving up must come within 12 s; the finally sets the cap
        // back to 40.
        Plugin.ChaseSeconds.Value = 2f;
        try
        {
            Necro.Put(16f, 6f, Vector3.right);
            Host.Place(ann, 29f, 6f);
            Assert.True(Game.RunUntil(() => Game.Logged("gave up on Ann"), 12f));
        }
        finally { Plugin.ChaseSeconds.Value = 40f; }
    }

    // ---- Drain Life
    static void DrainAtAnn(PlayerAvatar ann)
    {
        // Ann is 8 m straight ahead of him when the drain is forced.
        Necro.Put(16f, 6f, Vector3.right);
        Host.Place(ann, 24f, 6f);
        Brain.DebugAttack(Attack.Drain);
    }

    [Fact]
    public void DrainLifeHoldsHurtsHealsSlowsAndCoolsDown()
    {
        var ann = Game.Level();
        // Starting him at 150 health leaves room to see the heal.
        Necro.Parent.Enemy.Health.healthCurrent = 150;
        DrainAtAnn(ann);
        // The cast is logged at once, before any frame runs.
        Assert.True(Game.Logged("Drain at Ann"));
        Host.Run(Plugin.DrainWindUp.Value + 0.05f);
        Assert.True(Game.Logged("draining Ann"));
        Host.Run(2f);
        Assert.InRange(ann.playerHealth.health, 100 - 16, 100 - 12);
        // After 2 s her loss and his gain both fall within 12 to 16 points, so he heals what he
        // drains, about 6 to 8 points a second.
        Assert.InRange(Necro.Parent.Enemy.Health.healthCurrent, 150 + 12, 150 + 16);
        Assert.Equal(Plugin.DrainSlow.Value, PlayerController.instance.speedMultiplier);
        Assert.NotEqual(Color.white, PostProcessing.Instance.colorGrading.colorFilter.value);
        Assert.True(Game.RunUntil(() => Necro.Mode == Mode.DrainEnd, 2.5f));
        // By the end of the drain her loss is 27 to 29 points.
        Assert.InRange(ann.playerHealth.health, 100 - 29, 100 - 27);
        Host.Run(1.5f);
        Assert.Equal(1f, PlayerController.instance.speedMultiplier);
        // within the cooldown he picks other spells, never a drain
        Game.Log.Clear();
        Host.Run(2.5f);
        // No drain is cast in the next 2.5 s, while the cooldown runs.
        Assert.False(Game.Logged("Drain at"));
    }

    [Fact]
    public void DrainBreaksOnRangeCoverBlowsAndStuns()
    {
        // a fresh drain that holds, then what breaks it
        static PlayerAvatar Holding()
        {
            // Each case gets its own level and a drain that has held for 1.2 s.
            var ann = Game.Level();
            DrainAtAnn(ann);
            Host.Run(1.2f);
            return ann;
        }
        Host.Place(Holding(), 31f, 6f);           // 15 m off
        Host.Run(0.1f);
        Assert.True(Game.Logged("drain broke: out of range"));

        Host.Place(Holding(), 24f, 16f);          // behind the north wall
        Host.Run(0.25f);
        Assert.False(Game.Logged("drain broke"));
        Host.Run(0.2f);
        // Cover must last past 0.25 s and break the drain by 0.45 s.
        Assert.True(Game.Logged("drain broke: blocked by Wall"));

        Holding();
        Host.Hit(14);
        Host.Run(0.1f);
        Assert.False(Game.Logged("drain broke"));
        Host.Hit(15);
        Host.Run(0.1f);
        // A 14-point blow leaves the drain alone; a 15-point blow breaks it, and the log names
        // that 15.
        Assert.True(Game.Logged("drain broke: hit for 15"));

        Holding();
        Host.Stun(2f);
        Host.Run(0.1f);
        Assert.True(Game.Logged("stunned"));
        Assert.Equal(Mode.Recover, Necro.Mode);
        Host.Run(0.3f);
        // Within 0.3 s of the stun the player's speed is back to normal.
        Assert.Equal(1f, PlayerController.instance.speedMultiplier);
    }
}

public class AttackTests
{
    /// <summary>A new level, him standing at (x, z) facing along dir, Ann at (annX, annZ), and the attack cast at her.</summary>
    internal static PlayerAvatar CastAt(Attack attack, float x, float z, Vector3 dir, float annX, float annZ, System.Action before = null)
    {
        var ann = Game.Level();
        Necro.Put(x, z, dir);
        Host.Place(ann, annX, annZ);
        // The before action runs after placement and before the cast, so added monsters or loot
        // are in place when the spell fires.
        before?.Invoke();
        Brain.DebugAttack(attack);
        return ann;
    }

    /// <summary>
    /// Finds the bolt by its object name, or null; RunUntil uses the Unity object's bool conversion
    /// to wait for it to exist.
    /// </summary>
    static GameObject BoltObject() => Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name == "Necromancer bolt");

    [Fact]
    public void TheVoidBoltFliesCurvesAndKnocksAPlayerDown()
    {
        // Ann stands 2 m off his facing line, so the bolt has to curve to reach her.
        var ann = CastAt(Attack.Bolt, 16f, 6f, Vector3.right, 26f, 8f);
        Assert.True(Game.RunUntil(() => BoltObject(), 1f));
        Vector3 from = BoltObject().transform.position;
        Host.Run(0.25f);
        // Over 0.25 s the bolt covers a quarter of its speed, within 0.2 m.
        Assert.InRange(Vector3.Distance(from, BoltObject().transform.position), Plugin.BoltSpeed.Value * 0.25f - 0.2f, Plugin.BoltSpeed.Value * 0.25f + 0.2f);
        Assert.True(Game.RunUntil(() => Game.Logged("bolt hit Ann"), 2f));
        Assert.Equal(100 - 15, ann.playerHealth.health);
        // The hit costs her 15 health and knocks her down for the configured tumble time.
        Assert.True(ann.isTumbling);
        Host.Run(Plugin.BoltTumble.Value + 0.1f);
        Assert.False(ann.isTumbling);
    }

    [Fact]
    public void AWallInFrontOfThePlayerTakesTheBolt()
    {
        var ann = CastAt(Attack.Bolt, 16f, 9f, Vector3.forward, 16f, 13.2f);   // just past the wall at z = 12
        Host.Run(2f);
        Assert.False(Game.Logged("bolt hit Ann"));
        Assert.Equal(100, ann.playerHealth.health);
    }

    [Fact]
    public void TheBoltHurtsOtherMonstersAndShovesLoot()
    {
        EnemyParent robe = null;
        var ann = CastAt(Attack.Bolt, 16f, 6f, Vector3.right, 28f, 6f, () => robe = Host.Monster(22f, 6f));
        Assert.True(Game.RunUntil(() => Game.Logged("bolt hit a Robe"), 2f));
        // The Robe between them takes 30 and Ann none, so the bolt stops at the first body it
        // hits.
        Assert.Equal(100 - 30, robe.Enemy.Health.healthCurrent);
        Assert.Equal(100, ann.playerHealth.health);

        PhysGrabObject loot = null;
        CastAt(Attack.Bolt, 16f, 6f, Vector3.right, 28f, 6f, () =>
        {
            loot = Host.Loot(21f, 6f);
            // Raised to 1.5 m with gravity off for 10 s, the loot hangs in the bolt's line.
            loot.transform.position = new Vector3(21f, 1.5f, 6f);
            loot.OverrideZeroGravity(10f);
        });
        Assert.True(Game.RunUntil(() => loot.rb.velocity.magnitude > 1f, 2f));
    }

    [Fact]
    public void AMissedBoltBurstsByItselfAfterThreeSeconds()
    {
        var ann = CastAt(Attack.Bolt, 16f, 6f, Vector3.right, 42f, 6f);
        Assert.True(Game.RunUntil(() => BoltObject(), 1f));
        // Moved behind him, Ann no longer draws the bolt round, so it flies straight on.
        Host.Place(ann, 3f, 3f);                 // out of its way, behind him: it flies on straight
        var bolt = BoltObject();
        Host.Run(2.9f);
        Assert.True(bolt);
        Vector3 at = bolt.transform.position;
        Host.Run(0.3f);
        // Over the last 0.3 s the bolt is gone or moves less than half its normal travel, so it
        // has burst close to the three-second mark.
        Assert.True(!bolt || Vector3.Distance(at, bolt.transform.position) < Plugin.BoltSpeed.Value * 0.15f);
        Assert.Equal(100, ann.playerHealth.health);
    }
}

public class SweepAndHurtTests
{
    [Fact]
    public void TheSweepHitsPlayersMonstersAndLootInItsArc()
    {
        var ann = Game.Level("Bob");
        var bob = Host.Player("Bob");
        bob.playerHealth.health = 100;
        Necro.Put(16f, 6f, Vector3.right);
        Host.Place(ann, 17.8f, 6.4f);            // in front, within reach
        // Bob is 2.1 m behind him, in reach but outside the arc, and stays unhurt.
        Host.Place(bob, 13.9f, 6f);              // behind him, within reach
        var robe = Host.Monster(17.2f, 5.0f);
        var loot = Host.Loot(17.3f, 6.9f);
        Brain.DebugAttack(Attack.Sweep);
        Assert.True(Game.RunUntil(() => Game.Logged("swept Ann"), 1f));
        Assert.Equal(100 - 12, ann.playerHealth.health);
        Assert.True(ann.isTumbling);
        Assert.Equal(100, bob.playerHealth.health);
        // The Robe, 1.2 m ahead and 1 m aside, takes 20 damage.
        Assert.Equal(100 - 20, robe.Enemy.Health.healthCurrent);
        Assert.True(Game.Logged("hit a Robe"));
        Assert.True(loot.rb.velocity.magnitude > 1f);
        Assert.Contains(PhotonNetwork.Sent, s => s.method == "HitRPC");
    }

    [Fact]
    public void TheSweepMissesAboveAndBelowItsHeightBand()
    {
        var ann = Game.Level();
        Necro.Put(16f, 6f, Vector3.right);
        Host.Place(ann, 17.8f, 6f);
        // Lifted 1.5 m, Ann is above the sweep's height band, so she takes nothing.
        ann.transform.position += Vector3.up * 1.5f;  // chest 2.5 m above his feet
        Brain.DebugAttack(Attack.Sweep);
        Host.Run(1f);
        Assert.Equal(100, ann.playerHealth.health);
        Assert.False(Game.Logged("swept Ann"));
    }

    /// <summary>
    /// Counts the SayRPC records sent with Line.Hurt as their first argument.
    /// </summary>
    static int HurtLines() => PhotonNetwork.Sent.Count(s => s.method == "SayRPC" && (byte)s.args[0] == (byte)Line.Hurt);

    [Fact]
    public void ABlowMakesHimCryOutAtMostEveryOneAndAHalfSeconds()
    {
        Game.Level("Bob");
        Necro.Put(40f, 6f, Vector3.right);
        Host.Hit(5);
        Host.Run(0.1f);
        Assert.Equal(1, HurtLines());
        Assert.Contains(PhotonNetwork.Sent, s => s.method == "CueRPC" || s.method == "SayRPC");
        Host.Hit(5);
        Host.Run(1f);
        // A second blow 0.1 s after the first brings no cry within the next second.
        Assert.Equal(1, HurtLines());
        Host.Run(0.5f);
        Host.Hit(5);
        Host.Run(0.1f);
        // A blow 1.6 s after the first cries again, so the cries are at least 1.5 s apart.
        Assert.Equal(2, HurtLines());
    }

    [Fact]
    public void StunnedHeStandsKilledHeCrumblesAndComesBack()
    {
        Game.Level();
        Necro.Put(40f, 6f, Vector3.right);
        Host.Stun(2f);
        Host.Run(0.1f);
        Assert.True(Game.Logged("stunned"));
        Vector3 at = Necro.Position;
        Host.Run(1.5f);
        // While stunned he moves less than 0.1 m in 1.5 s.
        Assert.True(Vector3.Distance(at, Necro.Position) < 0.1f);
        Host.Run(1f);

        var necro = Necro.Parent;
        Host.Hit(500);
        Host.Run(0.1f);
        Assert.True(Game.Logged("killed"));
        Assert.False(necro.Spawned);
        // The corpse's materials are taken before he returns, to compare them with the new body's.
        var corpse = Object.FindObjectsOfType<Remains>().Single(r => r).GetComponent<Model>().Skin.sharedMaterials;
        // He must be back within 61 s, and the log counts him as the second this level.
        Assert.True(Game.RunUntil(() => necro.Spawned, 61f));
        Assert.True(Game.Logged("back again, #2 this level"));
        // the new body wears its own copies, not the fading corpse's
        Assert.Empty(necro.GetComponentInChildren<Model>().Skin.sharedMaterials.Intersect(corpse));
    }

    [Fact]
    public void APlayerHeKillsDiesThroughThePatchedDeathRpc()
    {
        var ann = Game.Level();
        // With 10 health left, the 15-point bolt kills her.
        ann.playerHealth.health = 10;
        Necro.Put(16f, 6f, Vector3.right);
        Host.Place(ann, 24f, 6f);
        Brain.DebugAttack(Attack.Bolt);
        Assert.True(Game.RunUntil(() => ann.deadSet, 2f));
        Assert.True(Game.Logged("bolt hit Ann: killed"));
        Assert.True(Game.Logged("killed Ann at"));
        // The death goes through in full: deadSet, both log lines and the triggered death head.
        Assert.True(ann.playerDeathHead.triggered);
    }
}
