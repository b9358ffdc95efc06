// Stand-in for the host game's enemy classes (global namespace): EnemyParent with spawn/despawn and
// its timers, Enemy and its states, health, stun, the navmesh agent wrapper, the rigidbody that
// follows the controller, spawn and investigate states, setups, rarity and the director that spawns
// registered setups when a level starts. Plain, computed behaviour only.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public enum EnemyState { None, Spawn, Roaming, ChasePrepare, Chase, LookUnder, ChaseSlow, Stunned, Sneak, Despawn, Leave }
public enum EnemyType { VeryLight, Light, Medium, Heavy, VeryHeavy }

public class RarityPreset : ScriptableObject { public float chance = 100f; }

/// <summary>A prefab registered with the network layer under an id.</summary>
public class PrefabRef
{
    public string PrefabName;
    public GameObject Prefab;
}

public class EnemySetup : ScriptableObject
{
    public RarityPreset rarityPreset;
    public bool levelsCompletedCondition;
    public int levelsCompletedMin, levelsCompletedMax, runsPlayed;
    public List<PrefabRef> spawnObjects = new();
}

public class GrabForce : ScriptableObject { public float amount = 1f; }

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public string enemyName = "Enemy";
    public string enemyNameLocalized;
    public Difficulty difficulty;
    public float actionMultiplier = 1f;
    public GameObject EnableObject;
    public Enemy Enemy;
    public bool Spawned;
    public float SpawnedTimer, DespawnedTimer;
    /// <summary>Set by the director's forced leave; read by SemiFunc.EnemyForceLeave.</summary>
    public bool forceLeave;
    public EnemySetup setup;
    /// <summary>Where the next spawn places it, when something chose a spot.</summary>
    public Vector3? spawnSpot;
    public PhotonView photonView => GetComponent<PhotonView>();

    public void Spawn()
    {
        if (Spawned) return;
        Spawned = true;
        SpawnedTimer = Random.Range(240f, 360f);
        forceLeave = false;
        EnableObject.SetActive(true);
        Enemy.CurrentState = EnemyState.Spawn;
        if (Enemy.Health) Enemy.Health.Revive();
        var spawn = Enemy.GetComponent<EnemyStateSpawn>();
        if (spawn) spawn.OnSpawn.Invoke();
        if (Enemy.CurrentState == EnemyState.Spawn) Enemy.CurrentState = EnemyState.Roaming;
    }
    internal void Spawn(Vector3 spot) { spawnSpot = spot; Spawn(); }

    public void Despawn()
    {
        if (!Spawned) return;
        Spawned = false;
        DespawnedTimer = Random.Range(30f, 60f);
        Enemy.CurrentState = EnemyState.Despawn;
        EnableObject.SetActive(false);
    }

    void Update()
    {
        if (Spawned)
        {
            SpawnedTimer -= Time.deltaTime;
            if (SpawnedTimer <= 0f && Enemy.CurrentState != EnemyState.Despawn) Enemy.CurrentState = EnemyState.Despawn;
        }
        else if (DespawnedTimer > 0f)
        {
            DespawnedTimer -= Time.deltaTime;
            if (DespawnedTimer <= 0f) Spawn();
        }
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public EnemyHealth Health;
    public bool HasHealth => Health;
    public EnemyStateStunned StateStunned;
    public bool HasStateStunned => StateStunned;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyRigidbody Rigidbody;
    public EnemyState CurrentState;
    public bool EnemyNearMusic = true;
    public Transform CenterTransform;
    public EnemyType Type = EnemyType.Medium;

    public bool IsStunned() => StateStunned && StateStunned.Stunned;

    public void EnemyTeleported(Vector3 position)
    {
        transform.position = position;
        if (NavMeshAgent) NavMeshAgent.Warp(position, false);
        if (Rigidbody) Rigidbody.Snap();
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100, healthCurrent = 100;
    public bool dead, spawnValuable = true;
    public GameObject meshParent;
    public UnityEvent onHurt = new(), onDeath = new();
    public float resistance, resistanceUntil;

    void Awake() => healthCurrent = health;
    internal void Revive() { dead = false; healthCurrent = health; }
    public void OverrideDamageResistance(float share, float time) { resistance = share; resistanceUntil = Time.time + time; }

    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (dead || damage <= 0) return;
        if (Time.time < resistanceUntil) damage = Mathf.RoundToInt(damage * (1f - Mathf.Clamp01(resistance)));
        if (damage <= 0) return;
        healthCurrent -= damage;
        onHurt.Invoke();
        if (healthCurrent <= 0) { healthCurrent = 0; dead = true; onDeath.Invoke(); }
    }
}

