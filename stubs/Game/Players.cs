// Stand-in for the host game's player classes (global namespace): PlayerAvatar with its death RPC,
// PlayerHealth, PlayerTumble, PlayerController, the avatar's visuals, cosmetics and materials, the
// grabber and grabbable objects, and the dead player's head. Plain, computed behaviour only.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public string playerName = "Player";
    public bool isLocal, isDisabled, deadSet, isCrawling, isCrouching, isTumbling;
    public PlayerVisionTarget PlayerVisionTarget;
    public PhysGrabber physGrabber;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public PlayerDeathHead playerDeathHead;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PhotonView photonView => GetComponent<PhotonView>();

    // everyone learns of a death through this RPC; it is what sets deadSet
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeathRPC(int enemyIndex)
    {
        if (deadSet) return;
        deadSet = true;
        isDisabled = true;
        foreach (var c in GetComponents<Collider>()) c.enabled = false;
        if (physGrabber) physGrabber.ReleaseAll();
        if (playerDeathHead) playerDeathHead.Trigger(PlayerVisionTarget.VisionTransform.position, transform.rotation);
    }

    public void PlayerDeath(int enemyIndex)
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(PlayerDeathRPC), RpcTarget.All, enemyIndex);
        else PlayerDeathRPC(enemyIndex);
    }

    // the host brings a dead player back where their head lies
    public void Revive()
    {
        if (!deadSet) return;
        Vector3 at = playerDeathHead && playerDeathHead.triggered ? playerDeathHead.transform.position : transform.position;
        deadSet = false;
        isDisabled = false;
        playerHealth.health = 25;
        foreach (var c in GetComponents<Collider>()) c.enabled = true;
        transform.position = new Vector3(at.x, 0f, at.z);
        if (playerDeathHead) playerDeathHead.Untrigger();
    }
}

public class PlayerHealth : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public int health = 100;

    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtByEnemy = false)
    {
        if (damage <= 0 || playerAvatar.deadSet || playerAvatar.isDisabled) return;
        health = Mathf.Max(0, health - damage);
        if (health <= 0) playerAvatar.PlayerDeath(enemyIndex);
    }

    // another player's health, hurt from the host
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1, bool hurtByEnemy = false) =>
        Hurt(damage, savingGrace, enemyIndex, hurtByEnemy);
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public float tumbleUntil;

    public void TumbleRequest(bool isTumbling, bool playerInput)
    {
        playerAvatar.isTumbling = isTumbling;
        if (isTumbling) tumbleUntil = Mathf.Max(tumbleUntil, Time.time + 1f);
    }
    public void TumbleForce(Vector3 force)
    {
        if (!playerAvatar.isTumbling) return;
        // the tumbling body is thrown, along the floor
        Vector3 flat = new(force.x, 0f, force.z);
        Vector3 to = playerAvatar.transform.position + flat * 0.1f;
        if (UnityEngine.AI.NavMesh.SamplePosition(to, out var hit, 1f, UnityEngine.AI.NavMesh.AllAreas))
            playerAvatar.transform.position = new Vector3(hit.position.x, playerAvatar.transform.position.y, hit.position.z);
    }
    public void TumbleTorque(Vector3 torque) { }
    public void TumbleOverrideTime(float time) { if (playerAvatar.isTumbling) tumbleUntil = Time.time + time; }
    public void OverrideTumbleUIDisable(float time) { }

    void Update() { if (playerAvatar.isTumbling && Time.time >= tumbleUntil) playerAvatar.isTumbling = false; }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public GameObject playerAvatarPrefab;
    public float speedMultiplier = 1f, speedUntil;

    public void OverrideSpeed(float multiplier, float time) { speedMultiplier = multiplier; speedUntil = Time.time + time; }
    void Update() { if (Time.time >= speedUntil) speedMultiplier = 1f; }
}

public class PlayerCosmetics : MonoBehaviour
{
    public int[] colorsEquipped = new int[8];
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public GameObject meshParent;
    public PlayerCosmetics playerCosmetics;
}

public class PlayerMaterial : MonoBehaviour
{
    public enum TintType { Base, Emission }
    public bool tintable = true;
    public TintType tintType;
}

public class PlayerHealthGrab : MonoBehaviour { }

public class PhysGrabHinge : MonoBehaviour { }

