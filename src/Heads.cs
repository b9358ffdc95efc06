using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaVel;

/// <summary>
/// Tracks the dead players' heads: who holds them, when they were last held and how long they
/// are cooling down, so the summoner knows which are free to claim.
/// </summary>
internal static class Heads
{
    /// When each head may next be claimed.
    private static readonly Dictionary<PlayerDeathHead, float> coolUntil = new Dictionary<PlayerDeathHead, float>();

    /// Refreshed every frame any grabber still holds the head.
    private static readonly Dictionary<PlayerDeathHead, float> lastHeld = new Dictionary<PlayerDeathHead, float>();

    /// The grabber that last let go of the head and when, so for a second it does not count as
    /// holding it.
    private static readonly Dictionary<PlayerDeathHead, (PhysGrabber hands, float when)> knocked =
        new Dictionary<PlayerDeathHead, (PhysGrabber, float)>();

    /// Clears all tracking.
    internal static void Forget()
    {
        coolUntil.Clear();
        lastHeld.Clear();
        knocked.Clear();
    }

    /// Drops the head's cooldown and remembers who let go of it.
    internal static void Loosed(PlayerDeathHead h, PhysGrabber hands)
    {
        if (h)
        {
            // Removing the cooldown lets the head be claimed as soon as the other conditions in
            // Free allow.
            coolUntil.Remove(h);
            knocked[h] = (hands, Time.time);
        }
    }

    /// <summary>
    /// Whether anyone holds the head, ignoring for a second the grabber that just let go of it.
    /// </summary>
    internal static bool Held(PlayerDeathHead h)
    {
        List<PhysGrabber> grabbers = h.physGrabObject.playerGrabbing;
        if (grabbers.Count == 0) return false;
        // With no recent release, or a release at least a second ago, any grabber counts as
        // holding the head.
        if (!knocked.TryGetValue(h, out var release) || Time.time - release.when >= 1f) return true;
        // Within that second, only a grabber other than the one that let go counts, so the
        // releasing hands do not keep the head held.
        foreach (PhysGrabber g in grabbers) if (g && g != release.hands) return true;
        return false;
    }

    /// <summary>The last Update that saw the head in somebody's hands, or -1 if it never has.</summary>
    internal static float LastHeld(PlayerDeathHead h) =>
        h && lastHeld.TryGetValue(h, out float t) ? t : -1f;

    /// <summary>
    /// In an extraction point, in the truck or in a cart.
    /// </summary>
    internal static bool Saved(PlayerDeathHead h)
    {
        var impact = h.physGrabObject ? h.physGrabObject.impactDetector : null;
        return h.inExtractionPoint || h.inTruck || (impact && (impact.inCart || impact.currentCart));
    }

    internal static void Cool(PlayerDeathHead h) => Cool(h, Plugin.FindCooldown.Value);

    /// <summary>
    /// Starts a cooldown, never shortening one already running.
    /// </summary>
    internal static void Cool(PlayerDeathHead h, float seconds)
    {
        if (h)
        {
            float until = Time.time + Mathf.Max(0f, seconds);
            // Taking the later of the two times means a shorter cooldown never cuts a longer one
            // short. A negative length is treated as zero.
            coolUntil[h] = coolUntil.TryGetValue(h, out float cur) ? Mathf.Max(cur, until) : until;
        }
    }

    /// <summary>
    /// Once a frame, over every avatar: forgets when untriggered heads were held, and refreshes
    /// the held time and cooldown of heads someone is holding.
    /// </summary>
    internal static void Tick()
    {
        List<PlayerAvatar> avatars = SemiFunc.PlayerGetList();
        if (avatars == null) return;
        foreach (PlayerAvatar p in avatars)
        {
            PlayerDeathHead h = p ? p.playerDeathHead : null;
            if (!h || !h.physGrabObject) continue;
            // A head that is not triggered loses its held time, so LastHeld returns -1 until the
            // head is triggered and held again.
            if (!h.triggered) lastHeld.Remove(h);
            else if (Held(h))
            {
                lastHeld[h] = Time.time;
                // While a head is held its cooldown keeps being pushed forward, so the full
                // cooldown only counts down once everyone lets go.
                Cool(h);
            }
        }
    }

    /// <summary>
    /// Whether the player is dead and their head lies free to claim: not held, not saved, not
    /// spectated, not claimed, not cooling down, and the player has no thrall yet.
    /// </summary>
    internal static bool Free(PlayerAvatar p, out PlayerDeathHead h)
    {
        h = p ? p.playerDeathHead : null;
        // The checks are ordered so the missing-head and dead-player tests come first; Held, Saved
        // and the Thrall lookups are only reached for a live head with a grab object.
        return h && p.deadSet && h.triggered && h.physGrabObject
            && !Held(h) && !Saved(h) && !h.overrideSpectated
            && !Thrall.Claimed(h)
            && !Thrall.HasThrall(p)
            && (!coolUntil.TryGetValue(h, out float t) || Time.time >= t);
    }
}
