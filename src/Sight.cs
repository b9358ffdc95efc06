/*
 * Gives the Necromancer his own sight. Look must be called every frame, because it counts its 0.25
 * s tick down by deltaTime. On each tick it tracks a per-player streak of consecutive sightings
 * and returns the players who reached the notice threshold, nearest first. A sighting needs the
 * player in range, a ray whose first non-ignored hit belongs to them, and an aim inside a cone
 * that narrows for crouching and crawling players. A player holding a grabbed object in plain view
 * counts even when hidden. Visible and Reaches are one-off checks that share the lazily fetched
 * obstruction mask, and Reaches records what blocked it in Blocker.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace CysaVel;

// The Necromancer's own vision: players are noticed after enough consecutive sightings, sooner when close.
internal sealed class Sight(Transform owner, Func<float> range)
{
    /// <summary>
    /// With 4 standing checks at this tick, an unhidden standing player is noticed after about one
    /// second of sight.
    /// </summary>
    const float Tick = 0.25f;
    const float CloseStanding = 3.5f;
    const float CloseCrouched = 2.0f;
    /// <summary>
    /// Minimum dot products between forward and the direction to the player: 0.4 is about a 66°
    /// half-cone, 0.6 about 53°, and 0.9 about 26°.
    /// </summary>
    const float DotStanding = 0.4f;
    const float DotCrouch = 0.6f;
    const float DotCrawl = 0.9f;
    const int ChecksStanding = 4;
    const int ChecksCrouch = 10;           // 2.5s of sight
    const int ChecksCrawl = 20;            // 5s of sight
    const float HeldRange = 10f;
    const float HeldDot = 0.4f;

    readonly Transform self = owner;
    /// <summary>
    /// Read on every check and clamped to at least 1 m.
    /// </summary>
    readonly Func<float> rangeOf = range;
    float timer;
    /// <summary>
    /// A gap of more than 3 s between ticks wipes every streak, so a stale streak doesn't carry
    /// into a fresh sighting.
    /// </summary>
    float lastCheck;
    /// <summary>
    /// Zero means the obstruction mask has not been fetched yet.
    /// </summary>
    int mask;
    readonly Dictionary<PlayerAvatar, int> runs = new();   // per-player count of consecutive sightings

    readonly HashSet<PlayerAvatar> holding = [];
    /// <summary>
    /// Reused between calls, so a returned list is valid only until the next Look, which clears it.
    /// </summary>
    readonly List<PlayerAvatar> noticed = new();

    internal List<PlayerAvatar> Look(Vector3 eyes, Vector3 forward, bool lookingUnder = false)
    {
        noticed.Clear();
        timer -= Time.deltaTime;
        if (timer > 0) { return noticed; }
        timer = Tick;
        if (Time.time - lastCheck > 3f) { runs.Clear(); }
        lastCheck = Time.time;
        var targets = World.Targets();
        if (targets.Count == 0) { runs.Clear(); return noticed; }
        if (mask == 0) { mask = SemiFunc.LayerMaskGetVisionObstruct(); }
        // Rebuilds the holding set before the loop, so Check sees this tick's carriers.
        HeldInView(eyes, forward);
        foreach (var player in targets)
        {
            runs.TryGetValue(player, out int run);
            bool seen = Check(player, eyes, forward, lookingUnder, ref run, out var notice);
            // A seen player's streak grows by one, and a miss resets it to 0. For example, a
            // standing player seen on consecutive ticks enters Check with run 0, 1, 2, 3 and is
            // noticed on the fifth tick, when run is 4.
            runs[player] = seen ? run + 1 : 0;
            if (notice) { noticed.Add(player); }
        }
        // Sorts by squared distance from the player's root to the eyes, nearest first.
        noticed.Sort((a, b) => (a.transform.position - eyes).sqrMagnitude.CompareTo((b.transform.position - eyes).sqrMagnitude));
        return noticed;
    }

    /// <summary>
    /// The return value says whether the player counts as seen, which keeps the streak going;
    /// notice says whether to report them now.
    /// </summary>
    bool Check(PlayerAvatar player, Vector3 eyes, Vector3 forward, bool lookingUnder, ref int run, out bool notice)
    {
        notice = false;
        if (!player.PlayerVisionTarget || !player.PlayerVisionTarget.VisionTransform) { return false; }
        bool carrying = holding.Contains(player);
        var toPlayer = player.PlayerVisionTarget.VisionTransform.position - eyes;
        float distance = toPlayer.magnitude;
        float range = Mathf.Max(1f, rangeOf());
        // A carrier skips the range test.
        if (!carrying && distance > range) { return false; }
        // While looking under something, crouching and crawling give no extra cover and the player
        // is judged as standing. A tumbling player counts as flat but not as crawling.
        bool crawling = player.isCrawling && !player.isTumbling && !lookingUnder;
        bool flat = (player.isCrouching || player.isCrawling || player.isTumbling) && !lookingUnder;
        bool clear = ClearView(player, eyes, toPlayer, range);
        if (!carrying && !clear) { return false; }
        bool close = clear && distance <= (flat ? CloseCrouched : CloseStanding);
        // A close player with a clear view is noticed at once, whatever their pose or the aim.
        if (close) { run = ChecksStanding; }
        float aim = Vector3.Dot(forward, toPlayer / Mathf.Max(distance, 0.001f));
        bool sawIt = aim >= (crawling ? DotCrawl : flat ? DotCrouch : DotStanding);
        // carrying something in plain view stands in for sight of the player
        if (!carrying && !sawIt && !close) { return false; }
        // Streak needed to notice: 20 checks for crawling, 10 for crouching or tumbling, 4
        // otherwise.
        int need = crawling ? ChecksCrawl : flat ? ChecksCrouch : ChecksStanding;
        notice = close || run >= need;
        return true;
    }

    /// <summary>
    /// Checks range and a clear ray only, with no cone and no streak.
    /// </summary>
    internal bool Visible(PlayerAvatar player, Vector3 eyes, float range)
    {
        if (!player || !player.PlayerVisionTarget || !player.PlayerVisionTarget.VisionTransform) { return false; }
        if (mask == 0) { mask = SemiFunc.LayerMaskGetVisionObstruct(); }
        var toPlayer = player.PlayerVisionTarget.VisionTransform.position - eyes;
        return toPlayer.magnitude <= range && ClearView(player, eyes, toPlayer, range);
    }

    internal bool Reaches(Vector3 from, PlayerAvatar player)
    {
        if (!player) { return false; }
        if (mask == 0) { mask = SemiFunc.LayerMaskGetVisionObstruct(); }
        // Falls back to Brain.PlayerEyes when the player has no vision transform.
        var head = player.PlayerVisionTarget && player.PlayerVisionTarget.VisionTransform ? player.PlayerVisionTarget.VisionTransform.position : Brain.PlayerEyes(player);
        return Open(from, Brain.Chest(player), player) || Open(from, head, player);
    }

    /// <summary>
    /// Set only when a line is blocked and not cleared when one is open, so it holds the last
    /// blocker found.
    /// </summary>
    internal Transform? Blocker { get; private set; }

    bool Open(Vector3 from, Vector3 to, PlayerAvatar player)
    {
        var line = to - from;
        float length = line.magnitude;
        if (length < 0.05f) { return true; }
        var carried = player.physGrabber && player.physGrabber.grabbed ? player.physGrabber.grabbedPhysGrabObject : null;
        // A grabbed hinge or cart is not exempted, so it can still block the line.
        if (carried && (carried.GetComponent<PhysGrabHinge>() || carried.GetComponent<PhysGrabCart>())) { carried = null; }
        // Writes into the shared 32-slot buffer, and hits beyond 32 are dropped. The hits are not
        // sorted, so any qualifying hit blocks the line.
        int count = Physics.RaycastNonAlloc(from, line / length, hits, length, mask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            var hit = hits[i].transform;
            // Hits within the last 0.25 m before the target are ignored. So are the Necromancer's
            // own and enemy colliders, anything tagged Player, and the player's own body and
            // health-grab parts.
            if (hits[i].distance > length - 0.25f || Ignored(hit) || hit.CompareTag("Player") || Owner(hit) == player || hit.GetComponentInParent<PlayerHealthGrab>()) { continue; }
            if (carried && hit.GetComponentInParent<PhysGrabObject>() == carried) { continue; }
            Blocker = hit;
            return false;
        }
        return true;
    }

    bool ClearView(PlayerAvatar player, Vector3 eyes, Vector3 to, float range)
    {
        Transform? first = null;
        float nearest = float.MaxValue;
        // The ray reaches at least 0.5 m past the player, so their own collider can be the nearest
        // hit.
        foreach (var hit in Physics.RaycastAll(eyes, to, Mathf.Max(range, to.magnitude + 0.5f), mask, QueryTriggerInteraction.Ignore))
        {
            if (hit.distance < nearest && !Ignored(hit.transform)) { nearest = hit.distance; first = hit.transform; }
        }
        // With no hit on the obstruction mask, the player counts as not seen.
        if (!first) { return false; }
        var owner = Owner(first!);
        if (!owner) { return first!.CompareTag("Player"); }
        return owner == player;
    }

    // Players carrying an object in plain view count as seen even when their own body is hidden.
    void HeldInView(Vector3 eyes, Vector3 forward)
    {
        // Finds objects within 10 m, takes only their first grabber, and requires the object to
        // lie inside the 0.4 cone. It then checks that nothing but ignored colliders or the object
        // itself lies between the eyes and the object's centre.
        holding.Clear();
        foreach (var hit in Physics.OverlapSphere(eyes, HeldRange, SemiFunc.LayerMaskGetPhysGrabObject()))
        {
            if (!hit.transform.CompareTag("Phys Grab Object")) { continue; }
            var prop = hit.transform.GetComponentInParent<PhysGrabObject>();
            if (!prop || prop.playerGrabbing.Count == 0 || !prop.playerGrabbing[0]) { continue; }
            var player = prop.playerGrabbing[0].playerAvatar;
            var toProp = prop.centerPoint - eyes;
            if (!player || holding.Contains(player) || Vector3.Dot(forward, toProp.normalized) < HeldDot) { continue; }
            bool walled = false;
            foreach (var between in Physics.RaycastAll(eyes, toProp, toProp.magnitude, mask, QueryTriggerInteraction.Ignore))
            {
                if (!Ignored(between.transform) && between.transform.GetComponentInParent<PhysGrabObject>() != prop) { walled = true; break; }
            }
            if (!walled) { holding.Add(player); }
        }
    }

    bool Ignored(Transform hit) => hit.IsChildOf(self) || hit.CompareTag("Enemy") || hit.GetComponentInParent<EnemyRigidbody>();

    /// <summary>
    /// Resolves a hit to its player by trying PlayerTumble, then PlayerAvatar, then
    /// PlayerController, in that order.
    /// </summary>
    internal static PlayerAvatar? Owner(Transform hit)
    {
        var tumble = hit.GetComponentInParent<PlayerTumble>();
        if (tumble) { return tumble.playerAvatar; }
        var avatar = hit.GetComponentInParent<PlayerAvatar>();
        if (avatar) { return avatar; }
        var controller = hit.GetComponentInParent<PlayerController>();
        return controller ? controller.playerAvatarScript : null;
    }

    static readonly RaycastHit[] hits = new RaycastHit[32];
}
