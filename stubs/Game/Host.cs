// Stand-in for the host game itself (global namespace): it builds the managers, the enemy prefabs
// the plug-in clones, the player avatar, a level (floor, walls, walkable areas, level points, lamps,
// truck and extraction areas) and the players, and gives the example and the tests the player's
// hands and the game's events. Plain, computed behaviour; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.InputSystem;

public static class Host
{
    public static GameObject Managers, Level;
    public static readonly List<PlayerAvatar> Players = new();
    public static readonly List<PhysGrabObject> LooseObjects = new();
    static int layerPlayer => LayerMask.NameToLayer("Player");

    // ---- the game starting up
    public static void Boot()
    {
        Managers = new GameObject("Managers");
        GameDirector.instance = Managers.AddComponent<GameDirector>();
        GameDirector.instance.CameraShake = new GameObject("Camera Shake").AddComponent<CameraShake>();
        GameDirector.instance.CameraImpact = new GameObject("Camera Impact").AddComponent<CameraShake>();
        RunManager.instance = Managers.AddComponent<RunManager>();
        AudioManager.instance = Managers.AddComponent<AudioManager>();
        AudioManager.instance.MusicMasterGroup = new AudioMixerGroup { name = "Music Master" };
        AudioManager.instance.SoundMasterGroup = new AudioMixerGroup { name = "Sound Master" };
        LightManager.instance = Managers.AddComponent<LightManager>();
        PostProcessing.Instance = Managers.AddComponent<PostProcessing>();
        AssetManager.instance = Managers.AddComponent<AssetManager>();
        MetaManager.instance = Managers.AddComponent<MetaManager>();
        for (int i = 0; i < 12; i++) MetaManager.instance.colors.Add(new MetaManager.PlayerColor { color = Color.Lerp(new Color(0.9f, 0.2f, 0.2f), new Color(0.2f, 0.4f, 0.9f), i / 11f) });
        NetworkManager.instance = Managers.AddComponent<NetworkManager>();
        EnemyDirector.instance = new GameObject("Enemy Director").AddComponent<EnemyDirector>();
        // The Input System gives Keyboard.current no public setter; there, devices are added
        // through InputSystem.AddDevice.
        Keyboard.current = new Keyboard();

        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        NetworkManager.instance.playerAvatarPrefab = MakePlayer("Player Avatar", prefabs.transform);
        // Unity's Resources has no writable asset table; Resources.Load there reads assets built
        // from Resources folders.
        Resources.Assets["Enemies/Enemy - Floater"] = MakeEnemy("Enemy - Floater", prefabs.transform, true, 1f, EnemyType.Light, 1.2f);
        Resources.Assets["Enemies/Enemy - Robe"] = MakeEnemy("Enemy - Robe", prefabs.transform, false, 6f, EnemyType.Heavy, 2f);
        Resources.Assets["Enemies/Enemy - Duck"] = MakeEnemy("Enemy - Duck", prefabs.transform, false, 3f, EnemyType.Medium, 1f);

        // the enemy library is a plug-in the loader already loaded
        Chainloader.Provide("REPOLib", "REPOLib", "2.1.0");
    }

    /// <summary>The loader loads a plug-in type as it does at start-up.</summary>
    public static BepInEx.BaseUnityPlugin LoadPlugin(Type plugin)
    {
        var manager = new GameObject("BepInEx_Manager");
        return Chainloader.Load(plugin, manager);
    }

