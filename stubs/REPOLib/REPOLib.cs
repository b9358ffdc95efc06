// Stand-in for the REPOLib enemy library: EnemyContent, RegisterEnemy (the setup joins the host's
// enemy pool), RegisterNetworkPrefab (a prefab recorded under its id) and SpawnEnemy (instantiates
// a setup's prefabs at a spot, lists them with the director, spawns them or leaves them despawned).
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        [SerializeField] EnemySetup _setup;
        public EnemySetup Setup => _setup;
        public List<GameObject> SpawnObjects = new();
    }
}

namespace REPOLib.Modules
{
    using REPOLib.Objects.Sdk;

    public static class NetworkPrefabs
    {
        public static readonly Dictionary<string, GameObject> Registered = new();
        public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab)
        {
            if (string.IsNullOrEmpty(prefabId) || !prefab || Registered.ContainsKey(prefabId)) return null;
            Registered[prefabId] = prefab;
            return new PrefabRef { PrefabName = prefabId, Prefab = prefab };
        }
    }

    public static class Enemies
    {
        public static readonly List<EnemySetup> Registered = new();

        public static void RegisterEnemy(EnemyContent content)
        {
            if (!content || !content.Setup) return;
            var setup = content.Setup;
            foreach (var go in content.SpawnObjects)
                if (go) setup.spawnObjects.Add(NetworkPrefabs.RegisterNetworkPrefab("Enemies/" + go.name, go) ?? new PrefabRef { PrefabName = go.name, Prefab = go });
            Registered.Add(setup);
            EnemyDirector.Pool.Add(setup);
        }

        public static List<EnemyParent> SpawnEnemy(EnemySetup setup, Vector3 position, Quaternion rotation, bool spawnDespawned)
        {
            if (!setup || !EnemyDirector.instance || !LevelGenerator.Instance) return null;
            var spawned = new List<EnemyParent>();
            foreach (var prefab in setup.spawnObjects)
            {
                var parent = EnemyDirector.instance.Create(prefab.Prefab, setup, position, rotation);
                if (!parent) continue;
                if (!spawnDespawned) parent.Spawn(position);
                spawned.Add(parent);
            }
            return spawned;
        }
    }
}
