/*
 * Walks through raising dead players as thralls. A kill by him starts a ritual that dims the
 * nearest lamp and raises the body as a thrall in that player's colour. Revival, a stun, his death
 * or the MaxThralls limit stops or undoes it. KillBob and RaiseBob are shared setup, also used by
 * other test classes. They start a two-player level, put him at (16, 6) facing +x, and kill Bob
 * next to him by calling Hurt with his enemy index. ThrallOf finds a thrall among spawned enemies
 * by the name "Thrall " plus the player's name.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace CysaVel.Tests;

public class RaiseTests
{
    internal static void KillByHim(PlayerAvatar p) =>
        p.playerHealth.Hurt(500, false, SemiFunc.EnemyGetIndex(Necro.Parent.Enemy), true);

    /// <summary>
    /// Returns null until a spawned enemy with that name exists, which is why it can serve as the
    /// RunUntil condition.
    /// </summary>
    internal static EnemyParent ThrallOf(PlayerAvatar p) =>
        EnemyDirector.instance.enemiesSpawned.FirstOrDefault(e => e && e.Spawned && e.enemyName == "Thrall " + p.playerName);

    /// <summary>Bob killed by him at (x, z), him at (16, 6); Ann kept safe in the truck room.</summary>
    internal static PlayerAvatar KillBob(float x = 19f, float z = 6f)
    {
        Game.Level("Bob");
        var bob = Host.Player("Bob");
        Necro.Put(16f, 6f, Vector3.right);
        Host.Place(bob, x, z);
        KillByHim(bob);
        return bob;
    }

    /// <summary>Bob killed beside him and raised.</summary>
    internal static EnemyParent RaiseBob(out PlayerAvatar bob, float x = 19f, float z = 6f)
    {
        // b is a local copy because an out parameter cannot be used inside the lambda below.
        var b = bob = KillBob(x, z);
        // The result of the wait is ignored. Callers assert on the returned thrall, which is null
        // if none rose.
        Game.RunUntil(() => ThrallOf(b), 6f);
        return ThrallOf(bob);
    }

    [Fact]
    public void APlayerHeKillsRisesAsHisThrall()
    {
        Game.Level("Bob");
        var bob = Host.Player("Bob");
        // Health 10 so the bolt below is enough to kill him.
        bob.playerHealth.health = 10;
        Necro.Put(16f, 6f, Vector3.right);
        Host.Place(bob, 20f, 6f);
        Brain.DebugAttack(Attack.Bolt);
        Assert.True(Game.RunUntil(() => Game.Logged("killed Bob at"), 2f));
        Assert.True(Game.RunUntil(() => Game.Logged("ritual for Bob, rising in"), 3f));
        Assert.Contains(PhotonNetwork.Sent, s => s.method == "RiteRPC");
        // The lamp nearest the body must drop below 80% during the ritual. Four seconds after the
        // raise it must be back at full, to two decimals.
        var lamp = LightManager.instance.propLights.OrderBy(l => Vector3.Distance(l.transform.position, bob.transform.position)).First();
        Assert.True(Game.RunUntil(() => lamp.lightComponent.intensity < lamp.originalIntensity * 0.8f, 3f));
        Assert.True(Game.RunUntil(() => Game.Logged("raised Bob (1 now)"), 4f));
        var thrall = ThrallOf(bob);
        Assert.NotNull(thrall);
        // The thrall must stand within 2 m of the body.
        Assert.True(Vector3.Distance(thrall.Enemy.transform.position, bob.transform.position) < 2f);
        Assert.True(Game.Logged("wearing Bob's body"));
        // in his colour, not Ann's
        Color BodyOf(Component c) => c.GetComponentsInChildren<Renderer>(true).First(r => r.sharedMaterial.name.StartsWith("mesh_body_top")).sharedMaterial.GetColor("_AlbedoColor");
        // The colour comes from the _AlbedoColor of the body-top material and is compared against
        // both players.
        Assert.Equal(BodyOf(bob), BodyOf(thrall));
        Assert.NotEqual(BodyOf(Host.Player("Ann")), BodyOf(thrall));
        Host.Run(4f);
        Assert.Equal(lamp.originalIntensity, lamp.lightComponent.intensity, 2);
    }

    [Fact]
    public void PastMaxThrallsHeOnlyGloats()
    {
        _ = Game.Plugin;
        // With MaxThralls 1 and one thrall already raised, the next kill is only logged. The
        // finally sets the limit back to 3.
        Plugin.MaxThralls.Value = 1;
        try
        {
            RaiseBob(out _);
            var cat = Host.AddPlayer("Cat", 19f, 8f);
            KillByHim(cat);
            Host.Run(0.1f);
            Assert.True(Game.Logged("already keeps 1 thralls; Cat stays dead"));
            Host.Run(5f);
            Assert.Null(ThrallOf(cat));
        }
        finally { Plugin.MaxThralls.Value = 3; }
    }

    [Fact]
    public void ARevivalBreaksTheRitualAndCrumblesTheThrall()
    {
        var bob = KillBob();
        Assert.True(Game.RunUntil(() => Game.Logged("ritual for Bob"), 2f));
        Host.Run(0.5f);
        bob.Revive();
        Host.Run(0.5f);
        // Either message counts as the ritual being stopped.
        Assert.True(Game.Logged("ritual broken") || Game.Logged("gave up raising"));
        Host.Run(4f);
        Assert.Null(ThrallOf(bob));

        // Second case: a revival after the raise crumbles the thrall.
        var thrall = RaiseBob(out bob);
        Assert.NotNull(thrall);
        bob.Revive();
        Assert.True(Game.RunUntil(() => Game.Logged("crumbling: Bob was revived"), 1f));
        Assert.True(Game.RunUntil(() => !thrall.Spawned, 3f));
    }

    [Fact]
    public void AThrallRoamsChasesAndClaws()
    {
        var thrall = RaiseBob(out _);
        Assert.NotNull(thrall);
        var ann = Host.Players[0];
        // Ann stands 6 m along +x from the thrall and faces toward (40, 6).
        Host.Place(ann, thrall.Enemy.transform.position.x + 6f, 6f);
        Host.Face(ann, 40f, 6f);
        Assert.True(Game.RunUntil(() => Game.Logged("after Ann"), 6f));
        Assert.True(Game.RunUntil(() => Game.Logged("clawed Ann"), 8f));
        Assert.True(ann.playerHealth.health < 100);
    }

    [Fact]
    public void AKilledThrallFallsToAsh()
    {
        var thrall = RaiseBob(out _);
        Assert.NotNull(thrall);
        // 500 damage must leave ashes within 0.2 s, and the thrall must despawn within 3 s.
        thrall.Enemy.Health.Hurt(500, Vector3.forward);
        Host.Run(0.2f);
        Assert.Contains(Object.FindObjectsOfType<Ashes>(), a => a);
        Assert.True(Game.RunUntil(() => !thrall.Spawned, 3f));
    }

    [Fact]
    public void APlayerHisThrallKillsRisesOnlyWithThrallKillsRaise()
    {
        var thrall = RaiseBob(out _);
        var cat = Host.AddPlayer("Cat", 30f, 10f);
        // Cat dies with the thrall's enemy index as the source, and with ThrallKillsRaise off the
        // kill is only logged.
        cat.playerHealth.Hurt(500, false, SemiFunc.EnemyGetIndex(thrall.Enemy), true);
        Host.Run(0.1f);
        Assert.True(Game.Logged("Cat was killed by a thrall; ThrallKillsRaise is off"));

        Plugin.ThrallKillsRaise.Value = true;
        try
        {
            // With the setting on, a fresh level and thrall are made, and Cat's raise must report
            // two thralls.
            thrall = RaiseBob(out _);
            cat = Host.AddPlayer("Cat", 19f, 8f);
            cat.playerHealth.Hurt(500, false, SemiFunc.EnemyGetIndex(thrall.Enemy), true);
            Assert.True(Game.RunUntil(() => Game.Logged("raised Cat (2 now)"), 15f));
        }
        finally { Plugin.ThrallKillsRaise.Value = false; }
    }

    [Fact]
    public void HeGlidesToAFarBodyFirst()
    {
        // Bob dies at (28, 9), about 12.4 m from him (the square root of 144 + 9). He glides to
        // the body and must end within CastDistance plus 0.5 m of it.
        var thrall = RaiseBob(out var bob, 28f, 9f);
        Assert.True(Game.Logged("gliding to Bob's body"));
        Assert.NotNull(thrall);
        Assert.True(Vector3.Distance(Necro.Position, bob.transform.position) <= Plugin.CastDistance.Value + 0.5f);
    }

    [Fact]
    public void AStunBreaksTheRitualAndHisDeathCrumblesHisThralls()
    {
        var bob = KillBob();
        Assert.True(Game.RunUntil(() => Game.Logged("ritual for Bob"), 2f));
        // A stun during the ritual breaks it within 0.1 s, and no thrall appears.
        Host.Stun(2f);
        Host.Run(0.1f);
        Assert.True(Game.Logged("ritual broken; Bob stays dead"));
        Host.Run(4f);
        Assert.Null(ThrallOf(bob));

        var thrall = RaiseBob(out _);
        // Host.Hit(500) must crumble his raised thrall within 0.5 s, and the thrall must despawn
        // within 3 s.
        Host.Hit(500);
        Assert.True(Game.RunUntil(() => Game.Logged("crumbling: he died"), 0.5f));
        Assert.True(Game.RunUntil(() => !thrall.Spawned, 3f));
    }
}
