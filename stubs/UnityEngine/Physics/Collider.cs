// Stand-in for UnityEngine.Collider: the shape base class the raycasts and trigger checks work on (enabled, isTrigger, bounds).
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // World-space axis-aligned box around the shape; a bare Collider is a point.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);

        // Entry distance along a unit direction, or false when missed, beyond maxDistance or the origin is inside.
        internal virtual bool Cast(Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            return false;
        }

        internal const float InsideEpsilon = 1e-5f;
    }
}
