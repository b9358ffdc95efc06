using UnityEngine;

namespace CysaVel
{
    // Places a model so that it trails its rigidbody smoothly, falling back to the rigidbody's exact
    // pose for a while after it has been knocked loose.
    internal sealed class Ride
    {
        // Smoothing times for following the rigidbody's position and yaw, seconds.
        private const float PositionTime = 0.06f;
        /// <summary>
        /// A smaller time would track the rigidbody more tightly, at the cost of more jitter.
        /// </summary>
        private const float YawTime = 0.08f;
        // How long a loose model follows the rigidbody exactly, seconds; also the jump, metres, past
        // which the smoothing starts over.
        private const float Snap = 1.5f;

        private Vector3 position;
        private Vector3 speed;
        private float yaw;
        private float yawSpeed;
        /// <summary>
        /// At 1 the model is fully smoothed and held upright on yaw alone. At 0 it sits exactly on
        /// the rigidbody's pose, tilt included.
        /// </summary>
        private float level = 1f;
        private float looseUntil;
        private bool started;

        // The next placement starts over from the rigidbody's own pose.
        internal void Reset() => started = false;

        // Puts the model at the smoothed position and yaw, blended back toward the rigidbody's exact
        // pose while it is loose, lowered by drop along its own up axis and moved by offset.
        internal void Place(Transform model, Transform rigid, bool loose, float dt, float drop, Vector3 offset)
        {
            // Each loose frame extends the window, so the model stays exact for 1.5 s after the
            // last loose call.
            if (loose) looseUntil = Time.time + Snap;
            // At 2.5 per second, a full blend between exact and smoothed takes 0.4 s.
            level = Mathf.MoveTowards(level, Time.time < looseUntil ? 0f : 1f, dt * 2.5f);

            Vector3 target = rigid.position;
            Quaternion rotation = rigid.rotation;
            float turning = rotation.eulerAngles.y;

            // The smoothing restarts on the first call and on a frame with no time step. It also
            // restarts on a jump longer than 1.5 m, such as a teleport, so the model snaps there
            // (a 2 m jump snaps) instead of sliding across.
            if (!started || dt <= 0f || (target - position).sqrMagnitude > Snap * Snap)
            {
                started = true;
                position = target;
                speed = Vector3.zero;
                yaw = turning;
                yawSpeed = 0f;
            }
            else
            {
                position = Vector3.SmoothDamp(position, target, ref speed, PositionTime, float.PositiveInfinity, dt);
                yaw = Mathf.SmoothDampAngle(yaw, turning, ref yawSpeed, YawTime, float.PositiveInfinity, dt);
            }

            // Only yaw is smoothed. Pitch and roll come straight from the rigidbody, in proportion
            // to how loose the model is.
            Quaternion lag = Quaternion.Slerp(rotation, Quaternion.Euler(0f, yaw, 0f), level);
            Vector3 placed = Vector3.Lerp(target, position, level);
            // The drop is applied along the blended rotation's up axis, so a tilted model is
            // lowered along its own axis, not straight down.
            model.SetPositionAndRotation(placed + lag * new Vector3(0f, -drop, 0f) + offset, lag);
        }
    }
}
