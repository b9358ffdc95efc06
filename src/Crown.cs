using System.Collections.Generic;
using UnityEngine;

namespace CysaVel;

// THE HEAD, GOING BACK. The neck sends a cord of souls up into it; the head flies home from wherever it
// was, turning as it comes, and is held on the neck for as long as it is worn: eyes lit, a white light
// pooled around it, and the anchoring helix of green while it flies. A head that is tugged at gets a
// thinner thread instead, stretching with the distance. Once let go, the game takes the head back.
internal sealed class Crown : MonoBehaviour {
  private const int Points = 32;
  private const int Strands = 3;
  private const int Threads = 3;
  private const int SoulCount = 8;
  private ThrallBody body;
  private PlayerDeathHead head;
  private HeadState state;
  private float since;
  private float seconds;
  private bool spin;
  private Transform follow;  // the transform the head follows while it is worn
  private Vector3 fromPosition;
  private Quaternion fromRotation;
  private readonly List<Collider> ignored = new();  // thrall body vs its head (see Ignore)
  private Collider[] bodyColliders;
  private LineRenderer[] strands = new LineRenderer[Strands];
  private LineRenderer[] threads = new LineRenderer[Threads];
  private Transform[] souls = new Transform[SoulCount];
  private float[] soulAt = new float[SoulCount];
  private readonly Vector3[] points = new Vector3[Points];
  private Material strandMaterial, glowMaterial, soulMaterial;
  private Transform glow;
  private Light glowLight;
  private ParticleSystem motes;
  private AudioSource hum;
  private bool eyes;
  private Color eyeColour;
  private float eyeAmount;

  internal HeadState State => this.state;

