// Stand-in for UnityEngine.RaycastHit: what a raycast or linecast found (default: no collider).
namespace UnityEngine
{
    public struct RaycastHit
    {
        private Collider hitCollider;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            hitCollider = collider; this.point = point; this.normal = normal; this.distance = distance;
        }

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => hitCollider;
        /// <summary>
        /// This gives the collider's own transform, unlike Unity, which gives the attached
        /// Rigidbody's transform when there is one.
        /// </summary>
        public Transform transform => hitCollider ? hitCollider.transform : null;
    }
}
