/*
 * Collects the colliders along a ray from nearest to farthest by casting repeatedly, each time
 * from the previous hit point with the remaining distance. Casting stops when nothing more is hit,
 * when a hit repeats the previous point, or when a hit limit is reached. The plain overloads
 * return a new array, and the NonAlloc ones fill a caller's buffer.
 */
using UnityEngine;

public sealed class PhysicsManager : MonoBehaviour
{
    public RaycastHit[] OrderedRaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = Physics.AllLayers, int maxHits = 0)
    {
        return OrderedRaycastAll(ray.origin, ray.direction, maxDistance, layerMask, maxHits);
    }

    
    public RaycastHit[] OrderedRaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = Physics.AllLayers, int maxHits = 0)
    {
        RaycastHit tempHit, lastHit = new RaycastHit();
        int i = 0;

        if (maxHits <= 0)
        {
            var hits = new System.Collections.Generic.List<RaycastHit>();

            // Comparing with the previous point ends the loop when a cast from a surface point
            // hits that same point again, which would otherwise repeat without end.
            while (Physics.Raycast(origin, direction, out tempHit, maxDistance, layerMask) && tempHit.point != lastHit.point)
            {
                hits.Add(tempHit);

                origin = tempHit.point;
                // Subtracting each hop keeps the total length along the ray within the original
                // maxDistance.
                maxDistance -= tempHit.distance;
                lastHit = tempHit;
            }

            return hits.ToArray();
        }
        else
        {
            var hits = new RaycastHit[maxHits];

            while (i < maxHits && Physics.Raycast(origin, direction, out tempHit, maxDistance, layerMask) && tempHit.point != lastHit.point)
            {
                hits[i] = tempHit;

                origin = tempHit.point;
                maxDistance -= tempHit.distance;
                lastHit = tempHit;

                i++;
            }

            // With maxHits 5 and 2 hits, the 5-slot array is copied into a 2-slot one, so the
            // result holds only real hits.
            if (i == maxHits)
            {
                return hits;

            }
            else
            {
                var resizedArray = new RaycastHit[i];
                System.Array.Copy(hits, resizedArray, i);
                return resizedArray;
            }
        }
    }


    public int OrderedRaycastAllNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = Physics.AllLayers, int maxHits = 0)
    {
        return OrderedRaycastAllNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, maxHits);
    }


    public int OrderedRaycastAllNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = Physics.AllLayers, int maxHits = 0)
    {
        RaycastHit tempHit, lastHit = new RaycastHit();
        int i = 0;

        // Stops at the smaller of maxHits (when positive) and results.Length; slots past the
        // returned count keep their old contents.
        for (; (maxHits <= 0 || i < maxHits) && i < results.Length && Physics.Raycast(origin, direction, out tempHit, maxDistance, layerMask) && tempHit.point != lastHit.point ; i++)
        {
            results[i] = tempHit;

            origin = tempHit.point;
            maxDistance -= tempHit.distance;
            lastHit = tempHit;
        }


        return i;
    }
}
