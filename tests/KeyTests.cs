/*
 * Drives the debug keys through simulated presses and checks the log lines and enemy state each
 * press leaves. Tests that need bindings run inside WithKeys. WithKeys binds the ten key settings,
 * runs the test, then unbinds them and clears the text-input flag. Press pairs each press with a
 * short run, so the key is handled before the assertions read the log. The last test checks the
 * two cases where presses must do nothing: keys left unbound, and keys pressed while a text field
 * is open.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace CysaVel.Tests;

public class KeyTests
{
    /// <summary>
    /// Builds a new array on each read, pairing each setting with the key the tests press. The
    /// strings passed to Press must match these keys, so changing one here means changing the Press
    /// calls too.
    /// </summary>
    static (ConfigEntry<Key> entry, Key key)[] Bound => new[]
    {
        (Plugin.SpawnKey, Key.F5), (Plugin.DespawnKey, Key.F6), (Plugin.AttackKey, Key.F7), (Plugin.StunKey, Key.F8),
        (Plugin.KillKey, Key.F9), (Plugin.PortalKey, Key.F10), (Plugin.RitualKey, Key.F11),
        (Plugin.DrainKey, Key.D), (Plugin.BoltKey, Key.B), (Plugin.SweepKey, Key.S),
    };

    static void WithKeys(System.Action test)
    {
        // The discarded read of Game.Plugin is kept only for its side effect, ahead of the first
        // use of the Plugin entries.
        _ = Game.Plugin;
        foreach (var (entry, key) in Bound) entry.Value = key;
        // The entries are static and shared with later tests, so the finally resets each one to
        // None even when the test throws.
        try { test(); }
        finally { foreach (var (entry, _) in Bound) entry.Value = Key.None; SemiFunc.TextInputActive = false; }
    }

    /// <summary>
    /// Every test here runs 0.1 s after the press, so the key is acted on before anything is
    /// checked.
    /// </summary>
    static void Press(string key, float seconds) { Host.Press(key); Host.Run(seconds); }

    [Fact]
    public void TheHostsKeysSpawnMoveStunKillAndDespawnHim() => WithKeys(() =>
    {
        var ann = Game.Level();
        // F6 despawns him first, so the next F5 takes the spawn path. A second F5 while he is
        // spawned logs a move instead.
        Press("F6", 0.1f);
        Assert.True(Game.Logged("debug: despawned"));
        Assert.False(Necro.Parent.Spawned);
        Press("F5", 0.1f);
        // Only the first "debug key:" line is matched, and it belongs to the spawn just made.
        Assert.Matches("debug key: [0-9]+ m walk from you", Game.Log.First(l => l.Contains("debug key:")));
        Assert.True(Game.Logged("spawned by the debug key"));
        Press("F5", 0.1f);
        Assert.True(Game.Logged("debug: moved to"));
        Host.Run(2f);
        Press("F8", 0.1f);
        Assert.True(Game.Logged("debug: stunned"));
        Assert.True(Necro.Parent.Enemy.IsStunned());
        // The stun must be over 4.2 s after the F8 press (0.1 + 4.1).
        Host.Run(4.1f);
        Assert.False(Necro.Parent.Enemy.IsStunned());
        Press("D", 0.1f);
        Assert.True(Game.Logged("debug: Drain on Ann"));
        Host.Run(6f);
        // After F9 he must be unspawned, the same check as after F6.
        Press("F9", 0.1f);
        Assert.True(Game.Logged("debug: killed"));
        Assert.False(Necro.Parent.Spawned);
    });

    [Fact]
    public void TheAttackKeyCyclesDrainBoltSweep() => WithKeys(() =>
    {
        var ann = Game.Level();
        // He stands at (16, 6) facing +x, with Ann 1.8 m in front of him on the same line.
        Necro.Put(16f, 6f, Vector3.right);
        Host.Place(ann, 17.8f, 6f);
        // Four presses, so the cycle must wrap from Sweep back to Drain on the last one.
        foreach (var attack in new[] { "Drain", "Bolt", "Sweep", "Drain" })
        {
            // Before each press, waits up to 8 s for him to be in one of these four modes.
            Assert.True(Game.RunUntil(() => Necro.Mode is Mode.Roam or Mode.Chase or Mode.Search or Mode.Spot, 8f));
            // Clearing the log stops the previous round's line from passing this round's check.
            Game.Log.Clear();
            Press("F7", 0.1f);
            Assert.True(Game.Logged($"debug: {attack} on Ann"), attack);
            // Health goes back to 100 after each attack, so damage does not pile up over the four
            // rounds.
            ann.playerHealth.health = 100;
        }
    });

    [Fact]
    public void ThePortalAndRitualKeysRaiseAThrallInYourBody() => WithKeys(() =>
    {
        var ann = Game.Level();
        // Despawning first makes F10 spawn him. The portal and the raise are then awaited with
        // time limits.
        Necro.Parent.Despawn();
        Press("F10", 0.1f);
        Assert.True(Game.Logged("spawned by the debug key"));
        Assert.True(Game.RunUntil(() => Game.Logged("debug: portal"), 4f));
        Assert.True(Game.RunUntil(() => Game.Logged("raised Ann (1 now)"), 12f));
        // No error line may appear anywhere in the portal sequence.
        Assert.False(Game.Logged("[Error"));

        ann = Game.Level();
        Host.Face(ann, 3f, 10f);
        Press("F11", 0.1f);
        Assert.True(Game.RunUntil(() => Game.Logged("debug: ritual at"), 4f));
        Assert.True(Game.RunUntil(() => Game.Logged("raised Ann"), 20f));
        var thrall = RaiseTests.ThrallOf(ann);
        Assert.NotNull(thrall);
        // The thrall must stand within 1.5 m of the spot 3 m along +z from her, not where she
        // stands.
        Assert.True(Vector3.Distance(thrall.Enemy.transform.position, ann.transform.position + Vector3.forward * 3f) < 1.5f);
    });

    [Fact]
    public void TheSpawnKeyMeasuresWalkingMetresAndFallsBack() => WithKeys(() =>
    {
        var ann = Game.Level();
        Host.Place(ann, 3f, 4f);
        string Walk() => Game.Log.Last(l => l.Contains("debug key:"));
        Press("F5", 0.1f);
        // The metres are read back out of the log line. With the 12 to 30 band restored in the
        // finally, the number must fall in that band.
        int walk = int.Parse(System.Text.RegularExpressions.Regex.Match(Walk(), "([0-9]+) m walk").Groups[1].Value);
        Assert.InRange(walk, 12, 30);
        // nothing in the band: the farthest walk, which is longer than the straight line to it
        Plugin.SpawnMin.Value = 100f; Plugin.SpawnMax.Value = 200f;
        try
        {
            Press("F5", 0.1f);
            // Recomputes the expected fallback the same way: among non-truck points, the one with
            // the longest navmesh path to her. The {0:0} format rounds it as the log line does.
            var far = LevelGenerator.Instance.LevelPathPoints.Where(p => !p.Truck)
                .OrderByDescending(p => Nav.Length(Nav.Path(p.transform.position, ann.transform.position))).First();
            float farthest = Nav.Length(Nav.Path(far.transform.position, ann.transform.position));
            Assert.Contains($"debug key: {farthest:0} m walk", Walk());
            // The walk must beat the straight line by over 0.5 m, which proves path length is used
            // and not distance.
            Assert.True(farthest > Vector3.Distance(far.transform.position, ann.transform.position) + 0.5f);
            // With no path points left at all, the key falls back to a 6 m walk.
            LevelGenerator.Instance.LevelPathPoints.Clear();
            Press("F5", 0.1f);
            Assert.Contains("debug key: 6 m walk", Walk());
        }
        finally { Plugin.SpawnMin.Value = 12f; Plugin.SpawnMax.Value = 30f; }
    });

    [Fact]
    public void KeysDoNothingWhileATextFieldIsOpenOrWhenUnbound()
    {
        Game.Level();
        // Outside WithKeys the keys hold None, the config default, so F6 must log nothing.
        Press("F6", 0.1f);
        Assert.False(Game.Logged("debug:"));
        WithKeys(() =>
        {
            // With the keys bound but a text field open, neither despawn nor kill may act, so he
            // stays spawned.
            SemiFunc.TextInputActive = true;
            Press("F6", 0.1f);
            Press("F9", 0.1f);
            Assert.False(Game.Logged("debug:"));
            Assert.True(Necro.Parent.Spawned);
        });
    }
}
