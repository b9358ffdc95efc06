/*
 * Byte-backed enums name the modes, attacks, cues, drain phases, voice lines and head states of
 * the main brain and of thralls.
 */
namespace CysaVel
{
    // what a brain is doing
    internal enum Mode : byte
    {
        Appear = 0,
        Roam = 1,
        Investigate = 2,
        Spot = 3,
        Chase = 4,
        Search = 5,
        Leave = 6,
        Recover = 7,
        DrainWind = 8,
        Drain = 9,
        DrainEnd = 10,
        Bolt = 11,
        Sweep = 12,
        Approach = 13,
        Ritual = 14,
        Behold = 15
    }

    /// <summary>
    /// These numbers do not match the Mode members of the same name, since Mode.Drain is 9, so
    /// casting between the two enums gives the wrong member.
    /// </summary>
    internal enum Attack : byte { Drain = 0, Bolt = 1, Sweep = 2 }

    // visual and audio cues
    internal enum Cue : byte
    {
        DrainStart = 0,
        DrainHold = 1,
        DrainEnd = 2,
        Bolt = 3,
        Sweep = 4,
        Laugh = 5,
        Appear = 6,
        Idle = 7
    }

    internal enum DrainPhase : byte { Off = 0, WindUp = 1, Hold = 2, Release = 3 }

    internal enum Line : byte
    {
        /// <summary>
        /// These members have no explicit values, so they count up from 0 in order (Rise 0 to Death
        /// 9), and inserting one shifts every later value.
        /// </summary>
        Rise, Spot, Idle, Drain, Bolt, Gloat, Laugh, Hurt, Stun, Death
    }

    internal enum HeadState : byte { None = 0, Waiting = 1, Pulling = 2, On = 3, Tug = 4 }

    internal enum HeadHow : byte { Plain = 0, Rip = 1, Brought = 2 }

    internal enum ThrallCue : byte { Swipe = 0, Crumble = 1 }

    /// <summary>
    /// ThrallMode is numbered separately from Mode: Roam is 2 here but 1 there.
    /// </summary>
    internal enum ThrallMode : byte
    {
        Down = 0,
        Rise = 1,
        Roam = 2,
        Investigate = 3,
        Chase = 4,
        Swipe = 5,
        Recover = 6,
        Search = 7,
        Crumble = 8
    }
}