  internal void Init(ThrallBody b, Transform rigid) {
    this.body = b;
    this.bodyColliders = rigid.GetComponentsInChildren<Collider>(true);
    // The head's resting place, moved on every frame while the head is worn.
    this.follow = new GameObject("Head follow").transform;
    this.follow.SetParent(this.transform, false);
    this.strandMaterial = Fx.Additive(Fx.StrandTexture, 0.6f);
    this.glowMaterial = Fx.Additive(Fx.SoftTexture, 0.6f);
    this.soulMaterial = Fx.Additive(Fx.SoftTexture, 0.8f);
    for (var i = 0; i < Strands; i++) this.strands[i] = Line("Strand");
    for (var i = 0; i < Threads; i++) this.threads[i] = Line("Thread");
    for (var i = 0; i < SoulCount; i++) {
      this.souls[i] = Fx.Quad("Soul", this.transform, this.soulMaterial).transform;
      this.souls[i].gameObject.AddComponent<Fx.Billboard>();
      this.souls[i].gameObject.SetActive(false);
      // Positions are staggered evenly along the cord (0, 1/8, …, 7/8) so the souls never bunch
      // together.
      this.soulAt[i] = i / (float)SoulCount;
    }
    this.glow = Fx.Quad("Head glow", this.transform, this.glowMaterial).transform;
    this.glow.gameObject.AddComponent<Fx.Billboard>();
    this.glowLight = Fx.PointLight(this.glow, Fx.Fel, 2.5f, "Head light");
    this.motes = Fx.Particles(new GameObject("Motes"), Fx.Mote);
    this.motes.transform.SetParent(this.glow, false);
    var main = this.motes.main;
    main.loop = true;
    main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.8f);
    main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.4f);
    main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.05f);
    main.startColor = new ParticleSystem.MinMaxGradient(Fx.Fel, Color.white);
    var emission = this.motes.emission;
    emission.rateOverTime = 25f;
    var shape = this.motes.shape;
    shape.shapeType = ParticleSystemShapeType.Sphere;
    shape.radius = 0.25f;
    Fx.Fading(this.motes);
    this.glow.gameObject.SetActive(false);
    this.hum = Sfx.Source(this.gameObject, 14f, true, Vector3.zero);
    this.hum.minDistance = 2f;
  }

  private LineRenderer Line(string name) {
    var line = new GameObject(name).AddComponent<LineRenderer>();
    line.transform.SetParent(this.transform, false);
    line.useWorldSpace = true;
    line.positionCount = Points;
    line.sharedMaterial = this.strandMaterial;
    line.textureMode = LineTextureMode.Stretch;
    line.alignment = LineAlignment.View;
    line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    line.receiveShadows = false;
    line.numCapVertices = 2;
    line.enabled = false;
    return line;
  }

  // Puts the head somewhere. A new head lets go of the last one first; none of the head-holding states
  // starts unless there is a head to hold. HeadHow says what it is for: Plain is the ordinary case,
  // Rip is the head torn off (a blast at the neck as it is let go), Brought is the head sent home to
  // the shoulders (marked at both ends).
  internal void Set(HeadState next, float duration, PlayerDeathHead h, HeadHow how = HeadHow.Plain) {
    var was = this.state;
    if (h && this.head && h != this.head) {
      Unbind();  // a different head is a different neck: let go of the last one first
      was = HeadState.None;
    }
    if (h) this.head = h;
    // Asking to hold, pull or tug with no head known drops straight to None without letting go of
    // anything or playing any effect.
    if (!this.head && next is HeadState.Pulling or HeadState.On or HeadState.Tug) { this.state = HeadState.None; return; }
    // The hold is only released when leaving the Pulling/On pair, so a move from Pulling to On
    // keeps the head held with no gap in between.
    if (was is HeadState.Pulling or HeadState.On && next is not (HeadState.Pulling or HeadState.On)) Let();
    this.state = next;
    this.since = Time.time;
    // Kept at or above 0.1 s because Carry and Shine divide by it to get flight progress, so a
    // zero duration finishes in one frame instead of dividing by zero.
    this.seconds = Mathf.Max(0.1f, duration);
    switch (next) {
      case HeadState.Pulling:
        Ignore(true);
        this.fromPosition = this.head.transform.position;
        this.fromRotation = this.head.transform.rotation;
        // The spin and the launch effects play only when the flight did not start from a tug.
        this.spin = was != HeadState.Tug;  // a head just put back (Tug) is already riding: no second flight
        if (this.spin) {
          Sfx.At(this.fromPosition, "fx_drain_start", Plugin.ThrallVolume.Value, 16f, 0.8f);
          Fx.Flash(this.head.physGrabObject.centerPoint, 0.6f, 1.5f, 0.3f, Fx.Fel);
        }
        break;
      case HeadState.On:
        Ignore(true);
        if (how == HeadHow.Brought) {
          // The head came home from wherever it was to the shoulders: mark both ends.
          var from = this.head.physGrabObject.centerPoint;
          var to = this.body.HeadSeat;
          Fx.Flash(from, 0.6f, 1.2f, 0.3f, Fx.Fel);
          Fx.Burst(from, Vector3.up, 25, 1.5f, Fx.Fel, Color.Lerp(Fx.Fel, Color.white, 0.4f), -0.1f, 0.05f, 0.8f);
          Fx.Burst(to, Vector3.up, 30, 2.5f, Fx.Fel, Fx.Void, -0.2f, 0.06f, 0.9f);
          Fx.Flash(to, 0.8f, 2f, 0.35f, Color.Lerp(Fx.Fel, Fx.Void, 0.4f));
          Sfx.At(to, "fx_drain_end", Plugin.ThrallVolume.Value, 16f, 1.1f);
        } else if (was == HeadState.Pulling) {
          var at = this.body.HeadSeat;
          Fx.Burst(at, Vector3.up, 30, 2.5f, Fx.Fel, Fx.Void, -0.2f, 0.06f, 0.9f);
          Fx.Flash(at, 0.8f, 2f, 0.35f, Color.Lerp(Fx.Fel, Fx.Void, 0.4f));
          Sfx.At(at, "fx_drain_end", Plugin.ThrallVolume.Value, 16f, 0.9f);
        }
        break;
      case HeadState.Tug:
        Ignore(true);
        Sfx.At(this.head.physGrabObject.centerPoint, "fx_drain_start", Plugin.ThrallVolume.Value * 0.8f, 14f, 1.3f);
        break;
      case HeadState.Waiting:
        if (was == HeadState.Pulling) Fx.Flash(this.head.physGrabObject.centerPoint, 0.5f, 1f, 0.25f, Fx.Fel);
        Ignore(false);
        Eyes(false);
        break;
      default:  // nothing: let go for real
        if (how == HeadHow.Rip) {  // at the neck, where it was torn from
          var at = this.body.NeckPosition;
          Fx.Burst(at, Vector3.up, 60, 4f, Fx.Fel, Fx.Void, 0.3f, 0.07f, 1f);
          Fx.Flash(at, 1.4f, 3f, 0.45f, Fx.Fel);
          Sfx.At(at, "fx_rise", Plugin.ThrallVolume.Value * 1.3f, 22f, 1.15f);
        }
        Unbind();
        break;
    }
  }

  // Let go cleanly, with no gesture.
  internal void Drop() => Set(HeadState.None, 0f, null);

  // Stop holding the head up so the game takes its weight back.
  private void Let() {
    // Does nothing unless the head's hold timer is still running, so a head the game has already
    // taken back is left as it is.
    if (!this.head || this.head.overridePositionRotationTimer <= 0f) return;
    if (this.head.triggered) this.head.OverridePositionRotationReset();
    else {
      // Clear the hold and put the mesh back where it hangs from the head.
      this.head.overridePositionRotationTimer = 0f;
      if (this.head.meshParent) {
        this.head.meshParent.transform.localPosition = Vector3.zero;
        this.head.meshParent.transform.localRotation = Quaternion.identity;
      }
    }
  }

  // Let go of the head entirely: its position handed back, the collisions with the body restored and
  // the eyes put back as they were.
  private void Unbind() {
    Let();
    Ignore(false);
    Eyes(false);
    this.head = null;
    this.state = HeadState.None;
  }

  // Keeps the head's colliders from hitting the thrall's own body while it is held, and gives the
  // collisions back once it is not.
  private void Ignore(bool on) {
    if (on) {
      // Filled only when empty, so the repeated Ignore(true) calls from Pulling, On and Tug never
      // list the same colliders twice. A new head's colliders are only picked up after
      // Ignore(false) has cleared the list.
      if (this.ignored.Count == 0 && this.head)
        foreach (var part in this.head.GetComponentsInChildren<Collider>(true)) {
          foreach (var wall in this.bodyColliders)
            if (part && wall) Physics.IgnoreCollision(part, wall, true);
          this.ignored.Add(part);
        }
      return;
    }
    foreach (var part in this.ignored)
      foreach (var wall in this.bodyColliders)
        if (part && wall) Physics.IgnoreCollision(part, wall, false);
    // Cleared so the next Ignore(true) gathers the current head's colliders again.
    this.ignored.Clear();
  }

  // Where the head belongs on the neck now, and which way it should face: up the neck and looking the
  // way the thrall does, so it turns with the body instead of staying as it was stuck on.
  private Vector3 Seat(out Quaternion rotation) {
    var up = this.body.NeckUp;
    var look = Vector3.ProjectOnPlane(this.body.transform.forward, up);
    // If the body's forward is almost along the neck, its flattened form is near zero length, so
    // the raw forward is used instead.
    rotation = Quaternion.LookRotation(look.sqrMagnitude > 1e-3f ? look : this.body.transform.forward, up);
    return this.body.HeadSeat;
  }

  // Called every frame: where the head is, then how it looks.
  internal void Tick() { Carry(); Shine(); }

  // Holds the head on the neck while it is flying home or worn; the flight eases in along an arc,
  // spinning as it comes unless it was only being tugged at.
  private void Carry() {
    if (!this.head || this.state is not (HeadState.Pulling or HeadState.On)) return;
    // The head's play has ended while it was held, so it is given back at once.
    if (!this.head.triggered) { Unbind(); return; }  // let go without the play ending: give it back
    var seat = Seat(out var rotation);
    // Moves the head back by its own mid-point offset, turned with the seat, so its centre rather
    // than its pivot sits on the seat.
    var at = seat - rotation * this.head.physGrabObject.midPointOffset;
    if (this.state == HeadState.Pulling) {
      var t = Mathf.Clamp01((Time.time - this.since) / this.seconds);
      // Ease-out cubic: t = 0.5 gives 0.875, so most of the distance is covered early and the head
      // settles slowly.
      var eased = 1f - (1f - t) * (1f - t) * (1f - t);
      // Arc height is half the distance, capped at 0.45: a 0.4 gap lifts 0.2, and a 2.0 gap lifts
      // 0.45.
      var lift = Mathf.Min(0.45f, 0.5f * Vector3.Distance(this.fromPosition, at));
      // Sin(πt) is zero at both ends, so the arc starts at the head's old place and lands exactly
      // on the seat.
      var path = Vector3.Lerp(this.fromPosition, at, eased) + this.body.NeckUp * Mathf.Sin(Mathf.PI * t) * lift;
      var turn = Quaternion.Slerp(this.fromRotation, rotation, eased);
      // 420 degrees about world up at the start, unwinding to none as eased reaches 1.
      if (this.spin) turn = Quaternion.AngleAxis((1f - eased) * 420f, Vector3.up) * turn;
      this.follow.SetPositionAndRotation(path, turn);
    } else {
      this.follow.SetPositionAndRotation(at, rotation);
    }
    // Twice: the mesh takes its own copy to hang the model from, so it has to go where the head goes.
    this.head.OverridePositionRotation(this.follow, this.follow.position, this.follow.rotation, 0.1f);
    if (this.head.meshParent) this.head.meshParent.transform.SetPositionAndRotation(this.follow.position, this.follow.rotation);
    this.head.LegsOverrideDisable(0.2f);
    // Only the host sets the physics object kinematic.
    if (Net.IsHost) this.head.physGrabObject.OverrideKinematic(0.2f);
  }

  // The strands and the lit head, and the eyes - nothing about where the head is, which Carry already
  // decides every frame.
  private void Shine() {
    var pull = this.state == HeadState.Pulling;
    var tug = this.state == HeadState.Tug;
    var held = this.state == HeadState.On;
    var live = this.head && (pull || tug || held);
    var rope = live && pull && this.spin;  // the leaping flight only: a put-back (Tug) or a head at rest (On) shows neither strands nor souls
    // Each flag is compared before it is set, so nothing is touched on frames where it stays the
    // same.
    foreach (var strand in this.strands) if (strand.enabled != rope) strand.enabled = rope;
    foreach (var thread in this.threads) if (thread.enabled != (live && tug)) thread.enabled = live && tug;
    foreach (var soul in this.souls) if (soul.gameObject.activeSelf != rope) soul.gameObject.SetActive(rope);
    var lit = live && (pull || tug);
    if (this.glow.gameObject.activeSelf != lit) {
      this.glow.gameObject.SetActive(lit);
      if (lit) this.motes.Play();
    }
    Sfx.Loop(this.hum, "fx_drain_loop", lit ? Plugin.ThrallVolume.Value * 0.6f : 0f, 2f);
    // During the flight the eyes light only after 60% of its time: with a 1 s flight, from 0.6 s
    // on.
    Eyes(live && (held || tug || pull && Time.time - this.since > this.seconds * 0.6f));
    if (!live) return;
    // Floored at 0.2, so a zero or negative Glow setting still leaves a faint light.
    var intensity = Mathf.Max(0.2f, Plugin.Glow.Value);
    var flicker = 0.85f + 0.15f * Mathf.PerlinNoise(Time.time * 11f, 0.7f);
    var neck = this.body.NeckPosition;
    var head = this.head.physGrabObject.centerPoint;
    // While it flies home or is worn, the head is where it is being held, not where it was last seen.
    if (pull || held) head = this.follow.TransformPoint(this.head.physGrabObject.midPointOffset);
    // The hum rides along with the head.
    this.hum.transform.position = head;
    if (rope) {
      var t = Mathf.Clamp01((Time.time - this.since) / this.seconds);
      Helix(this.strands, neck, head, 0.16f * (1f - 0.6f * t), 9f, 0.045f * (1f - 0.4f * t));
      Fx.SetTint(this.strandMaterial, Fx.Fel, 1.4f * intensity * flicker);
      Souls(neck, head, t);
    }
    if (tug) {
      var gap = Vector3.Distance(neck, head);
      // Gap as a share of the rip distance, 0 to 1. A gap of 1 with a rip distance of 2 gives 0.5:
      // radius 0.055, speed 21 and brightness ×1.5. The rip distance counts as at least 0.1.
      var span = Mathf.Clamp01(gap / Mathf.Max(0.1f, Plugin.HeadRipDistance.Value));
      Helix(this.threads, neck, head, 0.03f + 0.05f * span, 16f + 10f * span, 0.022f);
      Fx.SetTint(this.strandMaterial, Color.Lerp(Fx.Fel, Color.white, 0.3f * span), (1f + span) * intensity * flicker);
    }
    this.glow.position = head;
    this.glow.localScale = Vector3.one * (0.7f + 0.1f * Mathf.Sin(Time.time * 9f));
    Fx.SetTint(this.glowMaterial, Fx.Fel, 0.8f * intensity);
    this.glowLight.intensity = 1.5f * intensity * flicker;
  }

  // A helix from the neck to the head: the strands chasing each other, swelling in the middle and
  // narrowing to a point at either end.
  private void Helix(LineRenderer[] lines, Vector3 from, Vector3 to, float radius, float speed, float width) {
    var span = to - from;
    // Floored at 0.05 so the axis division below never uses a zero length.
    var length = Mathf.Max(0.05f, span.magnitude);
    var axis = span / length;
    var side = Vector3.Cross(axis, Vector3.up);
    // When the axis is nearly vertical, crossing it with up gives almost nothing, so right is used
    // instead.
    if (side.sqrMagnitude < 1e-2f) side = Vector3.Cross(axis, Vector3.right);
    side.Normalize();
    var third = Vector3.Cross(side, axis);
    // One full turn per 0.45 of length, never fewer than one: a length of 0.9 gives 2 turns.
    var turns = Mathf.Max(1f, length / 0.45f);
    for (var s = 0; s < lines.Length; s++) {
      // The strands are spread evenly around the axis: with 3 strands they sit 120° apart.
      var beat = s * Mathf.PI * 2f / lines.Length;
      for (var i = 0; i < Points; i++) {
        var u = i / (float)(Points - 1);
        // Sin(πu) is zero at u = 0 and u = 1, which pins both ends of each strand to the axis.
        var wobble = radius * Mathf.Sin(Mathf.PI * u) * (0.85f + 0.15f * Mathf.Sin(Time.time * 13f + s + u * 7f));
        var angle = u * turns * Mathf.PI * 2f + Time.time * speed + beat;
        points[i] = from + span * u + (side * Mathf.Cos(angle) + third * Mathf.Sin(angle)) * wobble;
      }
      lines[s].SetPositions(points);
      lines[s].widthMultiplier = width;
    }
  }

  // A few souls travelling one after another along the cord between the neck and the head. Each one
  // wobbles around the line as it goes, and they shrink as the flight nears its end.
  private void Souls(Vector3 neck, Vector3 head, float t) {
    var span = head - neck;
    var length = Mathf.Max(0.3f, span.magnitude);
    for (var i = 0; i < SoulCount; i++) {
      // The progress step is divided by the length, so souls move about 1.8 units a second
      // whatever the cord length. A length of at least 0.3 keeps short cords from spinning them
      // round too fast.
      this.soulAt[i] = Mathf.Repeat(this.soulAt[i] + Time.deltaTime * 1.8f / length, 1f);
      // The position is reversed, so as soulAt rises each soul moves from the head end toward the
      // neck, then wraps back.
      var a = 1f - this.soulAt[i];
      var wob = a * 9f + i * 2.1f + Time.time * 5f;
      var off = new Vector3(Mathf.Cos(wob), 0.4f * Mathf.Sin(wob * 0.7f), Mathf.Sin(wob)) * (0.1f * Mathf.Sin(Mathf.PI * a));
      this.souls[i].position = neck + span * a + off;
      // Size halves by the end of the flight (t = 1).
      this.souls[i].localScale = Vector3.one * (0.05f + 0.03f * Mathf.Sin(i * 3.1f + Time.time * 6f)) * (1f - 0.5f * t);
    }
    Fx.SetTint(this.soulMaterial, Color.Lerp(Fx.Fel, Color.white, 0.4f), 1.2f);
  }

  // The head, looking back: borrowed while it is being brought back and while it is worn, given back
  // the moment it is not.
  private void Eyes(bool on) {
    var material = this.head ? this.head.eyeMaterial : null;
    // With no material nothing is put back; the flag is only cleared so a later call starts fresh.
    if (!material) { this.eyes = false; return; }
    if (on) {
      // The eyes' own colours are saved only on the first lit frame, so the lit values are never
      // saved over them.
      if (!this.eyes) {
        this.eyes = true;
        this.eyeColour = material.GetColor("_ColorOverlay");
        this.eyeAmount = material.GetFloat("_ColorOverlayAmount");
      }
      material.SetColor("_ColorOverlay", Fx.Fel);
      material.SetFloat("_ColorOverlayAmount", 0.85f + 0.15f * Mathf.Sin(Time.time * 4f));
    } else if (this.eyes) {
      this.eyes = false;
      material.SetColor("_ColorOverlay", this.eyeColour);
      material.SetFloat("_ColorOverlayAmount", this.eyeAmount);
    }
  }

  private void OnDisable() {
    // Letting go here also restores collisions and eyes if the thrall is turned off mid-hold.
    if (this.head) { Plugin.Debug("thrall head: let go as the thrall went away"); Unbind(); }
    foreach (var strand in this.strands) if (strand) strand.enabled = false;
    foreach (var thread in this.threads) if (thread) thread.enabled = false;
  }

  private void OnDestroy() {
    // These three materials were made in Init and belong to this component alone.
    foreach (var material in new[] { this.strandMaterial, this.glowMaterial, this.soulMaterial })
      if (material) Destroy(material);
  }
}

// A player killed by an enemy: the host passes the death on, once, as it first happens.
[HarmonyLib.HarmonyPatch(typeof(PlayerAvatar), "PlayerDeathRPC")]
internal static class DeathPatch {
  private static void Prefix(PlayerAvatar __instance, out bool __state) {
    // Records whether the player was already dead before the RPC ran, so a repeated death call
    // passes nothing on.
    __state = __instance && __instance.deadSet;
  }

  private static void Postfix(PlayerAvatar __instance, int enemyIndex, bool __state) {
    // Passed on only on the host, only for a non-negative enemy index, and only when this call
    // changed the player from alive to dead.
    if (__state || !__instance || !__instance.deadSet || enemyIndex < 0 || !Net.IsHost) return;
    Safe.Run("kill", () => Brain.PlayerDied(__instance, enemyIndex));
  }
}
