// Stand-in for UnityEngine's physics types (Physics, Collider kinds, Rigidbody, Joint, RaycastHit):
// no simulation; raycasts hit nothing; a Rigidbody's pose is its transform's world pose.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class BoxCollider : Collider
    {
    }

    public sealed class SphereCollider : Collider
    {
    }

    public sealed class CapsuleCollider : Collider
    {
    }

    public sealed class MeshCollider : Collider
    {
    }

    public sealed class Rigidbody : Component
    {
        [NonSerialized] private bool m_Sleeping;

        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        public void Sleep()
        {
            m_Sleeping = true;
        }

        public bool IsSleeping() => m_Sleeping;
    }

    public class Joint : Component
    {
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Transform transform { get; set; }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            // origin, direction and maxDistance are ignored, so this returns false even when an
            // enabled collider lies on the ray; Unity tests the ray against scene colliders and
            // fills hitInfo on a hit.
            hitInfo = default;
            return false;
        }
    }
}
