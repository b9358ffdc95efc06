using UnityEngine;

namespace CysaVel;

// A working in progress: the dead body, the caster, the spot, and how
// it is shown.
internal sealed class Raise
{
    internal PlayerAvatar Player;
    internal Vector3 Spot;
    internal int Colour;
    internal bool Debug;
    internal bool Portal;
    internal PlayerDeathHead Head;
    internal Vector3 Facing;
    /// <summary>
    /// Stamped when the working is created.
    /// </summary>
    internal float Since = Time.time;
}
