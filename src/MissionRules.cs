/*
 * Pure geometric checks for passing a ring and for a safe landing.
 */
using UnityEngine;

namespace CalroNia
{
    public static class MissionRules
    {
        /// <summary>
        /// Only a move from in front of the ring's plane to on or past it, going toward +z, counts,
        /// which ensures after.z exceeds before.z before dividing. Example: z from 8 to 12 with the
        /// centre at 10 gives t = .5.
        /// </summary>
        public static float? RingOffset(Vector3 before, Vector3 after, Vector3 center)
        {
            if (before.z >= center.z || after.z < center.z) return null;
            float t = (center.z - before.z) / (after.z - before.z);
            var cross = Vector3.LerpUnclamped(before, after, t) - center;
            return new Vector2(cross.x, cross.y).magnitude;
        }
        public static bool SafeLanding(float horizontalError, float radius, float altitude,
                                       Vector3 velocity, float tiltDegrees, float throttle)
        {
            return horizontalError <= radius && altitude <= .11f && velocity.magnitude <= .55f
                && tiltDegrees <= 14f && throttle < .08f;
        }

    }
}
