// Stand-in for UnityEngine.BoxCollider: an oriented box (center, size in local space) for raycasts and trigger bounds.
using System;

namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = new Vector3(0f, 0f, 0f);
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);

        private Vector3 HalfExtents
        {
            get
            {
                Vector3 s = Vector3.Scale(size, transform.lossyScale) * 0.5f;
                return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
            }
        }

        /// <summary>
        /// The bounds are computed even when the collider is disabled or its object is inactive,
        /// unlike Unity, which then returns an empty box.
        /// </summary>
        public override Bounds bounds
        {
            get
            {
                Quaternion r = transform.rotation;
                Vector3 h = HalfExtents;
                Vector3 ax = r * new Vector3(h.x, 0f, 0f), ay = r * new Vector3(0f, h.y, 0f), az = r * new Vector3(0f, 0f, h.z);
                Vector3 e = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                                        Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                                        Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
                return new Bounds(transform.TransformPoint(center), e * 2f);
            }
        }

        // Slab test in the box's own frame (rotation undone, scale folded into the half extents).
        internal override bool Cast(Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            Quaternion r = transform.rotation, inv = Quaternion.Inverse(r);
            Vector3 lp = inv * (origin - transform.TransformPoint(center)), ld = inv * dir, he = HalfExtents;
            float[] p = { lp.x, lp.y, lp.z }, d = { ld.x, ld.y, ld.z }, h = { he.x, he.y, he.z };
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity, sign = 0f;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (p[i] < -h[i] || p[i] > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - p[i]) / d[i], t2 = (h[i] - p[i]) / d[i], s = -1f;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                if (t1 > tMin) { tMin = t1; axis = i; sign = s; }
                if (t2 < tMax) tMax = t2;
                if (tMin > tMax) return false;
            }
            if (axis < 0 || tMin <= InsideEpsilon || tMin > maxDistance) return false;
            distance = tMin;
            normal = r * new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            return true;
        }
    }
}