public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer, disabledUntil;
    public bool Stunned => stunTimer > 0f;
    public void Set(float time) { if (Time.time >= disabledUntil) stunTimer = Mathf.Max(stunTimer, time); }
    public void OverrideDisable(float time) { disabledUntil = Time.time + time; stunTimer = 0f; }
    void Update() { if (stunTimer > 0f) stunTimer -= Time.deltaTime; }
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent;
    public float DefaultSpeed = 2f, DefaultAcceleration = 8f;
    float overrideUntil, disabledUntil;
    public Vector3 AgentVelocity => Agent && Agent.enabled ? Agent.velocity : Vector3.zero;

    public void SetDestination(Vector3 to) { if (Agent && Agent.enabled && Time.time >= disabledUntil) Agent.SetDestination(to); }
    public void ResetPath() { if (Agent && Agent.enabled) Agent.ResetPath(); }
    public void OverrideAgent(float speed, float acceleration, float time)
    {
        if (!Agent) return;
        Agent.speed = speed; Agent.acceleration = acceleration; overrideUntil = Time.time + time;
    }
    public void Warp(Vector3 position, bool keepPath = false) { if (Agent) { if (!Agent.Warp(position)) transform.position = position; } }
    public void Disable(float time) { disabledUntil = Time.time + time; if (Agent) { Agent.ResetPath(); Agent.enabled = false; } }

    void Update()
    {
        if (!Agent) return;
        if (!Agent.enabled && Time.time >= disabledUntil) { Agent.enabled = true; Agent.Warp(transform.position); }
        if (Time.time >= overrideUntil) { Agent.speed = DefaultSpeed; Agent.acceleration = DefaultAcceleration; }
    }
}

public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public PhysGrabObject physGrabObject;
    public Transform followTarget;
    public float notMovingTimer;
    public GrabForce grabForceNeeded;
    public float grabTimeNeeded = 1f, grabStrengthTime = 1f, grabTimeMax = 3f;
    public bool grabStun, grabOverride;
    public float positionSpeedIdle = 5f, positionSpeedChase = 5f, rotationSpeedIdle = 2f, rotationSpeedChase = 2f;
    Vector3 last;

    internal void Snap()
    {
        if (!followTarget) return;
        transform.SetPositionAndRotation(followTarget.position, followTarget.rotation);
        last = transform.position;
    }

    // follows the controller's follow point; counts the time it has not moved
    void FixedUpdate()
    {
        if (!followTarget) return;
        float dt = Time.deltaTime;
        transform.position = Vector3.Lerp(transform.position, followTarget.position, 1f - Mathf.Exp(-positionSpeedChase * dt));
        transform.rotation = Quaternion.Slerp(transform.rotation, followTarget.rotation, 1f - Mathf.Exp(-rotationSpeedChase * 2f * dt));
        if ((transform.position - last).magnitude / Mathf.Max(dt, 1e-4f) < 0.1f) notMovingTimer += dt; else notMovingTimer = 0f;
        last = transform.position;
    }
}

public class EnemyStateSpawn : MonoBehaviour { public UnityEvent OnSpawn = new(); }

public class EnemyStateInvestigate : MonoBehaviour
{
    public UnityEvent onInvestigateTriggered = new();
    public Vector3 onInvestigateTriggeredPosition;
    public float rangeMultiplier = 1f;

    // the host heard something: a noise within range sets this enemy investigating
    public void Set(Vector3 position, float range)
    {
        if (Vector3.Distance(transform.position, position) > range * rangeMultiplier) return;
        onInvestigateTriggeredPosition = position;
        onInvestigateTriggered.Invoke();
    }
}

public class EnemyOnScreen : MonoBehaviour { public Transform[] points = new Transform[0]; }

public class EnemyFloater : MonoBehaviour { public Transform visuals; }

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    /// <summary>The registered setups the director rolls for each level.</summary>
    public static readonly List<EnemySetup> Pool = new();
    public List<EnemyParent> enemiesSpawned = new();
    public float spawnIdlePauseTimer;

    // setups whose conditions hold, each rolled by its chance
    public void SpawnForLevel(int levelsCompleted, int runsPlayed)
    {
        foreach (var setup in Pool)
        {
            if (!setup) continue;
            if (setup.levelsCompletedCondition && (levelsCompleted < setup.levelsCompletedMin || (setup.levelsCompletedMax > 0 && levelsCompleted > setup.levelsCompletedMax))) continue;
            if (runsPlayed < setup.runsPlayed) continue;
            float chance = setup.rarityPreset ? setup.rarityPreset.chance : 100f;
            if (Random.value * 100f >= chance) continue;
            foreach (var prefab in setup.spawnObjects)
            {
                var parent = Create(prefab.Prefab, setup, AssetManager.instance.physDisabledPosition, Quaternion.identity);
                if (parent) parent.Spawn();
            }
        }
        spawnIdlePauseTimer = 3f;
    }

    // a despawned copy of an enemy prefab, listed as spawned in this level
    public EnemyParent Create(GameObject prefab, EnemySetup setup, Vector3 position, Quaternion rotation)
    {
        if (!prefab) return null;
        var copy = Object.Instantiate(prefab, transform);
        copy.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        var parent = copy.GetComponent<EnemyParent>();
        if (!parent) { Object.Destroy(copy); return null; }
        parent.setup = setup;
        parent.EnableObject.SetActive(false);
        copy.SetActive(true);
        parent.Spawned = false;
        parent.DespawnedTimer = 0f;
        parent.Enemy.transform.SetPositionAndRotation(position, rotation);
        if (parent.Enemy.Rigidbody) parent.Enemy.Rigidbody.Snap();
        enemiesSpawned.Add(parent);
        return parent;
    }

    void Update() { if (spawnIdlePauseTimer > 0f) spawnIdlePauseTimer -= Time.deltaTime; }
}