public class PhysGrabCart : MonoBehaviour { }

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool inCart;
    public PhysGrabCart currentCart;
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new();
    public Rigidbody rb;
    public Vector3 midPointOffset;
    public PhysGrabObjectImpactDetector impactDetector;
    public float zeroGravityUntil, kinematicUntil;
    public PhotonView photonView => GetComponent<PhotonView>();
    public Vector3 centerPoint => transform.TransformPoint(midPointOffset);

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (rb) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
    }
    public void OverrideZeroGravity(float time = 0.1f) { zeroGravityUntil = Time.time + time; if (rb) rb.useGravity = false; }
    public void OverrideKinematic(float time = 0.1f) { kinematicUntil = Time.time + time; if (rb) rb.isKinematic = true; }

    void Update()
    {
        if (!rb) return;
        if (Time.time >= zeroGravityUntil && !rb.useGravity && playerGrabbing.Count == 0) rb.useGravity = true;
        if (Time.time >= kinematicUntil && rb.isKinematic && kinematicUntil > 0f) { rb.isKinematic = false; kinematicUntil = 0f; }
    }
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public PhotonView photonView => GetComponent<PhotonView>();

    /// <summary>How far the grab beam reaches.</summary>
    public const float Reach = 5f;

    // the host's hands: hold an object within reach; the beam pulls it toward a point in front
    public void Grab(PhysGrabObject target)
    {
        ReleaseAll();
        if (!target) return;
        if (Vector3.Distance(target.centerPoint, HoldPoint) > Reach) throw new System.ArgumentException($"{target.name} is out of {playerAvatar.playerName}'s reach");
        grabbed = true;
        grabbedPhysGrabObject = target;
        if (!target.playerGrabbing.Contains(this)) target.playerGrabbing.Add(this);
    }

    public Vector3 HoldPoint => playerAvatar.transform.position + Vector3.up * 1.2f + playerAvatar.transform.forward * 0.8f;

    public void ReleaseAll()
    {
        if (grabbedPhysGrabObject) grabbedPhysGrabObject.playerGrabbing.Remove(this);
        grabbed = false;
        grabbedPhysGrabObject = null;
    }

    public void ReleaseObject(int viewID, float disableTimer = 0.1f)
    {
        if (grabbedPhysGrabObject && (viewID < 0 || grabbedPhysGrabObject.photonView.ViewID == viewID)) ReleaseAll();
    }

    [PunRPC]
    public void ReleaseObjectRPC(bool physGrabEnded, float disableTimer, int viewID) => ReleaseObject(viewID, disableTimer);

    // the beam: a spring toward the hold point, as strong as a player's arms
    void FixedUpdate()
    {
        if (!grabbed || !grabbedPhysGrabObject || !playerAvatar) return;
        var held = grabbedPhysGrabObject;
        if (!held.rb || held.rb.isKinematic) return;
        held.OverrideZeroGravity(0.1f);
        Vector3 pull = (HoldPoint - held.centerPoint) * 20f - held.rb.velocity * 5f;
        if (pull.magnitude > 60f) pull = pull.normalized * 60f;
        held.rb.AddForce(pull, ForceMode.Acceleration);
    }
}

public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public bool triggered, overrideSpectated, inExtractionPoint, inTruck;
    public float overridePositionRotationTimer;
    public Transform overrideTarget;
    public Vector3 overridePosition;
    public Quaternion overrideRotation = Quaternion.identity;
    public GameObject meshParent;
    public Material eyeMaterial;
    public PhotonView photonView => GetComponent<PhotonView>();

    internal void Trigger(Vector3 at, Quaternion rotation)
    {
        triggered = true;
        gameObject.SetActive(true);
        physGrabObject.Teleport(at, rotation);
    }
    internal void Untrigger()
    {
        triggered = false;
        foreach (var g in physGrabObject.playerGrabbing.ToArray()) g.ReleaseAll();
        OverridePositionRotationReset();
        physGrabObject.Teleport(AssetManager.instance ? AssetManager.instance.physDisabledPosition : Vector3.down * 100f, Quaternion.identity);
        gameObject.SetActive(false);
    }

    public void OverridePositionRotation(Transform target, Vector3 position, Quaternion rotation, float time)
    {
        overrideTarget = target; overridePosition = position; overrideRotation = rotation;
        overridePositionRotationTimer = time;
    }
    public void OverridePositionRotationReset() { overridePositionRotationTimer = 0f; overrideTarget = null; }
    public void LegsOverrideDisable(float time) { }

    void Update()
    {
        if (overridePositionRotationTimer > 0f)
        {
            overridePositionRotationTimer -= Time.deltaTime;
            Vector3 at = overrideTarget ? overrideTarget.position : overridePosition;
            Quaternion rot = overrideTarget ? overrideTarget.rotation : overrideRotation;
            transform.SetPositionAndRotation(at, rot);
            if (physGrabObject.rb) physGrabObject.rb.velocity = Vector3.zero;
        }
        if (!triggered) return;
        var level = LevelGenerator.Instance;
        inExtractionPoint = level && level.InExtraction(transform.position);
        inTruck = level && level.InTruck(transform.position);
    }
}