    // ---- prefabs
    static GameObject Child(Transform parent, string name, Vector3 local = default)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        return go;
    }

    /// <summary>
    /// Unity's Material has no Colors or Floats collections; shader values there are set with
    /// SetColor and SetFloat.
    /// </summary>
    static Material PlayerMat(string name) => new(Shader.Find("Standard"))
    {
        name = name,
        Colors = { ["_ColorOverlay"] = Color.white, ["_AlbedoColor"] = Color.white, ["_EmissionColor"] = Color.black },
        Floats = { ["_ColorOverlayAmount"] = 0f },
    };

    static void Part(Transform at, string mesh, PlayerMaterial.TintType tint)
    {
        var go = Child(at, mesh);
        go.AddComponent<MeshFilter>().sharedMesh = Cube(mesh);
        go.AddComponent<MeshRenderer>().sharedMaterial = PlayerMat(mesh);
        go.AddComponent<PlayerMaterial>().tintType = tint;
    }

    static Mesh Cube(string name)
    {
        var m = new Mesh { name = name, vertices = new[] { new Vector3(-0.1f, 0, -0.1f), new Vector3(0.1f, 0, -0.1f), new Vector3(0, 0.2f, 0.1f) }, triangles = new[] { 0, 1, 2 } };
        m.RecalculateBounds();
        return m;
    }

    public static GameObject MakePlayer(string name, Transform parent)
    {
        var root = new GameObject(name) { layer = layerPlayer, tag = "Player" };
        if (parent) root.transform.SetParent(parent, false);
        var avatar = root.AddComponent<PlayerAvatar>();
        avatar.playerName = name;
        root.AddComponent<PhotonView>();
        var capsule = root.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0, 0.9f, 0); capsule.height = 1.8f; capsule.radius = 0.35f;
        avatar.playerHealth = root.AddComponent<PlayerHealth>();
        avatar.playerHealth.playerAvatar = avatar;
        root.AddComponent<PlayerHealthGrab>();

        var vision = Child(root.transform, "Vision Target", new Vector3(0, 1.5f, 0));
        avatar.PlayerVisionTarget = vision.AddComponent<PlayerVisionTarget>();
        avatar.PlayerVisionTarget.VisionTransform = vision.transform;

        var tumble = Child(root.transform, "Tumble", new Vector3(0, 0.9f, 0));
        avatar.tumble = tumble.AddComponent<PlayerTumble>();
        avatar.tumble.playerAvatar = avatar;
        var tumbleGrab = tumble.AddComponent<PhysGrabObject>();
        avatar.tumble.physGrabObject = tumbleGrab;

        var grabber = Child(root.transform, "Grabber", new Vector3(0, 1.4f, 0));
        avatar.physGrabber = grabber.AddComponent<PhysGrabber>();
        avatar.physGrabber.playerAvatar = avatar;
        grabber.AddComponent<PhotonView>();

        // the look: meshes under a [RIG] of the nodes an avatar animates
        var visuals = Child(root.transform, "Visuals");
        avatar.playerAvatarVisuals = visuals.AddComponent<PlayerAvatarVisuals>();
        avatar.playerAvatarVisuals.playerCosmetics = visuals.AddComponent<PlayerCosmetics>();
        var rig = Child(visuals.transform, "[RIG]");
        avatar.playerAvatarVisuals.meshParent = rig;
        var bot = Child(rig.transform, "ANIM BOT", new Vector3(0, 0.45f, 0));
        var lean = Child(bot.transform, "code_lean", new Vector3(0, 0.3f, 0));
        var bodyBot = Child(lean.transform, "ANIM BODY BOT", new Vector3(0, -0.2f, 0));
        Part(bodyBot.transform, "mesh_body_bot", PlayerMaterial.TintType.Base);
        var bodyTop = Child(bodyBot.transform, "ANIM BODY TOP", new Vector3(0, 0.35f, 0));
        Part(bodyTop.transform, "mesh_body_top", PlayerMaterial.TintType.Base);
        var head = Child(bodyTop.transform, "ANIM HEAD BOT", new Vector3(0, 0.45f, 0));
        Part(head.transform, "mesh_head_bot", PlayerMaterial.TintType.Base);
        Part(head.transform, "mesh_head_eyes", PlayerMaterial.TintType.Emission);
        foreach (var (side, x) in new[] { ("L", -0.25f), ("R", 0.25f) })
        {
            var arm = Child(bodyTop.transform, "ANIM ARM " + side, new Vector3(x, 0.3f, 0));
            Part(arm.transform, "mesh_arm_" + side.ToLowerInvariant(), PlayerMaterial.TintType.Base);
            var legTop = Child(bot.transform, "ANIM LEG " + side + " TOP", new Vector3(x * 0.5f, 0f, 0));
            Part(legTop.transform, "mesh_leg_top_" + side.ToLowerInvariant(), PlayerMaterial.TintType.Base);
            var legBot = Child(legTop.transform, "ANIM LEG " + side + " BOT", new Vector3(0, -0.25f, 0));
            Part(legBot.transform, "mesh_leg_bot_" + side.ToLowerInvariant(), PlayerMaterial.TintType.Base);
        }
        Child(rig.transform, "Health Bar");
        Child(rig.transform, "Phys Grab Beam");
        return root;
    }

    static PlayerDeathHead MakeHead(PlayerAvatar owner)
    {
        var go = new GameObject("Player Death Head " + owner.playerName) { layer = LayerMask.NameToLayer("PhysGrabObject"), tag = "Phys Grab Object" };
        go.AddComponent<PhotonView>();
        var grab = go.AddComponent<PhysGrabObject>();
        grab.rb = go.AddComponent<Rigidbody>();
        grab.rb.mass = 0.5f;
        go.AddComponent<SphereCollider>().radius = 0.2f;
        grab.impactDetector = go.AddComponent<PhysGrabObjectImpactDetector>();
        var head = go.AddComponent<PlayerDeathHead>();
        head.playerAvatar = owner;
        head.physGrabObject = grab;
        head.meshParent = Child(go.transform, "Mesh");
        head.eyeMaterial = new Material(Shader.Find("Standard")) { name = "eyes", Colors = { ["_ColorOverlay"] = Color.white }, Floats = { ["_ColorOverlayAmount"] = 0f } };
        go.SetActive(false);
        owner.playerDeathHead = head;
        return head;
    }

    static GameObject MakeEnemy(string name, Transform parent, bool withVisuals, float mass, EnemyType type, float height)
    {
        var root = new GameObject(name);
        root.transform.SetParent(parent, false);
        var enemyParent = root.AddComponent<EnemyParent>();
        enemyParent.enemyName = name.Replace("Enemy - ", "");
        root.AddComponent<PhotonView>();
        var enable = Child(root.transform, "Enable");
        enemyParent.EnableObject = enable;

        var controller = Child(enable.transform, "Controller");
        var floater = controller.AddComponent<EnemyFloater>();
        controller.AddComponent<PhotonView>();
        var enemy = controller.AddComponent<Enemy>();
        enemy.Type = type;
        enemyParent.Enemy = enemy;
        enemy.EnemyParent = enemyParent;
        controller.AddComponent<EnemyOnScreen>();
        enemy.Health = controller.AddComponent<EnemyHealth>();
        controller.AddComponent<EnemyStateSpawn>();
        controller.AddComponent<EnemyStateInvestigate>().rangeMultiplier = 1f;
        enemy.StateStunned = controller.AddComponent<EnemyStateStunned>();
        var agent = controller.AddComponent<NavMeshAgent>();
        enemy.NavMeshAgent = controller.AddComponent<EnemyNavMeshAgent>();
        enemy.NavMeshAgent.Agent = agent;
        var followParent = Child(controller.transform, "Follow Parent");
        var follow = Child(followParent.transform, "Follow", new Vector3(0, height / 2f + 0.1f, 0));

        var rigidbody = Child(enable.transform, "Rigidbody", new Vector3(0, height / 2f + 0.1f, 0));
        var body = rigidbody.AddComponent<EnemyRigidbody>();
        body.enemy = enemy;
        body.followTarget = follow.transform;
        body.grabForceNeeded = ScriptableObject.CreateInstance<GrabForce>();
        body.grabForceNeeded.amount = mass;
        var rb = rigidbody.AddComponent<Rigidbody>();
        rb.mass = mass; rb.useGravity = false; rb.isKinematic = true;
        enemy.Rigidbody = body;
        body.physGrabObject = rigidbody.AddComponent<PhysGrabObject>();
        body.physGrabObject.rb = rb;
        var center = Child(rigidbody.transform, "Center");
        var collider = Child(rigidbody.transform, "Collider");
        collider.layer = LayerMask.NameToLayer("Enemy");
        collider.tag = "Enemy";
        var capsule = collider.AddComponent<CapsuleCollider>();
        capsule.height = height; capsule.radius = 0.3f;
        Child(rigidbody.transform, "Kill Look At", new Vector3(0, height * 0.35f, 0.1f));
        Child(rigidbody.transform, "Vision Transform", new Vector3(0, height * 0.35f, 0.15f));
        Child(rigidbody.transform, "Feet Transform", new Vector3(0, -height / 2f - 0.1f, 0));
        enemy.CenterTransform = center.transform;

        if (withVisuals)
        {
            var visuals = Child(enable.transform, "[VISUALS]");
            var mesh = Child(visuals.transform, "Mentalist Mesh");
            mesh.AddComponent<MeshRenderer>();
            floater.visuals = mesh.transform;
            Child(enable.transform, "[AUDIO]").AddComponent<AudioSource>();
        }
        return root;
    }

    // ---- players
    public static PlayerAvatar AddPlayer(string name, float x, float z)
    {
        var go = MakePlayer(name, null);
        var avatar = go.GetComponent<PlayerAvatar>();
        MakeHead(avatar);
        avatar.playerAvatarVisuals.playerCosmetics.colorsEquipped = Enumerable.Repeat(Players.Count % MetaManager.instance.colors.Count, 8).ToArray();
        // as the game does, the body shows in the equipped colour
        var tone = MetaManager.instance.colors[avatar.playerAvatarVisuals.playerCosmetics.colorsEquipped[7]].color;
        foreach (var part in go.GetComponentsInChildren<PlayerMaterial>(true))
            if (part.tintable) part.GetComponent<Renderer>().sharedMaterial.SetColor(part.tintType == PlayerMaterial.TintType.Base ? "_AlbedoColor" : "_EmissionColor", tone);
        avatar.isLocal = Players.Count == 0;
        if (avatar.isLocal)
        {
            PlayerAvatar.instance = avatar;
            var controller = go.AddComponent<PlayerController>();
            controller.playerAvatarScript = avatar;
            controller.playerAvatarPrefab = NetworkManager.instance.playerAvatarPrefab;
            PlayerController.instance = controller;
            var eyes = Child(go.transform, "Camera", new Vector3(0, 1.5f, 0));
            // Camera.main has only a getter in Unity, which finds the first enabled camera tagged
            // MainCamera.
            Camera.main = eyes.AddComponent<Camera>();
            AudioManager.instance.AudioListener = eyes.AddComponent<AudioListener>();
        }
        Players.Add(avatar);
        GameDirector.instance.PlayerList.Add(avatar);
        Place(avatar, x, z);
        return avatar;
    }

    public static PlayerAvatar Player(string name) =>
        Players.FirstOrDefault(p => p && string.Equals(p.playerName, name, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException($"no player named {name}");

    public static void Place(PlayerAvatar p, float x, float z)
    {
        Vector3 at = new(x, 0f, z);
        if (NavMesh.SamplePosition(at, out var hit, 50f, NavMesh.AllAreas)) at = hit.position;
        p.transform.position = at;
    }

    public static void Face(PlayerAvatar p, float x, float z)
    {
        Vector3 d = new Vector3(x, 0f, z) - p.transform.position; d.y = 0f;
        if (d.sqrMagnitude > 1e-4f) p.transform.rotation = Quaternion.LookRotation(d);
    }

    public static void Pose(PlayerAvatar p, string how)
    {
        p.isCrouching = how == "crouch";
        p.isCrawling = how == "crawl";
        p.PlayerVisionTarget.VisionTransform.localPosition = new Vector3(0, how == "crawl" ? 0.4f : how == "crouch" ? 0.9f : 1.5f, 0);
    }

    // ---- a level
    static void Box(Transform parent, string name, Vector3 center, Vector3 size)
    {
        var go = Child(parent, name, center);
        go.AddComponent<BoxCollider>().size = size;
    }

    // rooms (min x, max x, min z, max z); doors (x, z, along x?) two metres wide in shared walls
    static readonly (float x0, float x1, float z0, float z1)[] rooms = { (0, 12, 0, 12), (12, 32, 0, 12), (32, 52, 0, 12), (12, 32, 12, 30) };
    static readonly (float x, float z, bool alongX)[] doors = { (12, 6, false), (32, 6, false), (22, 12, true) };

    public static void NewLevel()
    {
        if (Level) { UnityEngine.Object.DestroyImmediate(Level); RunManager.instance.levelsCompleted++; }
        foreach (var e in EnemyDirector.instance.enemiesSpawned) if (e) UnityEngine.Object.DestroyImmediate(e.gameObject);
        EnemyDirector.instance.enemiesSpawned.Clear();
        foreach (var l in LooseObjects) if (l) UnityEngine.Object.DestroyImmediate(l.gameObject);
        LooseObjects.Clear();
        // NavMesh.RemoveAllAreas and AddArea are not Unity calls; Unity adds navmesh data with
        // NavMesh.AddNavMeshData.
        NavMesh.RemoveAllAreas();
        LightManager.instance.propLights.Clear();

        Level = new GameObject("Level");
        var generator = Level.AddComponent<LevelGenerator>();
        LevelGenerator.Instance = generator;
        Box(Level.transform, "Floor", new Vector3(26, -0.5f, 15), new Vector3(56, 1, 34));
        // walls along each room edge, with the doors left open
        var edges = new HashSet<(float, float, float, float)>();
        foreach (var r in rooms)
        {
            edges.Add((r.x0, r.z0, r.x1, r.z0)); edges.Add((r.x0, r.z1, r.x1, r.z1));
            edges.Add((r.x0, r.z0, r.x0, r.z1)); edges.Add((r.x1, r.z0, r.x1, r.z1));
        }
        int n = 0;
        foreach (var (ax, az, bx, bz) in edges)
        {
            bool alongX = az == bz;
            float from = alongX ? ax : az, to = alongX ? bx : bz;
            var cuts = doors.Where(d => d.alongX == alongX && (alongX ? d.z == az : d.x == ax) && (alongX ? d.x : d.z) > from && (alongX ? d.x : d.z) < to)
                .Select(d => alongX ? d.x : d.z).OrderBy(c => c).ToList();
            float start = from;
            foreach (float c in cuts.Append(to + 1f))
            {
                float end = Math.Min(c - 1f, to);
                if (end - start > 0.01f)
                {
                    float mid = (start + end) * 0.5f, len = end - start;
                    Box(Level.transform, $"Wall {n++}", alongX ? new Vector3(mid, 1.5f, az) : new Vector3(ax, 1.5f, mid),
                        alongX ? new Vector3(len, 3f, 0.2f) : new Vector3(0.2f, 3f, len));
                }
                start = c + 1f;
            }
        }
        foreach (var r in rooms) NavMesh.AddArea(r.x0 + 0.3f, r.x1 - 0.3f, r.z0 + 0.3f, r.z1 - 0.3f, 0f);
        foreach (var d in doors)
            if (d.alongX) NavMesh.AddArea(d.x - 0.8f, d.x + 0.8f, d.z - 1f, d.z + 1f, 0f);
            else NavMesh.AddArea(d.x - 1f, d.x + 1f, d.z - 0.8f, d.z + 0.8f, 0f);

        var points = new (float x, float z, bool truck)[] { (3, 3, true), (6, 9, true), (16, 4, false), (28, 9, false), (22, 6, false),
            (38, 3, false), (46, 9, false), (42, 6, false), (16, 16, false), (28, 26, false), (22, 21, false) };
        foreach (var (x, z, truck) in points)
        {
            var p = Child(Level.transform, $"Level Point {generator.LevelPathPoints.Count}", new Vector3(x, 0, z)).AddComponent<LevelPoint>();
            p.Truck = truck;
            generator.LevelPathPoints.Add(p);
        }
        generator.TruckArea = new LevelGenerator.Rect { minX = 0, maxX = 5, minZ = 0, maxZ = 5 };
        generator.ExtractionArea = new LevelGenerator.Rect { minX = 48, maxX = 52, minZ = 8, maxZ = 12 };
        foreach (var r in rooms)
        {
            var lamp = Child(Level.transform, "Lamp", new Vector3((r.x0 + r.x1) / 2, 2.8f, (r.z0 + r.z1) / 2)).AddComponent<PropLight>();
            lamp.lightComponent = lamp.gameObject.AddComponent<Light>();
            lamp.lightComponent.intensity = lamp.originalIntensity = 1.2f;
            LightManager.instance.propLights.Add(lamp);
        }
        generator.Generated = true;
        GameDirector.instance.currentState = GameDirector.gameState.Main;

        foreach (var p in Players.Where(p => p))
        {
            if (p.deadSet) p.Revive();
            Place(p, 3 + Players.IndexOf(p), 4);
        }
        EnemyDirector.instance.SpawnForLevel(RunManager.instance.levelsCompleted, RunManager.instance.runsPlayed);
    }

    // ---- the game's events and the players' hands
    public static void Noise(Vector3 at, float range = 15f)
    {
        foreach (var e in EnemyDirector.instance.enemiesSpawned.Where(e => e && e.Spawned))
            e.Enemy.GetComponent<EnemyStateInvestigate>()?.Set(at, range);
    }

    public static void Leave()
    {
        foreach (var e in EnemyDirector.instance.enemiesSpawned.Where(e => e && e.Spawned)) e.forceLeave = true;
    }

    // a blow or a stun on the Necromancer, from the host
    public static void Hit(int damage)
    {
        var n = Necromancer();
        if (n && n.Spawned) n.Enemy.Health.Hurt(damage, n.Enemy.transform.forward);
    }

    public static void Stun(float seconds)
    {
        var n = Necromancer();
        if (n && n.Spawned) n.Enemy.StateStunned.Set(seconds);
    }

    // a plain host monster (a copy of the Robe) that stands where it is put
    public static EnemyParent Monster(float x, float z)
    {
        var prefab = Resources.Load<GameObject>("Enemies/Enemy - Robe");
        var parent = EnemyDirector.instance.Create(prefab, null, new Vector3(x, 0f, z), Quaternion.identity);
        parent.Spawn(new Vector3(x, 0f, z));
        SemiFunc.EnemySpawn(parent.Enemy);
        return parent;
    }

    // a loose object with a rigidbody, grabbable
    public static PhysGrabObject Loot(float x, float z)
    {
        var go = new GameObject("Loot " + LooseObjects.Count) { layer = LayerMask.NameToLayer("PhysGrabObject"), tag = "Phys Grab Object" };
        go.transform.SetParent(Level.transform, false);
        go.transform.position = new Vector3(x, 0.25f, z);
        go.AddComponent<PhotonView>();
        var grab = go.AddComponent<PhysGrabObject>();
        grab.rb = go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
        grab.impactDetector = go.AddComponent<PhysGrabObjectImpactDetector>();
        LooseObjects.Add(grab);
        return grab;
    }

    // a player's hands: hold a dead player's head, or let go
    public static void Grab(PlayerAvatar who, PlayerAvatar headOwner)
    {
        var head = headOwner.playerDeathHead;
        if (!head || !head.triggered) throw new ArgumentException($"{headOwner.playerName}'s head is not lying about");
        who.physGrabber.Grab(head.physGrabObject);
    }

    public static void Release(PlayerAvatar who) => who.physGrabber.ReleaseAll();

    public static EnemyParent Necromancer() =>
        EnemyDirector.instance.enemiesSpawned.FirstOrDefault(e => e && e.enemyName == "Haelnak");

    /// <summary>
    /// The Input System's Keyboard has no Press method; key state there changes through queued
    /// input events.
    /// </summary>
    public static void Press(string key) => Keyboard.current.Press((Key)Enum.Parse(typeof(Key), key, true));

    /// <summary>
    /// Engine.Run is not a Unity call; in Unity, frames and time advance by themselves.
    /// </summary>
    public static void Run(float seconds) => Engine.Run(seconds);

    // ---- what the host sees
    static string Local()
    {
        var post = PostProcessing.Instance;
        var tints = post.Overrides.Where(o => o.Value.until > Time.time).Select(o => o.Key).ToList();
        Color filter = post.colorGrading.colorFilter.value;
        bool graded = filter.r != 1f || filter.g != 1f || filter.b != 1f;
        return string.Create(CultureInfo.InvariantCulture, $" speed x{PlayerController.instance.speedMultiplier:0.00}") +
            (tints.Count > 0 ? " screen " + string.Join("+", tints) : "") + (graded ? $" tint {filter}" : "");
    }

    static string BodyColour(Component c) =>
        c.GetComponentsInChildren<Renderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m && m.HasProperty("_AlbedoColor")) is { } m ? $" body {m.GetColor("_AlbedoColor")}" : "";

    public static string Status()
    {
        var s = new StringBuilder();
        var ci = CultureInfo.InvariantCulture;
        s.Append(ci, $"t={Time.time:0.00} level {(RunManager.instance ? RunManager.instance.levelsCompleted + 1 : 0)} {(SemiFunc.IsMultiplayer() ? "multiplayer" : "single player")}\n");
        foreach (var p in Players.Where(p => p))
            s.Append(ci, $"  player {p.playerName} at {p.transform.position} health {p.playerHealth.health}{(p.deadSet ? " DEAD" : "")}{(p.isTumbling ? " tumbling" : "")}{BodyColour(p)}{(p.isLocal ? Local() : "")}\n");
        foreach (var e in EnemyDirector.instance.enemiesSpawned.Where(e => e))
            s.Append(ci, $"  enemy {e.enemyName} {(e.Spawned ? "spawned" : "despawned")} at {e.Enemy.transform.position} health {e.Enemy.Health.healthCurrent}/{e.Enemy.Health.health} state {e.Enemy.CurrentState}{(e.Enemy.IsStunned() ? " stunned" : "")}{BodyColour(e)}\n");
        foreach (var p in Players.Where(p => p && p.playerDeathHead && p.playerDeathHead.triggered))
        {
            var head = p.playerDeathHead;
            var hands = head.physGrabObject.playerGrabbing.Where(g => g).Select(g => g.playerAvatar.playerName).ToList();
            s.Append(ci, $"  head of {p.playerName} at {head.transform.position}{(hands.Count > 0 ? " held by " + string.Join(", ", hands) : "")}" +
                $"{(head.overridePositionRotationTimer > 0f ? " on a neck" : "")}{(head.inTruck ? " in the truck" : "")}{(head.inExtractionPoint ? " in the extraction point" : "")}\n");
        }
        s.Append("  lamps " + string.Join(" ", LightManager.instance.propLights.Where(l => l).Select(l => l.lightComponent.intensity.ToString("0.00", ci))) + "\n");
        foreach (var a in UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(a => a.isPlaying))
        {
            // Unity's AudioSource exposes no list of the one-shots it is playing.
            var playing = a.OneShots.Select(o => $"{o.clip.name} x{o.volume:0.00}").ToList();
            if (a.clip && a.time > 0f && a.time < a.clip.length + 1e-3f && (a.loop || a.OneShots.Count == 0)) playing.Insert(0, $"{a.clip.name}{(a.loop ? " (loop)" : "")}");
            s.Append(ci, $"  sound {a.gameObject.name}: {string.Join(", ", playing)} at volume {a.volume:0.00}\n");
        }
        foreach (var l in LooseObjects.Where(l => l))
            s.Append(ci, $"  {l.name} at {l.transform.position} moving {l.rb.velocity.magnitude:0.0} m/s\n");
        return s.ToString().TrimEnd('\n');
    }
}
