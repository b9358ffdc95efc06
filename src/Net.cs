using Photon.Pun;

namespace CysaVel
{
    /// <summary>
    /// The only place that knows what role we are: the host (or a single player) or not.
    /// </summary>
    internal static class Net
    {
        /// <summary>
        /// Single player counts as host.
        /// </summary>
        internal static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();
    }
}
