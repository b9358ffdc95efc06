/*
 * Builds two enemy prefabs at load time by cloning the Mentalist ("Enemy - Floater") prefab,
 * stripping its visuals, audio and floater AI, and giving each clone its own brain component,
 * health, weight and an upright capsule body. Register must run before anything reads Setup or
 * ThrallSetup. Build reshapes each clone in a fixed order: it destroys parts first, then silences
 * listeners and repairs references that pointed at what was destroyed. The Necromancer is
 * registered through REPOLib as a normal enemy, with rarity and level and run conditions taken
 * from config. The thrall is registered only as a network prefab behind a setup of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;
using UnityEngine.Animations;

namespace CysaVel;

internal static class Shell
{
    /// <summary>
    /// The Necromancer clone's enemyName. All filters the director's spawned list by it, so
    /// changing it changes which enemies are counted as his.
    /// </summary>
    internal const string Name = "Haelnak";
    internal const string PrefabName = "Enemy - Necromancer";
    internal const string ThrallName = "Necromancer Thrall";
    internal const string ThrallPrefabName = "Enemy - Necromancer Thrall";

    // The rigidbody and the follow target are lifted by the body height; the capsule is centred on them.
    internal const float NecroCapsule = 1.85f;
    internal const float NecroRadius = 0.4f;
    internal const float ThrallCapsule = 1.3f;
    internal const float ThrallRadius = 0.3f;
    /// <summary>
    /// The capsule is centred this far above the enemy's root, so its bottom clears the root by
    /// 1.075 - 1.85/2 = 0.15. For the thrall the clearance is 0.7 - 1.3/2 = 0.05.
    /// </summary>
    internal static float NecroBodyHeight => 1.075f;
    internal static float ThrallBodyHeight => 0.7f;

    /// <summary>
    /// Stays null if the Mentalist prefab can't be loaded, because Register returns before creating
    /// it.
    /// </summary>
    internal static EnemySetup? Setup { get; private set; }
    /// <summary>
    /// Stays null when network registration fails, so callers must check it before spawning a
    /// thrall.
    /// </summary>
    internal static EnemySetup? ThrallSetup { get; private set; }

    internal static void Register()
    {
        var mentalist = Resources.Load<GameObject>("Enemies/Enemy - Floater");
        if (!mentalist) { Plugin.Log.LogError("couldn't find the Mentalist prefab to build on; the Necromancer won't spawn"); return; }
        // Robe and Duck only lend weight values, and either may be null; Build accepts a null
        // weight.
        var robe = Resources.Load<GameObject>("Enemies/Enemy - Robe");
        var duck = Resources.Load<GameObject>("Enemies/Enemy - Duck");

        // The holder is inactive, so the clones parented under it stay dormant templates.
        // DontDestroyOnLoad keeps them across scene loads.
        var holder = new GameObject("Necromancer Templates") { hideFlags = HideFlags.HideAndDontSave };
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);

        // ---- the Necromancer
        var necro = UnityEngine.Object.Instantiate(mentalist, holder.transform);
        necro.name = PrefabName;
        Build(necro, robe, false);

        // ---- the thrall
        var thrall = UnityEngine.Object.Instantiate(mentalist, holder.transform);
        thrall.name = ThrallPrefabName;
        // The thrall takes the Duck's weight and falls back to the Robe's when the Duck prefab is
        // missing.
        Build(thrall, duck ? duck : robe, true);

        // ---- his spawn rules
        var rarity = ScriptableObject.CreateInstance<RarityPreset>();
        rarity.name = "Necromancer Rarity";
        // The config value is copied once here, so later changes to Chance don't reach the spawn
        // rules.
        rarity.chance = Plugin.Chance.Value;

        Setup = ScriptableObject.CreateInstance<EnemySetup>();
        Setup.name = PrefabName;
        Setup.rarityPreset = rarity;
        // The levels-completed condition is switched on only when MinLevel is above zero.
        Setup.levelsCompletedCondition = Plugin.MinLevel.Value > 0;
        Setup.levelsCompletedMin = Plugin.MinLevel.Value;
        Setup.levelsCompletedMax = 0;
        Setup.runsPlayed = Plugin.MinRuns.Value;
        // Marks both ScriptableObjects so an unused-asset sweep doesn't unload them.
        rarity.hideFlags = Setup.hideFlags = HideFlags.DontUnloadUnusedAsset;

        var content = ScriptableObject.CreateInstance<EnemyContent>();
        // EnemyContent keeps its setup in the private field _setup, which is set by reflection. If
        // that field is renamed, AccessTools.Field finds nothing and this line throws.
        AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(content, Setup);
        content.SpawnObjects.Add(necro);
        Enemies.RegisterEnemy(content);

        // ---- the thrall is a network prefab of its own, spawned through a setup that no level rolls
        var netPrefab = NetworkPrefabs.RegisterNetworkPrefab("Enemies/Enemy - Necromancer Thrall", thrall);
        if (netPrefab == null) { Plugin.Log.LogError("couldn't register the thrall; nothing will rise"); }
        else
        {
            ThrallSetup = ScriptableObject.CreateInstance<EnemySetup>();
            ThrallSetup.name = ThrallPrefabName;
            // This setup is attached to no level's spawn rules, so the thrall appears only when
            // spawned through ThrallSetup.
            ThrallSetup.spawnObjects = [netPrefab];
            ThrallSetup.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }

        Plugin.Debug($"registered: tier {Plugin.Tier.Value}, chance {Plugin.Chance.Value}, from {Plugin.MinLevel.Value} levels completed, {Plugin.MinRuns.Value} runs played; thrall {(ThrallSetup != null ? "ready" : "missing")}");
    }

    /// <summary>
    /// Reshapes a cloned template in place. It renames it and removes the Mentalist's visuals,
    /// audio and AI. It adds Brain or Thrall, points leftover references at the centre, and sets
    /// health and weight. It then lifts the body onto an upright capsule and places the eye, centre
    /// and feet points from its root. The destroy step must come before the listener and reference
    /// sweeps, because those sweeps find what was destroyed by testing for dead objects.
    /// </summary>
    static void Build(GameObject template, GameObject? weight, bool isThrall)
    {
        var parent = template.GetComponent<EnemyParent>();
        parent.enemyName = isThrall ? ThrallName : Name;
        // cleared so the cloned prefab's localized name isn't shown
        parent.enemyNameLocalized = null;
        // The thrall is always Difficulty1. For the Necromancer, Tier 1 maps to Difficulty1, 3 to
        // Difficulty3, and any other value, including out-of-range ones, to Difficulty2.
        parent.difficulty = isThrall ? EnemyParent.Difficulty.Difficulty1 : (Plugin.Tier.Value == 1 ? EnemyParent.Difficulty.Difficulty1 : Plugin.Tier.Value == 3 ? EnemyParent.Difficulty.Difficulty3 : EnemyParent.Difficulty.Difficulty2);
        if (isThrall) { parent.actionMultiplier = 0; }

        var enemy = parent.EnableObject.transform;
        var controller = enemy.Find("Controller");
        var rigidbody = enemy.Find("Rigidbody");

        // DestroyImmediate is needed here because a deferred Destroy would leave these objects
        // alive until the frame ends. The sweeps below would then still see them as live.
        UnityEngine.Object.DestroyImmediate(enemy.Find("[VISUALS]").gameObject);
        UnityEngine.Object.DestroyImmediate(enemy.Find("[AUDIO]").gameObject);
        UnityEngine.Object.DestroyImmediate(controller.GetComponent<EnemyFloater>());

        foreach (var parentConstraint in template.GetComponentsInChildren<ParentConstraint>(true))
        {
            parentConstraint.constraintActive = false;
        }

        // Runs after the destroys, so listeners targeting the removed visuals or the floater
        // script already read as destroyed.
        foreach (var behaviour in template.GetComponentsInChildren<MonoBehaviour>(true))
        {
            SilenceDeadListeners(behaviour);
        }

        MonoBehaviour brain = isThrall ? controller.gameObject.AddComponent<Thrall>() : controller.gameObject.AddComponent<Brain>();
        var photon = controller.GetComponent<PhotonView>();
        // Registering the brain as an observed component lets Photon call its serialization. The
        // Contains check keeps it from being added twice.
        if (!photon.ObservedComponents.Contains(brain)) photon.ObservedComponents.Add(brain);

        var enemyScript = controller.GetComponent<Enemy>();
        enemyScript.EnemyNearMusic = false;     // his music is Theme.cs
        var center = rigidbody.Find("Center");
        enemyScript.CenterTransform = center;
        // The on-screen check now samples only the centre point.
        controller.GetComponent<EnemyOnScreen>().points = [center];

        // Anything still pointing at the removed visuals is pointed at the centre instead.
        RepairDangling(template, center);

        var health = controller.GetComponent<EnemyHealth>();
        // A config value of zero or below still yields 1 health.
        health.health = Mathf.Max(1, isThrall ? Plugin.ThrallHealth.Value : Plugin.Health.Value);
        health.meshParent = null;
        if (isThrall) { health.spawnValuable = false; }

        // ---- his weight, taken from a heavier enemy
        var body = rigidbody.GetComponent<EnemyRigidbody>();
        // With a null weight both lookups stay null, and the Mentalist's own grab and mass values
        // are kept, as the debug line reports.
        var weightBody = weight ? weight.GetComponentInChildren<EnemyRigidbody>(true) : null;
        var weightEnemy = weight ? weight.GetComponentInChildren<Enemy>(true) : null;
        if (weightBody)
        {
            body.grabForceNeeded = weightBody.grabForceNeeded;
            body.grabTimeNeeded = weightBody.grabTimeNeeded;
            body.grabStrengthTime = weightBody.grabStrengthTime;
            body.grabTimeMax = weightBody.grabTimeMax;
            rigidbody.GetComponent<Rigidbody>().mass = weightBody.GetComponent<Rigidbody>().mass;
        }
        if (weightEnemy) { enemyScript.Type = weightEnemy.Type; }
        body.grabStun = isThrall;
        body.grabOverride = false;
        // The chained assignment gives idle and chase the same speed.
        body.positionSpeedIdle = body.positionSpeedChase = isThrall ? 10f : 12f;
        body.rotationSpeedIdle = body.rotationSpeedChase = 3f;
        Plugin.Debug($"{parent.enemyName}: weight from {(weight ? weight.name : "the Mentalist")}, {enemyScript.Type}, force {(body.grabForceNeeded ? body.grabForceNeeded.amount : 0f):0.##}, mass {rigidbody.GetComponent<Rigidbody>().mass:0.#}");

        // ---- the shift
        float capsule = isThrall ? ThrallCapsule : NecroCapsule;
        float bodyHeight = isThrall ? ThrallBodyHeight : NecroBodyHeight;

        // The follow target and the rigidbody are raised by the same height, which keeps them
        // aligned while the capsule centred on the rigidbody sits above the root.
        controller.Find("Follow Parent/Follow").localPosition = new Vector3(0, bodyHeight, 0);
        rigidbody.localPosition = new Vector3(0, bodyHeight, 0);

        var collider = rigidbody.Find("Collider");
        collider.localPosition = Vector3.zero;
        var column = collider.GetComponent<CapsuleCollider>();
        column.center = Vector3.zero;
        // Direction 1 is the Y axis, so the capsule stands upright.
        column.direction = 1;
        column.height = capsule;
        column.radius = isThrall ? ThrallRadius : NecroRadius;

        // Points below are placed relative to the rigidbody, so feetY brings them back down to the
        // root.
        float feetY = -bodyHeight;

        // Eye height comes from the loaded clips, clamped to a sane range.
        Clips.Load();
        // For example, an EyeHeight of 2.5 clamps to 2.2, which puts the vision point at -1.075 +
        // 2.2 = 1.125 above the rigidbody. The thrall uses its capsule length as eye height.
        float eye = isThrall ? ThrallCapsule : Mathf.Clamp(Clips.EyeHeight, 1.5f, 2.2f);

        // The Necromancer's centre ends up at -1.075 + 1.2 = 0.125 above the rigidbody origin, and
        // the thrall's at -0.7 + 0.85 = 0.15.
        rigidbody.Find("Center").localPosition = new Vector3(0, feetY + (isThrall ? 0.85f : 1.2f), 0);
        rigidbody.Find("Kill Look At").localPosition = new Vector3(0, feetY + eye, 0.12f);
        rigidbody.Find("Vision Transform").localPosition = new Vector3(0, feetY + eye, 0.15f);
        rigidbody.Find("Feet Transform").localPosition = new Vector3(0, feetY, 0);
    }

    // A component field pointing into the Mentalist's visuals is dead after the sweep above.
    static void RepairDangling(GameObject template, Transform center)
    {
        // Visits every behaviour, including inactive ones, and climbs each type's base chain,
        // stopping at MonoBehaviour so Unity's own fields are left alone. DeclaredOnly makes each
        // level report only its own fields, so no field is visited twice.
        foreach (var behaviour in template.GetComponentsInChildren<MonoBehaviour>(true))
        {
            var where = behaviour.GetType();
            for (; where != null && where != typeof(MonoBehaviour); where = where.BaseType)
            {
                foreach (var f in where.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (!typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType)) { continue; }
                    var holds = f.GetValue(behaviour) as UnityEngine.Object;
                    // a destroyed object is still referenced but converts to false
                    if (holds is null || holds) { continue; }
                    // A dead Transform field is redirected to the centre, and any other dead
                    // object field is nulled with a warning. Null and live references are left
                    // untouched.
                    if (f.FieldType == typeof(Transform)) { f.SetValue(behaviour, center); Plugin.Debug($"template: {where.Name}.{f.Name} pointed into the Mentalist's visuals; now the centre"); }
                    else { f.SetValue(behaviour, null); Plugin.Log.LogWarning($"template: {where.Name}.{f.Name} pointed into the Mentalist's visuals; now null"); }
                }
            }
        }
    }

    // Persistent event listeners whose target is gone are switched off.
    static void SilenceDeadListeners(MonoBehaviour behaviour)
    {
        // Skips a behaviour that has already been destroyed.
        if (!behaviour) { return; }
        for (var type = behaviour.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
        {
            foreach (var field in type.GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                if (!typeof(UnityEngine.Events.UnityEventBase).IsAssignableFrom(field.FieldType)) { continue; }
                if (field.GetValue(behaviour) is not UnityEngine.Events.UnityEventBase events) { continue; }
                // Dead listeners are switched Off rather than removed, so the listener indices
                // stay stable while looping.
                for (int i = 0; i < events.GetPersistentEventCount(); i++)
                {
                    if (!events.GetPersistentTarget(i)) { events.SetPersistentListenerState(i, UnityEngine.Events.UnityEventCallState.Off); }
                }
            }
        }
    }

    /// <summary>
    /// Yields nothing when there is no director or no spawned list. Destroyed parents are skipped
    /// by the implicit bool check.
    /// </summary>
    static IEnumerable<EnemyParent> Spawned(string name) =>
        EnemyDirector.instance && EnemyDirector.instance.enemiesSpawned != null
            ? EnemyDirector.instance.enemiesSpawned.Where(p => p && p.enemyName == name)
            : [];

    /// <summary>
    /// Also requires a Brain somewhere under the parent, inactive children included.
    /// </summary>
    internal static IEnumerable<EnemyParent> All() => Spawned(Name).Where(p => p.GetComponentInChildren<Brain>(true));

    /// <summary>
    /// GetComponentInChildren without true finds only an active Brain, so an inactive one comes
    /// back null and is filtered out along with any Brain that isn't Alive.
    /// </summary>
    internal static IEnumerable<Brain> Living() => All().Where(p => p.Spawned).Select(p => p.GetComponentInChildren<Brain>()).Where(b => b && b.Alive);
}
