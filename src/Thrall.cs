/*
 * Runs an undead enemy on top of an existing game enemy and ties it to a dead player's identity
 * and, optionally, to that player's head. The host reserves or spawns a despawned body (Reserve),
 * binds the soul and rise spot (Bind, Raised), and the enemy's spawn event then calls OnSpawn to
 * raise it. From there, Think runs a mode machine each frame: rise, roam or investigate, chase,
 * swipe, recover, search, crumble and down. Beside it runs a second machine for the head: waiting,
 * pulling, on, tug, none. Other machines get mode, soul view ID, colour and head state through
 * OnPhotonSerializeView, and get sounds, swipes, hits and head changes through RPCs, all drawn by
 * ThrallBody. A static registry and a static head-to-thrall map are shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;

namespace CysaVel;

/// <summary>
/// Một xác sống dựng từ quái vật có sẵn. Máy chủ chạy bộ não, các máy khác chỉ nhìn thấy.
/// </summary>
internal sealed class Thrall : MonoBehaviour, IPunObservable
{
    /// <summary>
    /// Seconds used in three places: the gap between the strike and Recover in Swipe, the pull time
    /// when a tugged head is let go, and the blend time when a client catches its head up. For
    /// example, a wind-up of 0.5 s means the swipe strikes at 0.5 s and enters Recover at 0.85 s.
    /// </summary>
    private const float SnapBack = 0.35f;

    /// <summary>
    /// Say and ThrallSayRPC index into this array by position: 0 for groans, 1 for attacks, 2 for
    /// hits. The index travels as a byte, so the order must be the same on every machine.
    /// </summary>
    private static readonly string[] Sets = { "thrall_groan", "thrall_attack", "thrall_hit" };

    /// <summary>
    /// Every instance adds itself in Awake and removes itself in OnDestroy. Reserve, HasThrall and
    /// Keep scan it, so entries can be destroyed objects and are checked with Unity's bool
    /// conversion.
    /// </summary>
    private static readonly List<Thrall> all = new();

    private Enemy enemy;
    private EnemyParent parent;
    private PhotonView view;
    private ThrallBody body;
    private Sight sight;
    private Transform feet;
    private Transform physics;
    /// <summary>
    /// -1 means no networked soul (single player, or no player). Clients resolve the avatar from
    /// this ID.
    /// </summary>
    private int soulView = -1;
    /// <summary>
    /// Starts at -2 so it differs from any soulView. OnDisable resets it to -2, so the next soul
    /// that arrives in the stream renames and repaints the body.
    /// </summary>
    private int shownView = -2;

    // ---- neo chờ sẵn ---------------------------------------------------------
    private float nextNavCheck;
    /// <summary>Bộ não đã gọi xác này dậy.</summary>
    internal Brain Master;
    /// <summary>
    /// Set by Reserve and cleared by OnSpawn on the host. An OnSpawn that finds it false sends the
    /// body straight back down, and Release clears it for a body that is lying down.
    /// </summary>
    private bool reserved;

    internal ThrallMode Mode => mode;

    /// <summary>
    /// Needs a living health component, a spawned parent and any mode except Crumble, so a thrall
    /// that is still rising counts as alive once spawned.
    /// </summary>
    internal bool Alive => enemy && enemy.Health && !enemy.Health.dead && parent && parent.Spawned && mode != ThrallMode.Crumble;

    /// <summary>Đang chỗi dậy chưa chạm nền. Giết được, nhắm được; chưa đi, chưa đòi được đầu.</summary>
    internal bool Rising => mode == ThrallMode.Rise;

    internal Enemy Enemy => enemy;

    // ---- linh hồn -------------------------------------------------------------
    private bool debugSoul;
    /// <summary>
    /// On clients it stays null, and SoulAvatar resolves the player from soulView instead.
    /// </summary>
    private PlayerAvatar soul;      // chỉ máy chủ có
    private int colour;
    private bool fromPortal;
    private Vector3 riseSpot;

    // ---- bộ não ---------------------------------------------------------------
    private ThrallMode mode = ThrallMode.Down;
    private float modeAt;
    private float nextSwipe;
    private float nextGroan;
    private float nextHunch;
    private float lookAroundUntil;

    private PlayerAvatar target;
    private Vector3 lastSeen;
    /// <summary>
    /// Starts far in the past, so "seen within 4 s" tests fail until a real sighting. Search also
    /// uses lastSeenAt &gt; 0 to mean "seen at least once".
    /// </summary>
    private float lastSeenAt = -99f;

    // ---- đường chân ----------------------------------------------------------
    private Vector3 goal;
    private Vector3 aim;
    // Tiếng vừa nghe thấy; chỉ máy chủ giữ.
    private Vector3? noise;
    private bool hasGoal;
    private bool struck;
    private bool wasStunned;
    private float speed;
    private Quaternion facing;
    // ---- gáy và cái đầu -------------------------------------------------------
    private HeadState headState;
    /// <summary>
    /// When the current head state began. Pulling compares the time since then with headFor.
    /// </summary>
    private float headSince;
    private float headFor;
    private float tugHeld;
    /// <summary>
    /// The time handed to Bind. In Waiting, a head last held after this moment is treated as taken
    /// by the team.
    /// </summary>
    private float headFrom;
    /// <summary>
    /// Where the head lay when the thrall rose. If it has moved more than 3 m by the time it is
    /// judged stuck, the head is abandoned instead of brought over.
    /// </summary>
    private Vector3 headLay;
    /// <summary>
    /// The head state from the host's stream on clients, kept apart from headState so HeadCatchUp
    /// can compare it with what Crown shows.
    /// </summary>
    private int streamedHead;
    /// <summary>
    /// For headMismatch, stuckSince and offSince, -1 means no timer is running. A time value marks
    /// when the condition was first seen.
    /// </summary>
    private float headMismatch = -1f;
    private float stuckSince = -1f;
    private float offSince = -1f;
    /// <summary>
    /// Maps each head to the thrall that last claimed it. An entry only blocks other thralls while
    /// that thrall's headState is not None.
    /// </summary>
    private static readonly Dictionary<PlayerDeathHead, Thrall> claimed = new();

    /// <summary>Cái đầu này có đang bị một xác sống giữ không.</summary>
    internal static bool Claimed(PlayerDeathHead h)
    {
        // A stale entry counts as unclaimed: its thrall is destroyed, or it has gone back to
        // HeadState.None.
        return h && claimed.TryGetValue(h, out Thrall by)
            && by && by.headState != HeadState.None;
    }

    /// <summary>Người chơi này đã có xác sống đang dậy hoặc còn sống chưa.</summary>
    internal static bool HasThrall(PlayerAvatar p)
    {
        foreach (Thrall t in all)
        {
            if (!t || t.soul != p) continue;
            // A rising thrall is included even before its parent is spawned, so a player in the
            // middle of a rise is not given a second one.
            if (t.Alive || t.Rising) return true;
        }
        return false;
    }

    /// <summary>
    /// A thrall risen from a portal (Bind was given a facing) reaches at least FindRange + 6. For
    /// example, HeadReach 5 and FindRange 10 give 16 m; an ordinary rise uses 5 m.
    /// </summary>
    private float HeadReach => fromPortal ? Mathf.Max(Plugin.HeadReach.Value, Plugin.FindRange.Value + 6f) : Plugin.HeadReach.Value;

    // ---- giới thiệu ----------------------------------------------------------
    private void Awake()
    {
        all.Add(this);

        enemy = GetComponent<Enemy>();
        view = GetComponent<PhotonView>();
        parent = GetComponentInParent<EnemyParent>(true);

        // Expects a sibling named "Rigidbody" with a "Feet Transform" child. The body visuals
        // attach to it, and the feet position is used while stunned.
        Transform rb = transform.parent.Find("Rigidbody");
        physics = rb;
        feet = rb.Find("Feet Transform");

        body = ThrallBody.Create(rb);
        body.Enemy = enemy;
        body.Thrall = this;

        // Vision range is passed as a lambda, so Sight reads the current config value instead of a
        // copy taken at Awake.
        sight = new Sight(parent ? parent.transform : transform.parent, () => Plugin.ThrallVision.Value);
        facing = transform.rotation;

        // The spawn event fires on every machine, so OnSpawn runs on clients too. Only its host
        // part is guarded.
        enemy.GetComponent<EnemyStateSpawn>().OnSpawn.AddListener(OnSpawn);

        EnemyHealth health = enemy.GetComponent<EnemyHealth>();
        health.onHurt.AddListener(OnHurt);
        health.onDeath.AddListener(OnDeath);

        EnemyStateInvestigate ears = enemy.GetComponent<EnemyStateInvestigate>();
        // Bodies without an investigate component never hear noises. The position is captured only
        // in the calm modes, so a chase is not interrupted.
        ears?.onInvestigateTriggered.AddListener(() =>
        {
            if (Net.IsHost && mode is ThrallMode.Roam or ThrallMode.Search or ThrallMode.Investigate)
                noise = ears.onInvestigateTriggeredPosition;
        });

    }

    // ---- thêm vào trống -------------------------------------------------------

    /// <summary>
    /// Lấy một cái xác cho lời gọi này: dùng lại cái đang chờ, hoặc sinh một cái mới ở chỗ ẩn.
    /// </summary>
    internal static EnemyParent Reserve(Brain master, Vector3 spot)
    {
        // A body can be reused only if it is despawned, not already reserved, and still listed by
        // the EnemyDirector (Ready).
        Thrall extra = all.FirstOrDefault(t => t && t.parent && !t.parent.Spawned && !t.reserved && Ready(t.parent));
        if (extra)
        {
            extra.reserved = true;
            extra.Master = master;
            Plugin.Debug("thrall: reusing a waiting one");
            return extra.parent;
        }
        // A new body spawns out of sight: at the asset manager's disabled-physics spot, or 50 m
        // below the rise spot if there is no manager.
        Vector3 hide = AssetManager.instance ? AssetManager.instance.physDisabledPosition : spot + Vector3.down * 50f;
        // Only the first parent from the spawn call is used, and the Thrall is looked up beneath
        // it, including inactive children.
        EnemyParent made = Enemies.SpawnEnemy(Shell.ThrallSetup, hide, Quaternion.identity, true)?.FirstOrDefault();
        Thrall fresh = made ? made.GetComponentInChildren<Thrall>(true) : null;
        if (!fresh)
        {
            Plugin.Log.LogWarning("thrall: couldn't spawn one");
            return null;
        }
        // The new body is reserved straight away, so Reserve cannot hand it out twice before it
        // rises.
        fresh.reserved = true;
        fresh.Master = master;
        Plugin.Debug("thrall: spawned a new one, despawned until the rise");
        return made;
    }

    /// <summary>Cái xác chưa dậy nhưng vẫn nằm trong danh sách của EnemyDirector.</summary>
    internal static bool Ready(EnemyParent p)
        => p && !p.Spawned && EnemyDirector.instance
        && EnemyDirector.instance.enemiesSpawned.Contains(p);

    /// <summary>Cái xác này không dậy nữa; trả nó về để lần sau tái dùng.</summary>
    internal static void Release(EnemyParent p)
    {
        Thrall t = p ? p.GetComponentInChildren<Thrall>(true) : null;
        // Only a body lying down is freed. A rising or walking thrall keeps its reservation and
        // master.
        if (!t || t.mode != ThrallMode.Down) return;
        t.reserved = false;
        t.Master = null;
    }

    /// <summary>Giữ các xác đang chờ khỏi bị dọn đi.</summary>
    internal static void Keep()
    {
        // Sets DespawnedTimer on every despawned body each time it is called, so it must be called
        // repeatedly to keep having an effect.
        foreach (Thrall t in all)
            if (t && t.parent && !t.parent.Spawned)
                t.parent.DespawnedTimer = 20f;
    }

    /// <summary>
    /// Gắn linh hồn của người chết vào cái xác này. Máy chủ gọi nó trước khi xác dậy.
    /// </summary>
    internal void Bind(Brain master, PlayerAvatar player, int colourIndex, bool debug,
        Vector3 spot, Vector3? face, float since)
    {
        headFrom = since;
        Master = master;
        soul = player;
        debugSoul = debug;

        // The face direction is taken from a portal facing when one is given, otherwise from the
        // flattened line master → spot. For example, master at the origin and spot (3,5,4) face
        // along (3,0,4). A near-zero vector falls back to world forward.
        Vector3 at = face ?? (master ? Brain.Flat(spot - master.transform.position) : Vector3.zero);
        facing = Quaternion.LookRotation(at.sqrMagnitude > 0.01f ? at : Vector3.forward);
        transform.SetPositionAndRotation(spot, facing);
        // The physics body is placed ThrallBodyHeight above the feet spot, with the same facing.
        physics.SetPositionAndRotation(spot + Vector3.up * Shell.ThrallBodyHeight, facing);
        fromPortal = face.HasValue;

        Raised(player, colourIndex, spot);
    }

    /// <summary>Gắn tên và màu của người chơi lên xác.</summary>
    internal void Raised(PlayerAvatar player, int colourIndex, Vector3 spot)
    {
        colour = colourIndex;
        // Only multiplayer gets a view ID. Marking it as shown keeps Update's client branch from
        // renaming and repainting again.
        soulView = (player && SemiFunc.IsMultiplayer()) ? player.photonView.ViewID : -1;
        riseSpot = spot;
        shownView = soulView;

        Name(player);
        body.Wear(player, colourIndex);
    }

    private void Name(PlayerAvatar player)
    {
        if (parent)
            parent.enemyName = player && !string.IsNullOrEmpty(player.playerName)
                ? "Thrall " + player.playerName : Shell.ThrallName;
    }

    // ---- cái giờ lên ---------------------------------------------------------
    /// <summary>Quái dậy. Máy chủ đặt nó đúng chỗ và kéo nó lên navmesh.</summary>
    private void OnSpawn()
    {
        // Runs on every machine. The visual rise plays everywhere, and only the host goes on to
        // place the body, reset it and start the head logic.
        mode = ThrallMode.Rise;
        modeAt = Time.time;
        body.Rise(riseSpot);

        if (!Net.IsHost) return;
        // A spawn that no ritual reserved, for example the director spawning it by itself, is
        // despawned straight away.
        if (!reserved)
        {
            Plugin.Debug("thrall: spawned without a ritual; sending it back");
            mode = ThrallMode.Down;
            parent.Despawn();
            return;
        }
        reserved = false;

        transform.rotation = facing;
        // The enemy is teleported to the rise spot, pulled onto the navmesh, and given full health
        // before the brain resets its state.
        enemy.EnemyTeleported(riseSpot);
        bool onMesh = OnNavmesh(riseSpot);
        enemy.Health.healthCurrent = enemy.Health.health;

        target = null;
        noise = null;
        hasGoal = false;
        wasStunned = false;
        // The first groan comes 2–5 s after rising, and the first swipe no sooner than 1.5 s.
        nextGroan = Time.time + UnityEngine.Random.Range(2f, 5f);
        nextSwipe = Time.time + 1.5f;
        HeadRisen();

        Log($"risen at {riseSpot}, {(onMesh ? "on the navmesh" : "OFF the navmesh: it can't walk")}");
    }

    /// <summary>Kéo xác lên navmesh nếu nó nằm ngoài; trả về nó có đứng trên navmesh không.</summary>
    private bool OnNavmesh(Vector3 at)
    {
        NavMeshAgent agent = enemy.NavMeshAgent ? enemy.NavMeshAgent.Agent : null;
        if (!agent) return false;

        // Samples within 2 m of the spot. Toggling the agent off and on lets it rebind to the mesh
        // at the new position, and Warp is the fallback if that still fails.
        if (!agent.isOnNavMesh && Nav.Sample(at, 2f, out Vector3 on))
        {
            transform.position = on;
            agent.enabled = false;
            agent.enabled = true;
            if (!agent.isOnNavMesh) agent.Warp(on);
        }
        return agent.isOnNavMesh;
    }

    private void OnHurt()
    {
        body.Hurt();
        // Host only, because Say broadcasts to every machine. About 60% of hits groan.
        if (Net.IsHost && UnityEngine.Random.value < 0.6f) Say(2);
    }

    private void OnDeath()
    {
        body.Collapse();
        // Clients only collapse the visuals. The host drops the head and then lays the body down
        // and despawns it.
        if (!Net.IsHost) return;
        Log("destroyed");
        DropHead("it was destroyed", false);
        Lay();
    }

    /// <summary>Cho xác sụp đổ rồi nằm xuống. Chỉ máy chủ.</summary>
    internal void Crumble(string why)
    {
        // Ignored on clients, when already down or crumbling, and when the parent is not spawned,
        // so it cannot start twice.
        if (!Net.IsHost || mode == ThrallMode.Down || mode == ThrallMode.Crumble
            || !parent || !parent.Spawned) return;
        Log("crumbling: " + why);
        DropHead(why, false);
        mode = ThrallMode.Crumble;
        modeAt = Time.time;
        Stop();
        // Think holds the body still for 1.3 s in Crumble and then calls Lay.
        Send(ThrallCue.Crumble, 0f);
    }

    private void Lay()
    {
        DropHead("it went down", false);
        mode = ThrallMode.Down;
        // Clears the soul, master and view ID, so this body can be reserved and bound again later.
        soul = null;
        debugSoul = false;
        Master = null;
        soulView = -1;
        if (parent && parent.Spawned) parent.Despawn();
    }

    // ---- vòng chạy ------------------------------------------------------------
    private void Update()
    {
        if (Net.IsHost)
        {
            // The host brain only runs once the level is generated, and it runs through Safe.Run
            // under the label "thrall".
            if (LevelGenerator.Instance && LevelGenerator.Instance.Generated)
                Safe.Run("thrall", Think);
            return;
        }

        // Máy khác: đổi tên và màu khi linh hồn mới tới qua khung hình.
        if (soulView != shownView && soulView >= 0)
        {
            // The ID is marked first, so the rename and repaint happen once per new soul.
            shownView = soulView;
            PlayerAvatar p = SemiFunc.PlayerAvatarGetFromPhotonID(soulView);
            Name(p);
            body.Wear(p, colour);
        }
        // Clients keep the head display in line with the host's stream only while the body is
        // spawned.
        if (parent && parent.Spawned) HeadCatchUp();

    }

    // ---- bộ não (máy chủ) -------------------------------------------------------
    private void Enter(ThrallMode m) { if (mode != m) hasGoal = false; mode = m; modeAt = Time.time; }
    /// <summary>
    /// Seconds since the last Enter. Enter also clears hasGoal when the mode actually changes.
    /// </summary>
    private float InMode => Time.time - modeAt;

    private void Think()
    {
        // Refreshed every host frame while the component runs, whatever the mode.
        parent.SpawnedTimer = 300f;
        if (mode == ThrallMode.Down) return;

        if (mode == ThrallMode.Crumble)
        {
            Stop();
            // Both overrides last 0.2 s and are renewed every frame, so they hold for the whole
            // 1.3 s crumble.
            enemy.StateStunned.OverrideDisable(0.2f);
            enemy.Health.OverrideDamageResistance(1f, 0.2f);
            if (InMode >= 1.3f) Lay();
            return;
        }

        if (enemy.CurrentState == EnemyState.Despawn) { Crumble("the level wants it gone"); return; }

        // Debug thralls skip this check. Otherwise the thrall crumbles once its player is gone, or
        // is neither dead nor disabled, which means revived.
        if (!debugSoul && (!soul || (!soul.deadSet && !soul.isDisabled))) { Crumble(soul ? $"{soul.playerName} was revived" : "its player left"); return; }
        if (!Master || !Master.Alive) { Crumble("its master is gone"); return; }

        // While stunned, the agent is held off and the root follows the physics feet. Head logic
        // keeps running, but mode logic, turning and groans are skipped.
        if (enemy.IsStunned())
        {
            if (!wasStunned) { wasStunned = true; Log("stunned"); }
            enemy.NavMeshAgent.Disable(0.1f);
            transform.position = feet.position;
            HeadThink();
            return;
        }
        // On the first frame after a stun, the agent is warped to where the physics body ended up,
        // its path is cleared, and the thrall pauses in Recover.
        if (wasStunned)
        {
            wasStunned = false;
            enemy.NavMeshAgent.Warp(feet.position, false);
            enemy.NavMeshAgent.ResetPath();
            hasGoal = false;
            Enter(ThrallMode.Recover);
        }

        KeepOnNavmesh();
        HeadThink();

        // While a player tugs the head, the mode machine, turning and groans pause. Tugging moves
        // the body itself through GoTo.
        if (headState == HeadState.Tug) return;

        switch (mode)
        {
            case ThrallMode.Rise:
                Stop();
                enemy.StateStunned.OverrideDisable(0.2f);
                // Stays still and unstunnable for 1.2 s, then groans and starts roaming.
                if (InMode >= 1.2f) { Say(0); Enter(ThrallMode.Roam); }
                break;
            case ThrallMode.Chase: Chase(); break;
            case ThrallMode.Swipe: Swipe(); break;
            case ThrallMode.Recover:
                Stop();
                if (InMode >= 0.6f)
                    Enter(target && !target.isDisabled && Time.time - lastSeenAt < 4f ? ThrallMode.Chase : ThrallMode.Search);
                break;
            case ThrallMode.Search: Search(); break;
            default: Wander(); break;
        }

        Turn();
        if (Time.time >= nextGroan)
        {
            // Groans every 6–12 s, or every 3.6–7.2 s while chasing (0.6×).
            nextGroan = Time.time + UnityEngine.Random.Range(6f, 12f) * (mode == ThrallMode.Chase ? 0.6f : 1f);
            Say(0);
        }
    }

    /// <summary>Mỗi giây kiểm tra xác còn trên navmesh không, và kéo nó lên lại nếu được.</summary>
    private void KeepOnNavmesh()
    {
        // Checks at most once a second and never while rising, because OnSpawn already placed the
        // body.
        if (Time.time < nextNavCheck || mode == ThrallMode.Rise) return;
        nextNavCheck = Time.time + 1f;
        NavMeshAgent agent = enemy.NavMeshAgent.Agent;
        if (!agent || !agent.enabled || agent.isOnNavMesh) return;
        Log(OnNavmesh(feet.position) ? "back on the navmesh" : "off the navmesh and nowhere near it");
    }

    private bool Notice()
    {
        // The first avatar Sight returns becomes the target, with a groan and an immediate switch
        // to Chase.
        List<PlayerAvatar> seen = sight.Look(body.Eyes, body.transform.forward, false);
        if (seen.Count == 0) return false;
        target = seen[0];
        lastSeen = target.transform.position;
        lastSeenAt = Time.time;
        Say(0);
        Enter(ThrallMode.Chase);
        Log($"after {target.playerName}");
        return true;
    }

    /// <summary>Đi lang thang, hoặc đi về phía tiếng động vừa nghe.</summary>
    private void Wander()
    {
        if (Notice()) return;

        float roam = Plugin.ThrallRoam.Value;

        // A heard noise takes priority over roaming, at 1.2× roam speed. It ends on arrival
        // (Arrived adds 0.5, so within 2 m), when stuck, or after 20 s in Investigate.
        if (noise.HasValue)
        {
            if (mode != ThrallMode.Investigate) Enter(ThrallMode.Investigate);
            GoTo(noise.Value, roam * 1.2f);
            if (Arrived(1.5f) || Stuck() || InMode > 20f) { noise = null; Enter(ThrallMode.Roam); }
            return;
        }

        if (mode != ThrallMode.Roam) Enter(ThrallMode.Roam);

        // Keeps walking to the current goal until it arrives within 2 m or gets stuck.
        if (hasGoal && !Arrived(1.5f) && !Stuck())
        {
            GoTo(goal, roam);
            return;
        }

        // Level points in the truck are never roam goals. With no points at all, it stands still.
        var nodes = (SemiFunc.LevelPointsGetAll() ?? new List<LevelPoint>()).Where(p => p && !p.Truck).ToList();
        if (nodes.Count == 0) return;

        PlayerAvatar near = World.Targets().OrderBy(p => (p.transform.position - transform.position).sqrMagnitude).FirstOrDefault();
        // At most once every 20 s, it walks to a random one of the 3 level points nearest the
        // closest target player. Otherwise it picks any point at random. For example, with points
        // at 2, 5, 9 and 30 m from the player, the goal is one of the first three.
        Vector3 there = near && Time.time >= nextHunch
            ? nodes.OrderBy(p => (p.transform.position - near.transform.position).sqrMagnitude)
                   .Take(3).OrderBy(_ => UnityEngine.Random.value).First().transform.position
            : nodes[UnityEngine.Random.Range(0, nodes.Count)].transform.position;
        if (near && Time.time >= nextHunch) nextHunch = Time.time + 20f;

        // Clearing hasGoal makes GoTo adopt the new point even if it lies within 0.5 m of the old
        // one.
        hasGoal = false;
        GoTo(there, roam);
    }

    private void Chase()
    {
        if (!target || target.isDisabled || target.deadSet)
        {
            target = null;
            Enter(ThrallMode.Search);
            return;
        }

        // Vision reaches 1.5× further while chasing. The chase is lost after 4 s unseen or when
        // stuck.
        bool visible = sight.Visible(target, body.Eyes, Plugin.ThrallVision.Value * 1.5f);
        if (visible) { lastSeen = target.transform.position; lastSeenAt = Time.time; }
        if (Time.time - lastSeenAt > 4f || Stuck()) { Enter(ThrallMode.Search); return; }

        float d = Brain.Flat(target.transform.position - transform.position).magnitude;
        float height = Mathf.Abs(target.transform.position.y - transform.position.y);
        // Swipes only if the target is visible, within 85% of reach on the flat, within 1.2 m in
        // height, and the cooldown has passed. For example, a reach of 2 m starts swipes at 1.7 m.
        if (visible && d <= Plugin.ThrallReach.Value * 0.85f && height < 1.2f && Time.time >= nextSwipe)
        {
            StartSwipe();
            return;
        }
        // Within 0.5 s of a sighting it follows the live position; after that, the last seen one.
        GoTo(Time.time - lastSeenAt < 0.5f ? target.transform.position : lastSeen, Plugin.ThrallChase.Value);
    }

    private void StartSwipe()
    {
        Stop();
        Enter(ThrallMode.Swipe);
        // The swing direction is fixed at wind-up. Strike uses it for its hit cone and shove, so a
        // target that dodges sideways can escape.
        aim = Brain.Flat(target.transform.position - transform.position).normalized;
        if (aim.sqrMagnitude < 0.01f) aim = transform.forward;
        facing = Quaternion.LookRotation(aim);
        struck = false;
        // The cooldown is at least 0.3 s and the wind-up at least 0.1 s. The wind-up value goes
        // with the cue, so clients animate the same duration.
        nextSwipe = Time.time + Mathf.Max(0.3f, Plugin.ThrallCooldown.Value);
        Send(ThrallCue.Swipe, Mathf.Max(0.1f, Plugin.ThrallWindUp.Value));
        Say(1);
    }

    private void Swipe()
    {
        Stop();
        float wind = Mathf.Max(0.1f, Plugin.ThrallWindUp.Value);
        // Strikes exactly once per swipe, when InMode reaches the wind-up.
        if (!struck && InMode >= wind)
        {
            struck = true;
            Strike();
        }
        if (InMode >= wind + SnapBack) Enter(ThrallMode.Recover);
    }

    private void Strike()
    {
        float reach = Plugin.ThrallReach.Value;
        // The claw's origin is 0.9 m above the feet, used for the line-of-reach test and the shove
        // sphere.
        Vector3 hand = transform.position + Vector3.up * 0.9f;
        int me = SemiFunc.EnemyGetIndex(enemy);

        foreach (PlayerAvatar p in World.Targets())
        {
            // A player is hit only if the chest is within reach + 0.3 m on the flat, between 0.6 m
            // below and 1.9 m above the feet, inside a cone where dot ≥ 0.2 (about 78° either side
            // of aim), and reachable from the hand.
            Vector3 gap = Brain.Chest(p) - transform.position;
            if (Brain.Flat(gap).magnitude > reach + 0.3f) continue;
            if (gap.y < -0.6f || gap.y > 1.9f) continue;
            if (Vector3.Dot(Brain.Flat(gap).normalized, aim) < 0.2f) continue;
            if (!sight.Reaches(hand, p)) continue;

            int d = Mathf.RoundToInt(Plugin.ThrallDamage.Value);
            // The local avatar takes damage through Hurt; remote avatars through HurtOther. Both
            // pass this enemy's index.
            if (p.isLocal)
                p.playerHealth.Hurt(d, false, me, false);
            else
                p.playerHealth.HurtOther(d, Vector3.zero, false, me, false);

            SendHit(p);
            Log($"clawed {p.playerName}");
        }

        // A shove of zero or less turns off pushing objects.
        float shove = Plugin.ThrallShove.Value;
        if (shove <= 0f) return;

        // The set makes sure an object with several colliders is pushed only once.
        var done = new HashSet<PhysGrabObject>();
        // Looks for grabbable objects in a 0.5 m sphere centred 60% of reach ahead of the hand.
        foreach (Collider c in Physics.OverlapSphere(hand + aim * reach * 0.6f, 0.5f,
            SemiFunc.LayerMaskGetPhysGrabObject(), QueryTriggerInteraction.Ignore))
        {
            PhysGrabObject o = c.GetComponentInParent<PhysGrabObject>();
            if (!o || !done.Add(o) || !o.rb || o.rb.isKinematic) continue;
            // Enemy bodies, tumbling players and hinged objects are never pushed.
            if (o.GetComponent<EnemyRigidbody>() || o.GetComponent<PlayerTumble>() || o.GetComponent<PhysGrabHinge>()) continue;

            // The direction is normalised, so the velocity change equals shove, tilted slightly
            // upward.
            o.rb.AddForce((aim + Vector3.up * 0.3f).normalized * shove, ForceMode.VelocityChange);
        }
    }

    private void Search()
    {
        if (Notice()) return;
        // Walks to the last sighting at 1.3× roam speed for up to 8 s, and only if there was ever
        // a sighting.
        if (!Arrived(1f) && !Stuck() && InMode < 8f && lastSeenAt > 0f)
        {
            GoTo(lastSeen, Plugin.ThrallRoam.Value * 1.3f);
            return;
        }

        Stop();
        // A deadline older than modeAt belongs to an earlier Search, so a new 5 s look-around
        // starts. At 35°/s it turns about 175° before giving up and roaming.
        if (lookAroundUntil < modeAt) lookAroundUntil = Time.time + 5f;
        facing *= Quaternion.Euler(0f, 35f * Time.deltaTime, 0f);
        if (Time.time > lookAroundUntil) { target = null; Enter(ThrallMode.Roam); }
    }

    // ---- đường chân -----------------------------------------------------------
    private void GoTo(Vector3 destination, float moveSpeed)
    {
        speed = moveSpeed;
        // The destination changes only if it moves more than 0.5 m. Resetting notMovingTimer then
        // gives Stuck a fresh 3 s.
        if (!hasGoal || Brain.Flat(goal - destination).magnitude > 0.5f)
        {
            goal = destination;
            hasGoal = true;
            enemy.Rigidbody.notMovingTimer = 0f;
        }
        enemy.NavMeshAgent.SetDestination(goal);
        // The speed override lasts 0.2 s, so GoTo must be called every frame to keep the speed.
        enemy.NavMeshAgent.OverrideAgent(speed, enemy.NavMeshAgent.DefaultAcceleration, 0.2f);
    }

    private void Stop()
    {
        speed = 0f;
        enemy.NavMeshAgent.ResetPath();
    }

    /// <summary>
    /// Adds 0.5 m to the tolerance. Without a goal it never reports arrival.
    /// </summary>
    private bool Arrived(float within)
        => hasGoal && Brain.Flat(transform.position - goal).magnitude < within + 0.5f;

    /// <summary>
    /// Stuck only when trying to move faster than 0.5 with the body still for over 3 s. A thrall
    /// ordered to stand still is never stuck.
    /// </summary>
    private bool Stuck()
        => hasGoal && speed > 0.5f && enemy.Rigidbody.notMovingTimer > 3f;

    private void Turn()
    {
        Vector3 velocity = Brain.Flat(enemy.NavMeshAgent.AgentVelocity);
        // Rising, swiping, and standing still during a search keep their set facing instead of
        // turning to the velocity.
        bool still = mode is ThrallMode.Rise or ThrallMode.Swipe
            || (mode == ThrallMode.Search && speed <= 0f);

        // Above about 0.2 m/s (0.04 squared), it faces its motion. When stopped during a chase, it
        // faces the target.
        if (!still && velocity.sqrMagnitude > 0.04f)
            facing = Quaternion.LookRotation(velocity);
        else if (mode == ThrallMode.Chase && target)
        {
            Vector3 gap = Brain.Flat(target.transform.position - transform.position);
            if (gap.sqrMagnitude > 0.01f) facing = Quaternion.LookRotation(gap);
        }

        // Turns at no more than 160° a second toward facing.
        transform.rotation = Quaternion.RotateTowards(transform.rotation, facing, 160f * Time.deltaTime);
    }

    // ---- dọn ------------------------------------------------------------------
    private void OnDisable() { Name(null); shownView = -2; }
    private void OnDestroy() => all.Remove(this);

    // ---- lệnh tới các máy khác -------------------------------------------------
    private void Send(ThrallCue cue, float value)
    {
        // In multiplayer the RPC reaches every machine, the host included; single player plays
        // directly.
        if (SemiFunc.IsMultiplayer())
            view.RPC(nameof(ThrallCueRPC), RpcTarget.All, (byte)cue, value);
        else
            body.Play(cue, value);
    }

    private void Say(int set)
    {
        // A negative pick means the set has no sound, and nothing is played or sent.
        int pick = Sfx.Pick(Sets[set]);
        if (pick < 0) return;
        if (SemiFunc.IsMultiplayer())
            view.RPC(nameof(ThrallSayRPC), RpcTarget.All, (byte)set, (byte)pick);
        else
            body.Say(Sfx.Get(Sets[set], pick));
    }

    private void SendHit(PlayerAvatar p)
    {
        if (SemiFunc.IsMultiplayer())
            view.RPC(nameof(ThrallHitRPC), RpcTarget.All, p.photonView.ViewID);
        else
            body.Hit(p);
    }

    [PunRPC]
    private void ThrallCueRPC(byte cue, float value, PhotonMessageInfo info = default)
    {
        // The cue only plays if SemiFunc.MasterOnlyRPC accepts the sender info.
        if (SemiFunc.MasterOnlyRPC(info)) body.Play((ThrallCue)cue, value);
    }

    [PunRPC]
    private void ThrallSayRPC(byte set, byte index, PhotonMessageInfo info = default)
    {
        // The set index is checked against the array, because it arrives as an untyped byte.
        if (SemiFunc.MasterOnlyRPC(info) && set < Sets.Length) body.Say(Sfx.Get(Sets[set], index));
    }

    [PunRPC]
    private void ThrallHitRPC(int player, PhotonMessageInfo info = default)
    {
        if (SemiFunc.MasterOnlyRPC(info)) body.Hit(SemiFunc.PlayerAvatarGetFromPhotonID(player));
    }

    // ---- khung hình (máy chủ) → các bản gọi lại --------------------------------
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        // The write order must match the read order below: mode, soul view, colour, head state.
        if (stream.IsWriting)
        {
            stream.SendNext((byte)mode);
            stream.SendNext(soulView);
            stream.SendNext(colour);
            stream.SendNext((byte)headState);
        }
        else
        {
            // Data is only read when SemiFunc.MasterOnlyRPC accepts the sender.
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            mode = (ThrallMode)(byte)stream.ReceiveNext();
            soulView = (int)stream.ReceiveNext();
            colour = (int)stream.ReceiveNext();
            // Stored apart from headState, so the displayed head is corrected only through
            // HeadCatchUp.
            streamedHead = (byte)stream.ReceiveNext();
        }
    }

    private void Log(string text)
        => Plugin.Debug($"thrall {(soul ? soul.playerName : (debugSoul ? "(debug)" : ""))}: {text}");

    // ---- đầu và gáy -----------------------------------------------------------

    /// <summary>Đầu của người chơi đã chết. Trên máy khác thì tìm người chơi qua ViewID.</summary>
    private PlayerDeathHead Head
    {
        get
        {
            // The host knows the soul directly. Clients go through the streamed view ID.
            PlayerAvatar p = Net.IsHost ? soul : SoulAvatar;
            return p?.playerDeathHead;
        }
    }

    /// <summary>
    /// With no streamed ID, it falls back to soul, which is null on clients.
    /// </summary>
    private PlayerAvatar SoulAvatar => soulView < 0 ? soul : SemiFunc.PlayerAvatarGetFromPhotonID(soulView);

    private void HeadRisen()
    {
        headState = HeadState.None;
        tugHeld = 0f;

        PlayerDeathHead h = Head;
        // Nothing happens if head riding is off, the soul is a debug one, or there is no head.
        if (!Plugin.HeadRide.Value || debugSoul || !h) return;
        // The first thrall to claim a head keeps it while its state is active. Another thrall of
        // the same player rises without one.
        if (claimed.TryGetValue(h, out Thrall prev) && prev && prev != this && prev.headState != HeadState.None)
        {
            Log($"its head is already {prev.headState} on another thrall; this one stays headless");
            return;
        }
        headState = HeadState.Waiting;
        headSince = Time.time;
        headLay = h.physGrabObject.centerPoint;
        // Clears both timers, so Waiting and On start fresh for this rise.
        stuckSince = offSince = -1f;
        claimed[h] = this;
        Log("its head will follow");
    }

    private void HeadThink()
    {
        if (headState == HeadState.None) return;

        PlayerDeathHead h = Head;
        // If the head is gone, not triggered, or its player is no longer dead, the claim and head
        // state are dropped without moving the head.
        if (!h || !h.triggered || !soul || !soul.deadSet)
        {
            Log("its head is gone (revived, or the player left)");
            Forget(h);
            SetHead(HeadState.None, 0f);
            return;
        }
        // While another system overrides the head, a waiting claim holds. A head already pulled or
        // seated is dropped.
        if (h.overrideSpectated)
        {
            if (headState != HeadState.Waiting) DropHead("something else took the head");
            return;
        }

        bool held = h.physGrabObject.playerGrabbing.Count > 0;

        bool atExtraction = h.inExtractionPoint || h.inTruck;
        // A head pulled or seated that reaches the truck or an extraction point is dropped 0.9 m
        // in front of the body.
        if (atExtraction && headState is HeadState.Pulling or HeadState.On)
        {
            DropHead(h.inTruck ? "it reached the truck" : "it reached an extraction point", beside: true);
            return;
        }

        switch (headState)
        {
            case HeadState.Waiting:
                // The head belongs to the team if a player holds it now, or held it after the Bind
                // time. It is also given up if Heads.Saved reports it.
                bool teams = held || Heads.LastHeld(h) > headFrom;
                if (teams || Heads.Saved(h))
                {
                    Log(teams
                        ? "its head is the team's (held since " + (held ? "now" : $"{Time.time - Heads.LastHeld(h):0} s ago") + "); it won't be drawn up"
                        : "its head is in an extraction point, the truck or a cart; it stays there");
                    Forget(h);
                    headState = HeadState.None;
                    return;
                }
                // Waits out the rise, then 0.9 s plus the configured delay, before trying to draw
                // the head up.
                if (mode == ThrallMode.Rise || Time.time - headSince < 0.9f + Mathf.Max(0f, Plugin.HeadDelay.Value)) return;
                float away = Vector3.Distance(h.physGrabObject.centerPoint, body.NeckPosition);
                // Pulls only when the head is within reach with a clear line to the neck. The pull
                // lasts at least 0.3 s.
                if (away <= HeadReach && LineToNeck(h))
                {
                    stuckSince = -1f;
                    SetHead(HeadState.Pulling, Mathf.Max(0.3f, Plugin.HeadPull.Value));
                    Log($"drawing its head up from {away:0.0} m");
                }
                else if (stuckSince < 0f)
                {
                    // The first failed frame starts the stuck timer and logs the reason once.
                    stuckSince = Time.time;
                    Log(away > HeadReach ? $"its head is {away:0} m away" : $"a wall between it and its head, {away:0.0} m off");
                }
                else if (Time.time - stuckSince >= Mathf.Max(0f, Plugin.HeadStuck.Value))
                {
                    stuckSince = -1f;
                    float moved = Vector3.Distance(h.physGrabObject.centerPoint, headLay);
                    // After the stuck time, a head that has moved more than 3 m from where it lay
                    // is left. Otherwise it is put straight on the neck with the Brought style.
                    if (moved > 3f)
                    {
                        Forget(h);
                        headState = HeadState.None;
                        Log($"its head has moved {moved:0.0} m since it rose and can't come over; it's left");
                        break;
                    }
                    SetHead(HeadState.On, 0f, HeadHow.Brought);
                    Log($"its head couldn't come over for {Plugin.HeadStuck.Value:0} s; brought straight to the neck from {away:0.0} m");
                }
                break;

            case HeadState.Pulling:
                // A player who catches the head while it is being pulled takes it for good.
                if (held)
                {
                    Forget(h);
                    SetHead(HeadState.None, 0f);
                    Log($"its head was caught in the air by {Grabber(h)}; it won't be drawn up again");
                    break;
                }
                // Once the pull time passes, the head counts as seated.
                if (Time.time - headSince >= headFor)
                {
                    SetHead(HeadState.On, 0f);
                    Log("its head is on");
                }
                break;

            case HeadState.On:
                // A head that sits more than 1.5 m from its seat, not held, is snapped back after
                // more than 2 s. The first such frame only starts the timer.
                if (!held && Vector3.Distance(h.physGrabObject.centerPoint, body.HeadSeat) > 1.5f)
                {
                    if (offSince < 0f)
                    {
                        offSince = Time.time;
                        break;
                    }
                    if (Time.time - offSince > 2f)
                    {
                        offSince = -1f;
                        SetHead(HeadState.On, 0f, HeadHow.Brought);
                        Log("its head was left off its seat; snapped back on");
                    }
                    break;
                }
                offSince = -1f;
                // A grab while seated starts a tug. The body stops and goes to Recover.
                if (held)
                {
                    tugHeld = 0f;
                    SetHead(HeadState.Tug, 0f);
                    Stop();
                    Enter(ThrallMode.Recover);
                    Log($"tug: {Grabber(h)} has its head");
                }
                break;

            case HeadState.Tug:
                Tugging(h, held);
                break;
        }
    }

    private static string Grabber(PlayerDeathHead h)
    {
        // Names the first grabber, or "someone" if there is none.
        var grab = h.physGrabObject.playerGrabbing.Count > 0 ? h.physGrabObject.playerGrabbing[0] : null;
        return grab && grab.playerAvatar ? grab.playerAvatar.playerName : "someone";
    }

    private void Tugging(PlayerDeathHead h, bool held)
    {
        // Letting go sends the head back as a SnapBack-long pull, after which the Pulling case
        // seats it again.
        if (!held)
        {
            SetHead(HeadState.Pulling, SnapBack);
            Enter(ThrallMode.Recover);
            Log($"tug: let go after {tugHeld:0.00} s; it snaps back on");
            return;
        }

        tugHeld += Time.deltaTime;
        float away = Vector3.Distance(h.physGrabObject.centerPoint, body.HeadSeat);

        var grab = h.physGrabObject.playerGrabbing.Count > 0 ? h.physGrabObject.playerGrabbing[0] : null;
        // While held and not stunned, the body backs 1.5 m away from the grabber at speed 0.8.
        if (grab && grab.playerAvatar && !enemy.IsStunned())
        {
            Vector3 off = Brain.Flat(transform.position - grab.playerAvatar.transform.position);
            GoTo(transform.position + (off.sqrMagnitude > 0.01f ? off.normalized : -transform.forward) * 1.5f, 0.8f);
        }

        // The head rips off after HeadRipSeconds of holding or HeadRipDistance from the seat, each
        // at least 0.1. The body then takes its current health plus 100 damage, which kills it.
        if (tugHeld >= Mathf.Max(0.1f, Plugin.HeadRipSeconds.Value) || away >= Mathf.Max(0.1f, Plugin.HeadRipDistance.Value))
        {
            Log($"head ripped off by {Grabber(h)} after {tugHeld:0.00} s, {away:0.00} m out");
            Forget(h);
            Heads.Cool(h);
            SetHead(HeadState.None, 0f, HeadHow.Rip);
            enemy.Health.Hurt(enemy.Health.healthCurrent + 100, Brain.Flat(-transform.forward));
        }
    }

    // ---- lực kéo đầu ----------------------------------------------------------
    /// <summary>Trong lúc giằng co, máy chủ kéo cái đầu về phía gáy.</summary>
    private void FixedUpdate()
    {
        // During a tug, a damped spring pulls the head toward its seat: acceleration is 35 ×
        // offset − 4 × velocity. A head 0.5 m out and at rest gets 17.5 m/s². Zero gravity is
        // renewed for 0.1 s every physics step.
        if (!Net.IsHost || headState != HeadState.Tug) return;
        PlayerDeathHead h = Head;
        if (!h || !h.physGrabObject || !h.physGrabObject.rb || h.physGrabObject.rb.isKinematic) return;

        Rigidbody rb = h.physGrabObject.rb;
        h.physGrabObject.OverrideZeroGravity(0.1f);
        rb.AddForce((body.HeadSeat - h.physGrabObject.centerPoint) * 35f - rb.velocity * 4f, ForceMode.Acceleration);
    }

    /// <summary>Không có vật gì chắn giữa cái đầu và cổ.</summary>
    private bool LineToNeck(PlayerDeathHead h)
    {
        Vector3 from = h.physGrabObject.centerPoint;
        Vector3 to = body.NeckPosition;
        // Casts on the Default layer only. Hits on the head itself, Sight.Owner objects,
        // Player-tagged objects and this enemy's own body are skipped; any other hit blocks the
        // line.
        foreach (RaycastHit hit in Physics.RaycastAll(from, to - from, Vector3.Distance(from, to),
            LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
        {
            Transform t = hit.transform;
            if (t.IsChildOf(h.transform) || Sight.Owner(t) || t.CompareTag("Player")) continue;
            EnemyRigidbody rb = t.GetComponentInParent<EnemyRigidbody>();
            if (rb && rb.enemy == enemy) continue;
            return false;
        }
        return true;
    }

    /// <summary>Cái đầu rớt khỏi xác.</summary>
    private void DropHead(string why, bool beside = false)
    {
        // With no head state, there is nothing to drop, and a second call is harmless.
        if (headState == HeadState.None) return;
        PlayerDeathHead h = Head;
        HeadState was = headState;
        Forget(h);
        Heads.Cool(h);
        SetHead(HeadState.None, 0f);

        // A head that was only waiting was never on the body, so it is neither moved nor settled.
        if (!h || was == HeadState.Waiting) return;
        Log($"its head drops off ({why})" + (was == HeadState.Pulling ? " in mid-air" : ""));

        if (beside)
        {
            // Beside means 0.9 m in front of the body, sampled onto the navmesh within 1.5 m, and
            // raised 0.4 m before teleporting.
            Vector3 side = Brain.Flat(transform.forward);
            Vector3 drop = transform.position + (side.sqrMagnitude > 0.01f ? side.normalized : Vector3.forward) * 0.9f;
            Nav.Sample(drop, 1.5f, out drop);
            h.physGrabObject.Teleport(drop + Vector3.up * 0.4f, h.transform.rotation);
        }
        World.Settle(h);
    }

    private void Forget(PlayerDeathHead h)
    {
        // A thrall only removes its own claim, so forgetting cannot clear another thrall's head.
        if (h && claimed.TryGetValue(h, out Thrall by) && by == this) claimed.Remove(h);
    }

    internal static void ForgetHeads() => claimed.Clear();

    /// <summary>Đổi trạng thái cái đầu và báo cho mọi máy.</summary>
    private void SetHead(HeadState next, float seconds, HeadHow how = HeadHow.Plain)
    {
        // Records the state, its start time and duration for the host's own checks before telling
        // the display.
        headState = next;
        headSince = Time.time;
        headFor = seconds;
        // Multiplayer sends the change to every machine, the host included; single player sets the
        // crown directly.
        if (SemiFunc.IsMultiplayer())
            view.RPC(nameof(ThrallHeadRPC), RpcTarget.All, (byte)next, seconds, (byte)how);
        else
            body.Crown.Set(next, seconds, Head, how);
    }

    [PunRPC]
    private void ThrallHeadRPC(byte next, float seconds, byte how, PhotonMessageInfo info = default)
    {
        if (SemiFunc.MasterOnlyRPC(info))
            body.Crown.Set((HeadState)next, seconds, Head, (HeadHow)how);
    }

    /// <summary>Máy khác: nếu cái đầu đang hiện lệch với khung hình của máy chủ quá một giây thì theo máy chủ.</summary>
    private void HeadCatchUp()
    {
        // None and Waiting count as the same state, so swapping between them never starts a
        // correction.
        static bool loose(HeadState s) => s is HeadState.None or HeadState.Waiting;
        HeadState seen = (HeadState)streamedHead, have = body.Crown.State;

        if (seen == have || (loose(seen) && loose(have)))
        {
            headMismatch = -1f;
            return;
        }
        // A mismatch must last longer than 1 s before the streamed state is forced onto Crown with
        // a SnapBack blend. This leaves time for RPCs that arrive later than the stream.
        if (headMismatch < 0f)
        {
            headMismatch = Time.time;
            return;
        }
        if (Time.time - headMismatch > 1f)
        {
            headMismatch = -1f;
            body.Crown.Set(seen, SnapBack, Head, HeadHow.Plain);
        }
    }
}
