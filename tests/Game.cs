// The shared host for every test: the game booted and the plug-in loaded once per run (it keeps
// static state and Harmony patches once per process), then a fresh level per test.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CysaVel.Tests;

internal static class Game
{
    internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "necromancer-tests-" + System.Environment.ProcessId);
    internal static readonly List<string> Log = new();
    internal static Plugin Plugin;

    static Game()
    {
        BepInEx.Paths.ConfigPath = Path.Combine(Folder, "BepInEx", "config");
        Application.temporaryCachePath = Path.Combine(Folder, "cache");
        ManualLogSource.LineWritten += Log.Add;
        Host.Boot();
        Plugin = (Plugin)Host.LoadPlugin(typeof(Plugin));
        Plugin.Verbose.Value = true;
        while (!Sfx.Loaded) Engine.Frame(1f / 60f);
    }

    /// <summary>A new level with just the local player (and any others named) in the truck room.</summary>
    internal static PlayerAvatar Level(params string[] others)
    {
        Random.InitState(7);
        foreach (var p in Host.Players.Skip(1).ToList()) { Host.Players.Remove(p); GameDirector.instance.PlayerList.Remove(p); Object.DestroyImmediate(p.gameObject); }
        if (Host.Players.Count == 0) Host.AddPlayer("Ann", 3, 4);
        foreach (var name in others) Host.AddPlayer(name, 4, 4);
        Host.Players[0].playerHealth.health = 100;
        Host.Pose(Host.Players[0], "stand");
        Log.Clear();
        Photon.Pun.PhotonNetwork.Sent.Clear();
        Host.NewLevel();
        return Host.Players[0];
    }

    internal static bool Logged(string part) => Log.Any(l => l.Contains(part));

    /// <summary>Runs frames until the condition holds or the time is up; true if it held.</summary>
    internal static bool RunUntil(System.Func<bool> done, float seconds)
    {
        for (float t = 0; t < seconds; t += 1f / 60f) { if (done()) return true; Engine.Frame(1f / 60f); }
        return done();
    }
}

/// <summary>Handles on the Necromancer in the current level.</summary>
internal static class Necro
{
    static readonly System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
    internal static EnemyParent Parent => Host.Necromancer();
    internal static Brain Brain => Parent.GetComponentInChildren<Brain>(true);
    internal static Mode Mode => (Mode)typeof(Brain).GetField("mode", Private).GetValue(Brain);
    internal static Vector3 Position => Parent.Enemy.transform.position;

    /// <summary>Stands him at a spot, facing a direction, past his appearance.</summary>
    internal static void Put(float x, float z, Vector3 facing)
    {
        for (int i = 0; i < 2; i++)
        {
            Parent.Enemy.EnemyTeleported(new Vector3(x, 0f, z));
            Quaternion look = Quaternion.LookRotation(facing);
            Parent.Enemy.transform.rotation = look;
            typeof(Brain).GetField("facing", Private).SetValue(Brain, look);
            if (i == 0) Host.Run(3.2f);
        }
    }
}
