// Stand-in for UnityEngine.Physics: ray and line casts against live box and sphere colliders by layer mask (triggers are hit too), and the trigger messages of each fixed step.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        private const float Inf = float.PositiveInfinity;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Inf, int layerMask = DefaultRaycastLayers)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit h in Cast(origin, direction, maxDistance, layerMask))
            {
                if (!found || h.distance < hitInfo.distance) { hitInfo = h; found = true; }
            }
            return found;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = DefaultRaycastLayers)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask);
        }

        // Every collider the ray enters, unordered, as in Unity.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Inf, int layerMask = DefaultRaycastLayers)
        {
            return Cast(origin, direction, maxDistance, layerMask).ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Inf, int layerMask = DefaultRaycastLayers)
        {
            return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask);
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Inf, int layerMask = DefaultRaycastLayers)
        {
            int n = 0;
            foreach (RaycastHit h in Cast(origin, direction, maxDistance, layerMask))
            {
                if (n >= results.Length) break;
                results[n++] = h;
            }
            return n;
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Inf, int layerMask = DefaultRaycastLayers)
        {
            return RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers)
        {
            return Linecast(start, end, out _, layerMask);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask);
        }

        // A collider is missed when disabled, on an inactive or masked-out layer object, or when the ray starts inside it.
        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-12f || !(maxDistance >= 0f)) return hits;
            Vector3 dir = direction / len;
            foreach (Collider c in Engine.Live<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.Cast(origin, dir, maxDistance, out float t, out Vector3 n)) hits.Add(new RaycastHit(c, origin + dir * t, n, t));
            }
            return hits;
        }

        // ---- triggers ----

        private static readonly Dictionary<(int, int), (Collider a, Collider b)> pairs = new Dictionary<(int, int), (Collider, Collider)>();

        // Called by the player loop after each fixed step's FixedUpdate.
        internal static void Simulate()
        {
            var cols = new List<Collider>();
            var boxes = new List<Bounds>();
            var bodies = new List<Rigidbody>();
            foreach (Collider c in Engine.Live<Collider>())
            {
                if (!c.enabled) continue;
                Rigidbody body = c.GetComponentInParent<Rigidbody>();
                if (body && !body.detectCollisions) continue;
                cols.Add(c); boxes.Add(c.bounds); bodies.Add(body);
            }

            var now = new HashSet<(int, int)>();
            var current = new List<(string, Collider, Collider)>();
            for (int i = 0; i < cols.Count; i++)
            {
                for (int j = i + 1; j < cols.Count; j++)
                {
                    Collider a = cols[i], b = cols[j];
                    // Pairs are not filtered by the layer collision matrix or by
                    // Physics.IgnoreCollision here, though Unity applies both to trigger contacts.
                    if (!a.isTrigger && !b.isTrigger) continue;
                    if (bodies[i] == null && bodies[j] == null) continue;
                    if (bodies[i] != null && bodies[i] == bodies[j]) continue;
                    // Overlap is tested only on the world axis-aligned bounds, so rotated boxes or
                    // spheres whose shapes do not touch can still raise trigger messages, where
                    // Unity tests the actual shapes.
                    if (!boxes[i].Intersects(boxes[j])) continue;
                    int ia = a.GetInstanceID(), ib = b.GetInstanceID();
                    var key = ia < ib ? (ia, ib) : (ib, ia);
                    now.Add(key);
                    if (pairs.ContainsKey(key)) current.Add(("OnTriggerStay", a, b));
                    else { pairs[key] = (a, b); current.Add(("OnTriggerEnter", a, b)); }
                }
            }

            var events = new List<(string, Collider, Collider)>();
            foreach (var kv in pairs.ToList())
            {
                if (now.Contains(kv.Key)) continue;
                pairs.Remove(kv.Key);
                events.Add(("OnTriggerExit", kv.Value.a, kv.Value.b));
            }
            events.AddRange(current);

            foreach (var (message, a, b) in events)
            {
                Send(a, b, message);
                Send(b, a, message);
            }
        }

        // To the collider's GameObject and, for a child collider, its Rigidbody's GameObject; a destroyed or inactive side gets nothing.
        // Disabled MonoBehaviours receive it too, as Unity documents for trigger messages.
        private static void Send(Collider self, Collider other, string message)
        {
            if (!self || !self.gameObject.activeInHierarchy) return;
            GameObject go = self.gameObject;
            SendToObject(go, message, other);
            Rigidbody body = self.GetComponentInParent<Rigidbody>();
            if (body && body.gameObject != go) SendToObject(body.gameObject, message, other);
        }

        private static void SendToObject(GameObject go, string message, Collider other)
        {
            foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
            {
                if (mb) Engine.SendTo(mb, message, other);
            }
        }
    }
}
