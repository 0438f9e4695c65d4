/*
 * Counts a gate pass when a running multirotor enters moving forward with its whole span inside
 * the opening.
 */
using UnityEngine;

namespace CalroNia
{
    /// <summary>
    /// Trigger volume inside a gate frame.
    /// </summary>
    public sealed class GateVolume : MonoBehaviour
    {
        public int Index;
        public WorldBuilder Owner;

        private void OnTriggerEnter(Collider other)
        {
            if (Owner.MissionHandlesGates) return;
            var body = other.attachedRigidbody?.GetComponent<Multirotor>();
            if (body == null || !body.Running) return;
            // Rejects entries heading backward or along the plane of the frame.
            if (Vector3.Dot(body.Body.linearVelocity, transform.forward) <= 0f) return;
            Vector3 local = transform.InverseTransformPoint(body.transform.position);
            // Half frame plus half prop span in metres; a 0.2 m frame with 5-inch props gives
            // 0.1635.
            float limit = body.Config.frameDiameterM * 0.5f + (float)body.Config.prop.diameterInch * 0.0254f * 0.5f;
            if (new Vector2(local.x, local.y).magnitude + limit <= 2.5f)
                Owner.RegisterGate(Index);
        }
    }
}
