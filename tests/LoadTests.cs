/*
 * Checks what loading the plugin leaves behind. That is a config file with every section and its
 * defaults, Harmony prefix and postfix patches on PlayerDeathRPC, two enemy setups registered from
 * a template, and exactly one World object. The second test binds an edited copy of the config and
 * then rebinds the live one, so settings come from whichever file is given to Bind. The third
 * removes the Mentalist prefab from the asset table, checks that registering then logs the failure
 * and adds nothing, and restores the prefab in a finally.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace CysaVel.Tests;

public class LoadTests
{
    [Fact]
    public void TheLoaderLoadsThePlugIn()
    {
        _ = Game.Plugin;
        // the config file, with every section and the defaults
        string text = File.ReadAllText(Game.Plugin.Config.ConfigFilePath);
        foreach (var section in new[] { "Debug", "Spawning", "Movement", "Hunting", "Drain", "Bolt", "Sweep", "Resurrection", "Thrall", "Head", "Portal", "Sound", "Look" })
            Assert.Contains($"[{section}]", text);
        Assert.Contains("Chance = 100", text);
        Assert.Contains("SpawnKey = None", text);

        // the death patch
        var patches = Harmony.GetPatchInfo(typeof(PlayerAvatar).GetMethod(nameof(PlayerAvatar.PlayerDeathRPC)));
        // Both patches must carry this plugin's Guid as owner, so a patch from another owner does
        // not pass.
        Assert.Contains(patches.Prefixes, p => p.owner == Plugin.Guid);
        Assert.Contains(patches.Postfixes, p => p.owner == Plugin.Guid);

        // both setups, registered with the enemy library
        Assert.NotNull(Shell.Setup);
        Assert.NotNull(Shell.ThrallSetup);
        Assert.Equal(100f, Shell.Setup.rarityPreset.chance);
        Assert.Contains(Shell.Setup, REPOLib.Modules.Enemies.Registered);
        // The first spawn object's prefab is the template. Its controller must hold a Brain that
        // the PhotonView observes. The [VISUALS] child and the EnemyFloater component must both be
        // absent.
        var template = Shell.Setup.spawnObjects[0].Prefab;
        Assert.Equal(EnemyParent.Difficulty.Difficulty2, template.GetComponent<EnemyParent>().difficulty);
        var controller = template.GetComponent<EnemyParent>().EnableObject.transform.Find("Controller");
        var brain = controller.GetComponent<Brain>();
        Assert.NotNull(brain);
        Assert.Contains(brain, controller.GetComponent<PhotonView>().ObservedComponents);
        Assert.Null(template.GetComponent<EnemyParent>().EnableObject.transform.Find("[VISUALS]"));
        Assert.Null(controller.GetComponent<EnemyFloater>());

        // the world that watches each level
        var world = Object.FindObjectsOfType<World>().Single();
        Assert.Equal("NecromancerWorld", world.gameObject.name);
    }

    [Fact]
    public void AnEditedSettingIsReadBackOnTheNextStart()
    {
        string copy = Path.Combine(Game.Folder, "edited.cfg");
        // Only Chance is edited in the copy, while CastMax still reads 10.
        File.WriteAllText(copy, File.ReadAllText(Game.Plugin.Config.ConfigFilePath).Replace("Chance = 100", "Chance = 42"));
        try
        {
            Plugin.Bind(new ConfigFile(copy, true));
            Assert.Equal(42f, Plugin.Chance.Value);
            Assert.Equal(10f, Plugin.CastMax.Value);
        }
        finally { Plugin.Bind(Game.Plugin.Config); Plugin.Verbose.Value = true; }
        // Once the finally rebinds the live config, Chance is 100 again.
        Assert.Equal(100f, Plugin.Chance.Value);
    }

    [Fact]
    public void WithoutTheMentalistNothingIsRegistered()
    {
        _ = Game.Plugin;
        var mentalist = Resources.Assets["Enemies/Enemy - Floater"];
        // The count is taken before the removal, so the check can show that registering added
        // nothing.
        int before = REPOLib.Modules.Enemies.Registered.Count;
        Resources.Assets.Remove("Enemies/Enemy - Floater");
        Game.Log.Clear();
        // The prefab is put back in the finally even if Register throws, because the asset table
        // is shared by all tests.
        try { Shell.Register(); }
        finally { Resources.Assets["Enemies/Enemy - Floater"] = mentalist; }
        Assert.True(Game.Logged("couldn't find the Mentalist prefab"));
        Assert.Equal(before, REPOLib.Modules.Enemies.Registered.Count);
        Assert.False(Game.Logged("registered:"));
    }
}
