/*
 * Tests what becomes of a dead player's head around the Necromancer and his thralls: the head is
 * drawn up onto a raised thrall's neck, ripped off by a grab held long or far enough, snapped back
 * if let go too soon, brought past a wall, dropped at the truck, or left alone when the team holds
 * it. Further classes cover his finding heads through a portal and his bolt knocking a carried
 * head loose. Each test starts a fresh level, then judges the outcome by the plugin's log lines,
 * watched with Game.RunUntil, and by head positions and grab lists.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CysaVel.Tests;

public class HeadTests
{
    /// <summary>
    /// The head counts as seated when Off, the distance from the head's grab centre to this seat,
    /// is within 0.2 m, or 0.3 m after a stuck head is brought over.
    /// </summary>
    static Vector3 Neck(EnemyParent thrall) => thrall.GetComponentInChildren<ThrallBody>(true).HeadSeat;
    static float Off(PlayerAvatar bob, EnemyParent thrall) => Vector3.Distance(bob.playerDeathHead.physGrabObject.centerPoint, Neck(thrall));

    /// <summary>Bob raised, his head on the neck, Ann standing by.</summary>
    static EnemyParent Worn(out PlayerAvatar bob)
    {
        var thrall = RaiseTests.RaiseBob(out bob);
        // Callers start only once the head is seated, waiting up to 5 s for that log line.
        Assert.True(Game.RunUntil(() => Game.Logged("its head is on"), 5f));
        return thrall;
    }

    static void WithRip(float seconds, float distance, System.Action test)
    {
        // Reading Game.Plugin runs Game's static constructor, so the host and plug-in are up
        // before the config entries below are written.
        _ = Game.Plugin;
        Plugin.HeadRipSeconds.Value = seconds;
        Plugin.HeadRipDistance.Value = distance;
        // The finally puts back 0.6 s and 0.5 m even when an assert throws, since these static
        // settings outlive the test; a value of 50 leaves that trigger out of reach, so each test
        // isolates one way of ripping.
        try { test(); }
        finally { Plugin.HeadRipSeconds.Value = 0.6f; Plugin.HeadRipDistance.Value = 0.5f; }
    }

    [Fact]
    public void TheHeadFloatsUpOntoTheThrallsNeck()
    {
        var thrall = RaiseTests.RaiseBob(out var bob);
        Assert.True(Game.RunUntil(() => Game.Logged("drawing its head up"), 3f));
        // Seating must finish within the configured pull time plus 0.2 s of slack.
        Assert.True(Game.RunUntil(() => Game.Logged("its head is on"), Plugin.HeadPull.Value + 0.2f));
        Host.Run(0.2f);
        Assert.True(Off(bob, thrall) < 0.2f);
        // A running override timer shows the head's pose is still being driven onto the neck.
        Assert.True(bob.playerDeathHead.overridePositionRotationTimer > 0f);
    }

    [Fact]
    public void HeldLongEnoughTheHeadRipsOffAndTheThrallFalls() => WithRip(0.6f, 50f, () =>
    {
        var thrall = Worn(out var bob);
        var ann = Host.Players[0];
        // Ann stands 2 m from the thrall; with the distance limit at 50 m, only the 0.6 s hold can
        // rip the head.
        Host.Place(ann, thrall.Enemy.transform.position.x, thrall.Enemy.transform.position.z + 2f);
        Host.Grab(ann, bob);
        Assert.True(Game.RunUntil(() => Game.Logged("tug: Ann has its head"), 0.2f));
        Assert.True(Game.RunUntil(() => Game.Logged("head ripped off by Ann after 0.6"), 1f));
        Assert.True(Game.RunUntil(() => !thrall.Spawned, 3f));
        // After the rip Ann keeps hold of the head.
        Assert.Contains(ann.physGrabber, bob.playerDeathHead.physGrabObject.playerGrabbing);
    });

    [Fact]
    public void PulledFarEnoughTheHeadRipsOffAtOnce() => WithRip(50f, 0.5f, () =>
    {
        var thrall = Worn(out var bob);
        var ann = Host.Players[0];
        // Standing 4 m off, Ann's grab drags the head past 0.5 m well before the 50 s time limit.
        Host.Place(ann, thrall.Enemy.transform.position.x, thrall.Enemy.transform.position.z + 4f);
        Host.Grab(ann, bob);
        Assert.True(Game.RunUntil(() => Game.Logged("head ripped off by Ann"), 2f));
        // The logged distance must read 0.50 to 0.59 m, so the rip fires on the first frame past
        // the limit, not long after.
        Assert.Matches("after 0\\.[0-9]+ s, 0\\.5[0-9] m out", Game.Log.Last(l => l.Contains("ripped off")));
    });

    [Fact]
    public void LetGoTooSoonTheHeadSnapsBack() => WithRip(50f, 50f, () =>
    {
        var thrall = Worn(out var bob);
        var ann = Host.Players[0];
        Host.Place(ann, thrall.Enemy.transform.position.x, thrall.Enemy.transform.position.z + 2f);
        Host.Grab(ann, bob);
        Host.Run(0.3f);
        Host.Release(ann);
        Assert.True(Game.RunUntil(() => Game.Logged("it snaps back on"), 0.5f));
        // Clearing the log means the wait below needs a fresh "its head is on", not the one Worn
        // already saw.
        Game.Log.Clear();
        Assert.True(Game.RunUntil(() => Game.Logged("its head is on"), 2f));
        Assert.True(thrall.Spawned);
    });

    [Fact]
    public void AHeadThatCannotComeOverIsBroughtAfterStuckSeconds()
    {
        var thrall = RaiseTests.RaiseBob(out var bob, 19f, 11f);
        // knocked a little way, to the far side of the north wall
        bob.playerDeathHead.physGrabObject.Teleport(new Vector3(19f, 0.3f, 12.6f), Quaternion.identity);
        Assert.True(Game.RunUntil(() => Game.Logged("a wall between it and its head"), 3f));
        Assert.False(Game.Logged("drawing its head up"));
        Assert.True(Game.RunUntil(() => Game.Logged("brought straight to the neck"), Plugin.HeadStuck.Value + 0.5f));
        Host.Run(0.2f);
        // The looser 0.3 m tolerance applies to a head moved straight to the neck.
        Assert.True(Off(bob, thrall) < 0.3f);
    }

    [Fact]
    public void AWornHeadDropsAtTheTruck()
    {
        var thrall = Worn(out var bob);
        // (3, 0, 3) is the truck spot, the same one used below to put a head in the truck.
        thrall.Enemy.EnemyTeleported(new Vector3(3f, 0f, 3f));
        Assert.True(Game.RunUntil(() => Game.Logged("its head drops off (it reached the truck)"), 1f));
        Host.Run(1f);
        Assert.True(bob.playerDeathHead.inTruck);
        // A zero timer means the neck no longer holds the head.
        Assert.Equal(0f, bob.playerDeathHead.overridePositionRotationTimer);
    }

    [Fact]
    public void AHeadHeldSinceTheDeathIsTheTeamsAndStays()
    {
        Game.Level("Bob");
        var bob = Host.Player("Bob");
        var ann = Host.Players[0];
        Necro.Put(16f, 6f, Vector3.right);
        Host.Place(bob, 19f, 6f);
        RaiseTests.KillByHim(bob);
        Host.Place(ann, 19f, 9f);
        Host.Grab(ann, bob);
        // Ann holds the head from just after the death, then lets go and walks to the truck, out
        // of the way.
        Host.Run(0.2f);
        Host.Release(ann);
        Host.Place(ann, 3f, 4f);
        Assert.True(Game.RunUntil(() => RaiseTests.ThrallOf(bob), 6f));
        Assert.True(Game.RunUntil(() => Game.Logged("its head is the team's"), 4f));
        Host.Run(3f);
        // Three more seconds with no pull show the team's head is left where it is.
        Assert.False(Game.Logged("drawing its head up"));
    }
}

public class PortalTests
{
    /// <summary>
    /// Each call starts a new level with Bob killed at (x, z) by a 500-point hurt.
    /// </summary>
    static PlayerAvatar DeadBob(float x, float z)
    {
        Game.Level("Bob");
        var bob = Host.Player("Bob");
        Host.Place(bob, x, z);
        bob.playerHealth.Hurt(500, false, -1, false);
        return bob;
    }

    [Fact]
    public void HeRaisesAHeadHeFindsThroughAPortal()
    {
        var bob = DeadBob(22f, 9f);
        Necro.Put(16f, 6f, Vector3.right);
        Assert.True(Game.RunUntil(() => Game.Logged("found Bob's head"), 3f));
        Assert.True(Game.RunUntil(() => Game.Logged("raised Bob (1 now)"), 12f));
        var thrall = RaiseTests.ThrallOf(bob);
        Assert.NotNull(thrall);
        // The thrall rises near him, between 1 m and the portal distance plus 1.5 m away, not
        // where the head lay.
        Assert.InRange(Vector3.Distance(thrall.Enemy.transform.position, Necro.Position), 1f, Plugin.PortalDistance.Value + 1.5f);
        Assert.True(Game.RunUntil(() => Game.Logged("its head is on"), 6f));
    }

    [Fact]
    public void HeldSavedOrCoolingHeadsAreLeftAlone()
    {
        var bob = DeadBob(16f, 9f);
        var ann = Host.Players[0];
        // Ann holds the head behind him, out of his view
        Host.Place(ann, 15f, 10f);
        Host.Grab(ann, bob);
        // He stands at (18, 6) facing +x, so Ann's held head at (15, 10) is behind him.
        Necro.Put(18f, 6f, Vector3.right);
        Host.Run(1f);
        Assert.False(Game.Logged("found Bob's head"));
        // let go, it cools for FindCooldown
        Host.Release(ann);
        Host.Place(ann, 3f, 4f);
        Host.Run(1f);
        Assert.False(Game.Logged("found Bob's head"));

        // A new level: this case checks a head lying in the truck while he faces it from (8, 6).
        bob = DeadBob(22f, 9f);
        bob.playerDeathHead.physGrabObject.Teleport(new Vector3(3f, 0.3f, 3f), Quaternion.identity);   // in the truck
        Necro.Put(8f, 6f, -Vector3.right);
        Host.Run(2f);
        Assert.False(Game.Logged("found Bob's head"));
    }
}

public class KnockLooseTests
{
    [Fact]
    public void HisBoltKnocksACarriedHeadOutOfThePlayersHands()
    {
        Game.Level("Bob");
        var bob = Host.Player("Bob");
        var ann = Host.Players[0];
        Necro.Put(16f, 6f, Vector3.right);
        Host.Place(bob, 40f, 6f);
        bob.playerHealth.Hurt(500, false, -1, false);
        // Ann grabs the head and is then carried to (24, 6), 8 m in front of him, with 0.5 s to
        // settle before the bolt.
        Host.Place(ann, 39f, 7f);
        Host.Grab(ann, bob);
        Host.Place(ann, 24f, 6f);
        Host.Run(0.5f);
        Brain.DebugAttack(Attack.Bolt);
        Assert.True(Game.RunUntil(() => Game.Logged("knocked Bob's head out of Ann's hands"), 2f));
        Assert.DoesNotContain(ann.physGrabber, bob.playerDeathHead.physGrabObject.playerGrabbing);
        Vector3 at = bob.playerDeathHead.transform.position;
        Host.Run(0.3f);
        // Moving over 0.3 m in 0.3 s shows the head was flung, not only dropped.
        Assert.True(Vector3.Distance(at, bob.playerDeathHead.transform.position) > 0.3f);
    }
}
