/*
 * Plays whole levels with the plugin loaded and follows the Necromancer's life cycle. It covers
 * the per-level report, natural spawning and roaming, reacting to a noise, a forced leave, coming
 * back after a despawn, the multiplayer effect RPC, and the level and run gates. BrainOf and
 * ModeOf read the brain's private mode field by reflection, so the tests can see his state. The
 * last test binds a config copy and registers a new setup. Its finally puts back the original
 * setup, the live config binding and verbose logging for the tests after it.
 */
using System.Linq;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace CysaVel.Tests;

public class LevelTests
{
    static Brain BrainOf(EnemyParent p) => p.GetComponentInChildren<Brain>(true);
    /// <summary>
    /// Reads the non-public instance field "mode". If that field is renamed, GetField returns null
    /// and this line throws.
    /// </summary>
    static Mode ModeOf(EnemyParent p) => (Mode)typeof(Brain).GetField("mode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(BrainOf(p));

    [Fact]
    public void EachLevelIsReportedOnce()
    {
        Game.Level();
        // The report number is levelsCompleted + 1, read before the new level, so the next level
        // must report number + 1.
        int number = RunManager.instance.levelsCompleted + 1;
        Host.Run(1f);
        Host.NewLevel();
        Host.Run(1f);
        // Assert.Single fails on a repeated report as well as on a missing one.
        Assert.Single(Game.Log, l => l.Contains($"level {number}: the Necromancer was PICKED (1 enemies: Haelnak)"));
        Assert.Single(Game.Log, l => l.Contains($"level {number + 1}: "));
    }

    [Fact]
    public void HeSpawnsRisesAndRoams()
    {
        Game.Level();
        var necro = Host.Necromancer();
        Assert.True(necro.Spawned);
        Assert.True(Game.Logged("spawned naturally"));
        Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name == "Necromancer void pool");
        Vector3 start = necro.Enemy.transform.position;
        Host.Run(6f);
        // Six seconds after the level starts he must be in Roam.
        Assert.Equal(Mode.Roam, ModeOf(necro));
        Vector3 before = necro.Enemy.transform.position;
        Host.Run(2f);
        // Average speed over 2 s. The floor of 0.5 rules out standing still, and the ceiling
        // allows 0.05 above the configured roam speed.
        float speed = Vector3.Distance(before, necro.Enemy.transform.position) / 2f;
        Assert.InRange(speed, 0.5f, Plugin.RoamSpeed.Value + 0.05f);
        Assert.NotEqual(start, necro.Enemy.transform.position);
        // the first tip-off: ten seconds after he rises, once he reaches where he was going
        Assert.True(Game.RunUntil(() => Game.Logged("drifting toward Ann's area"), 60f));
    }

    [Fact]
    public void HeFollowsANoiseThenSearches()
    {
        Game.Level();
        var necro = Host.Necromancer();
        Host.Run(4f);
        Vector3 at = necro.Enemy.transform.position;
        // Picks the first path point 4 to 14 m away that has a straight line from him, so the
        // noise is close and reachable.
        Vector3 near = LevelGenerator.Instance.LevelPathPoints.Select(p => p.transform.position)
            .First(p => Vector3.Distance(p, at) > 4f && Vector3.Distance(p, at) < 14f && Nav.Straight(at, p, out _));
        Host.Noise(near);
        Host.Run(0.1f);
        // Within 0.1 s the noise must put him in Investigate. He must then reach Search, then
        // Roam, each within its own limit.
        Assert.Equal(Mode.Investigate, ModeOf(necro));
        Assert.True(Game.RunUntil(() => ModeOf(necro) == Mode.Search, 20f));
        Assert.True(Game.RunUntil(() => ModeOf(necro) == Mode.Roam, 15f));
    }

    [Fact]
    public void AForcedLeaveSendsHimOff()
    {
        Game.Level();
        var necro = Host.Necromancer();
        Host.Run(4f);
        Host.Leave();
        Host.Run(0.1f);
        Assert.True(Game.Logged("leaving"));
        // Once the leave is handled he is in Leave mode and forceLeave is cleared again.
        Assert.Equal(Mode.Leave, ModeOf(necro));
        Assert.False(necro.forceLeave);
    }

    [Fact]
    public void ADespawnedNecromancerComesBack()
    {
        Game.Level();
        var necro = Host.Necromancer();
        Host.Run(1f);
        // A timer of 0.05 s runs out within the 0.2 s run and despawns him. He must return within
        // 61 s and be logged as spawn #2 for the level.
        necro.SpawnedTimer = 0.05f;
        Host.Run(0.2f);
        Assert.False(necro.Spawned);
        Assert.True(Game.RunUntil(() => necro.Spawned, 61f));
        Assert.True(Game.Logged("spawned naturally (back again, #2 this level)"));
    }

    [Fact]
    public void InAMultiplayerGameHisAppearanceGoesOutAsAnRpc()
    {
        Game.Level("Bob");
        // With a second player the game counts as multiplayer. The effect then goes to all clients
        // as an FxRPC, and the void pool still appears.
        Assert.True(SemiFunc.IsMultiplayer());
        Assert.Contains(PhotonNetwork.Sent, s => s.method == "FxRPC" && s.target == RpcTarget.All);
        Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name == "Necromancer void pool");
    }

    [Fact]
    public void MinLevelAndMinRunsKeepHimOut()
    {
        _ = Game.Plugin;
        var original = Shell.Setup;
        string copy = System.IO.Path.Combine(Game.Folder, "late.cfg");
        // The copy differs from the live config only in MinLevel 2 and MinRuns 1. The Replace
        // calls need the exact "MinLevel = 0" and "MinRuns = 0" lines.
        System.IO.File.WriteAllText(copy, System.IO.File.ReadAllText(Game.Plugin.Config.ConfigFilePath).Replace("MinLevel = 0", "MinLevel = 2").Replace("MinRuns = 0", "MinRuns = 1"));
        try
        {
            // Rebinding and registering again builds a new Shell.Setup from the copy. The original
            // is taken out of the pool so only the gated setup can spawn.
            Plugin.Bind(new ConfigFile(copy, true));
            Shell.Register();
            EnemyDirector.Pool.Remove(original);
            // Three cases: 0 levels with 5 runs, 2 levels with 0 runs, then 2 levels with 1 run.
            // Only the last pair lets him in.
            RunManager.instance.levelsCompleted = 0;
            RunManager.instance.runsPlayed = 5;
            Game.Level();
            Assert.Null(Host.Necromancer());
            RunManager.instance.levelsCompleted = 2;
            RunManager.instance.runsPlayed = 0;
            Game.Level();
            Assert.Null(Host.Necromancer());
            RunManager.instance.levelsCompleted = 2;
            RunManager.instance.runsPlayed = 1;
            Game.Level();
            Assert.NotNull(Host.Necromancer());
        }
        finally
        {
            // Undoes the setup in order: the new setup leaves the pool, the original goes back
            // into the pool and into the non-public Setup property, the live config is rebound and
            // Verbose is turned on.
            EnemyDirector.Pool.Remove(Shell.Setup);
            EnemyDirector.Pool.Add(original);
            typeof(Shell).GetProperty("Setup", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, original);
            Plugin.Bind(Game.Plugin.Config);
            Plugin.Verbose.Value = true;
        }
    }
}
