using System;
using System.Collections.Generic;

using UnityEngine;

namespace Gartelin.BullRoarer.Runtime {
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Collider), typeof(Rigidbody), typeof(AudioListener))]
    public sealed class BullRoarerListenerFilter: MonoBehaviour {
        private static readonly Dictionary<Collider, BullRoarerListenerFilter> instances = new();

        [Range(0, 1)]
        [SerializeField] private float earsDistance = 0.23f;

        private Probe currentProbe, oldProbe;

        private Rigidbody listenerRigidBody;
        private Collider listenerCollider;
        private RaycastHit[,] localHits;
        private int enteredProbesCount;
        private int raycastIndex, raycastRotIndex;
        private float raycastDRotY;
        private int raycastsCount, raycastsPerFrame, rayBouncesCount;
        private float lastListenerUpdate;
        private float localAverageDistance, localJitter, localClosureIndex,
                      localLowFreqAbsorption, localHighFreqAbsorption, localAvgResonanceIndex;
        private bool isLocalProbingUpdated;
        private Vector3 raycastsOrigin;
        private Vector2[] raycastPreset;

        private void Awake() {
            listenerCollider = GetComponent<Collider>();
            listenerRigidBody = GetComponent<Rigidbody>();
            listenerRigidBody.useGravity = false;
            listenerRigidBody.isKinematic = true;
            raycastPreset = BullRoarerSettings.LISTENER_PROBING_PRESETS[(int) BullRoarerSettings.Instance.RealtimeListenerProbeResolution];
            rayBouncesCount = BullRoarerSettings.Instance.RealtimeListenerMaxRaycastBounces;
            raycastsOrigin = transform.position;
            for (int i = 0; i < raycastPreset.Length; i++) {
                // Each preset row adds 360 divided by its yaw step. For example, a step of 30
                // gives 12 rays for that pitch ring.
                raycastsCount += (int) (360 / raycastPreset[i].y);
            }

            // Rounding up ensures the sweep finishes within the configured number of frames. For
            // example, 100 rays over 3 frames gives 34 rays per frame.
            raycastsPerFrame = (int) Math.Ceiling(raycastsCount / (float) BullRoarerSettings.Instance.FramesToCompleteListenerRaycasts);
            // One row per ray, and one column for the direct hit plus each bounce.
            localHits = new RaycastHit[RaycastsCount, rayBouncesCount + 1];
        }
        private void Update() {
            // Once the timer has expired, probing runs every frame until the sweep completes. The
            // completed sweep then resets the timer.
            if ((lastListenerUpdate -= Time.deltaTime) <= 0) {
                UpdateLocalProbe();
            }
        }
        private void OnTriggerEnter(Collider collider) {
            if (Probe.Instances.TryGetValue(collider, out Probe probe)) {
                enteredProbesCount++;
                // Only the last two probes entered are remembered. When the current one is left,
                // the listener falls back to the previous probe.
                oldProbe = currentProbe;
                currentProbe = probe;
            }
        }
        private void OnTriggerExit(Collider collider) {
            if (Probe.Instances.TryGetValue(collider, out Probe probe)) {
                enteredProbesCount--;
                // With no probes left around the listener, it is outside every probe.
                if (enteredProbesCount == 0) {
                    currentProbe = null;
                }
                else if (probe == currentProbe) {
                    currentProbe = oldProbe;
                }
            }
        }
        private void OnEnable() {
            // The most recently enabled listener becomes the static Instance. It is cleared only
            // if this same listener is still the one stored.
            Instance = this;
            instances[listenerCollider] = this;
        }
        private void OnDisable() {
            instances.Remove(listenerCollider);
            if (Instance == this) {
                Instance = null;
            }
        }
        private void OnDestroy() {
        }
        private void UpdateLocalProbe() {
            RaycastHit MISS_RAY = default, ray;
            Transform thisTransform = transform;
            Vector3 nextRaycast, raycastDirection, nextReflection;

            int maxRaycastIndex = raycastIndex + raycastsPerFrame;
            LayerMask raycastMask = BullRoarerSettings.Instance.ProbingMask, probeOldLayer = 0, thisOldLayer;
            float roomMaxDistance = Probe.MAX_PROBING_DISTANCE, roomMaxDistanceSq;
            AudioMaterial audioMaterial;

            thisOldLayer = gameObject.layer;
            // Layer 2 is Unity's Ignore Raycast layer. It keeps the rays from hitting the
            // listener's own collider or the current probe. Both layers are restored once casting
            // is done.
            gameObject.layer = 2;

            if (currentProbe) {
                // Inside a probe, rays reach only half of the probe's RoomMaxDistance. Outside any
                // probe, the fixed default radius is used.
                roomMaxDistance = currentProbe.RoomMaxDistance * 0.5f;
                probeOldLayer = currentProbe.gameObject.layer;
                currentProbe.gameObject.layer = 2;
            }

            roomMaxDistanceSq = roomMaxDistance * roomMaxDistance;

            // Work is resumed from the saved indices, so one full sweep is spread over several
            // frames, with at most raycastsPerFrame rays cast per call.
            while (raycastRotIndex < raycastPreset.Length && raycastIndex < maxRaycastIndex && raycastIndex < RaycastsCount) {
                Vector2 presetRow = raycastPreset[raycastRotIndex];
                while (raycastDRotY < 360 && raycastIndex < maxRaycastIndex && raycastIndex < RaycastsCount) {
                    raycastDirection = Quaternion.Euler(presetRow.x, raycastDRotY, 0) * thisTransform.forward;
                    nextRaycast = raycastsOrigin;
                    for (int j = 0; j <= rayBouncesCount; j++) {
                        bool hit = Physics.Raycast(nextRaycast, raycastDirection, out ray, roomMaxDistance, raycastMask);
                        // A miss, or a hit farther than the allowed radius from the origin, fills
                        // the remaining bounce slots with a default hit, so no stale hit from the
                        // last sweep survives.
                        if (!hit || (ray.point - raycastsOrigin).sqrMagnitude > roomMaxDistanceSq) {
                            for (; j <= rayBouncesCount; j++) {
                                localHits[raycastIndex, j] = MISS_RAY;
                            }
                            break;
                        }
                        // Probe colliders are stepped through rather than reflected off. The start
                        // is nudged just past the hit point and the same bounce slot is retried.
                        if (Probe.Instances.ContainsKey(ray.collider)) {
                            nextRaycast = ray.point + raycastDirection * 0.0001f;
                            j--;
                            continue;
                        }
                        else {
                            localHits[raycastIndex, j] = ray;
                            raycastDirection = Vector3.Reflect(raycastDirection, ray.normal);
                            nextRaycast = ray.point;
                        }
                    }
                    raycastDRotY += presetRow.y;
                    raycastIndex++;
                }
                if (raycastDRotY >= 360) {
                    raycastDRotY = 0;
                    raycastRotIndex++;
                }
            }

            if (currentProbe) {
                currentProbe.gameObject.layer = probeOldLayer;
            }

            gameObject.layer = thisOldLayer;

            // The statistics below are computed only once every ray of the sweep has been cast.
            // Until then the previous results stay in place.
            isLocalProbingUpdated = raycastIndex == raycastsCount;

            if (isLocalProbingUpdated) {
                int raycastCount = raycastsCount;
                int reflectionCount = 0;
                int audioMatCount = 0;
                float rsIndex = 0, rabsLF = 0, rabsHF = 0,
                      maxRaycastLength = 0, sumRaycastLength = 0,
                      avgFirstHitDistance = 0, jitterSum = 0;
                RaycastHit raycast;
                SolidMaterialProperties solidMaterialProperties;
                for (int j = 0; j < raycastCount; j++) {
                    raycast = localHits[j, 0];
                    raycastDirection = (raycast.point - raycastsOrigin).normalized;
                    nextReflection = raycastDirection;

                    for (int i = 0; i <= rayBouncesCount; i++) {
                        ray = localHits[j, i];
                        if (!ray.collider) {
                            sumRaycastLength += roomMaxDistance;
                            break;
                        }
                        if (Probe.Instances.ContainsKey(ray.collider)) {
                            sumRaycastLength += ray.distance;
                            break;
                        }
                        if (AudioMaterial.Instances.TryGetValue(ray.collider, out audioMaterial)) {
                            solidMaterialProperties = audioMaterial.SolidMaterialProperties;
                            rsIndex += solidMaterialProperties.ResonanceIndex;
                            rabsLF += solidMaterialProperties.LowFreqAbsCoefficient;
                            rabsHF += solidMaterialProperties.HighFreqAbsCoefficient;
                            audioMatCount++;
                        }

                        nextReflection = Vector3.Reflect(nextReflection, ray.normal);
                        // A ray that has turned back against its first direction counts as
                        // enclosed and adds its last hit distance. A ray that misses adds the full
                        // radius instead.
                        if (Vector3.Dot(raycastDirection, nextReflection) < 0) {
                            sumRaycastLength += ray.distance;
                            reflectionCount++;
                            break;
                        }
                    }

                    maxRaycastLength = Math.Max(maxRaycastLength, raycast.distance);
                    // A first hit with zero distance counts as a miss and is replaced by the
                    // radius. maxRaycastLength is taken before this replacement, so it reflects
                    // real hits only.
                    raycast.distance = raycast.distance > 0 ? raycast.distance : roomMaxDistance;
                    // This keeps a running mean of first-hit distances. For example, 2 and then 4
                    // gives (2*1+4)/2 = 3. Each ray's deviation is measured against the mean so
                    // far, not the final mean.
                    avgFirstHitDistance = (avgFirstHitDistance * j + raycast.distance) / (j + 1);
                    jitterSum += Math.Abs(raycast.distance - avgFirstHitDistance);
                }


                // The mean deviation is divided by half the longest first hit. For example, a mean
                // deviation of 1 with a longest hit of 4 gives 0.5. With no first hits at all the
                // result is 0.
                localJitter = maxRaycastLength > 0 ? jitterSum / raycastCount / (maxRaycastLength * 0.5f) : 0;
                localAverageDistance = sumRaycastLength / raycastCount;
                localClosureIndex = (float) reflectionCount / raycastCount;


                // Absorption and resonance are averaged over every bounce that hit an
                // AudioMaterial, not over rays. With none found, all three fall to 0.
                localLowFreqAbsorption = audioMatCount > 0 ? rabsLF / audioMatCount : 0;
                localHighFreqAbsorption = audioMatCount > 0 ? rabsHF / audioMatCount : 0;
                localAvgResonanceIndex = audioMatCount > 0 ? rsIndex / audioMatCount : 0;
                // Resetting here starts the next sweep from the listener's current position, which
                // stays fixed for the whole sweep, and waits ListenerUpdateInterval before it
                // begins.
                raycastIndex = raycastRotIndex = 0;
                raycastDRotY = 0;
                raycastsOrigin = thisTransform.position;
                lastListenerUpdate = BullRoarerSettings.Instance.ListenerUpdateInterval;
            }
        }
        #region getters&setters
        public static BullRoarerListenerFilter Instance { get; private set; }
        public static Dictionary<Collider, BullRoarerListenerFilter> Instances => instances;
        public Probe CurrentProbe => currentProbe;
        public Probe OldProbe => oldProbe;
        /// <summary>
        /// Hit-dot matrix. Where rows are all rays shoot around the player,
        /// and columns are each reflections for that ray. Which means
        /// if you want to access the first hit's distance of ray 12, you can
        /// do LocalHits[12,0].distance
        /// </summary>
        public RaycastHit[,] LocalHits => localHits;
        public float EarsDistance => earsDistance;
        public int RaycastsCount => raycastsCount;
        public int RayBouncesCount => rayBouncesCount;
        #region localProbingResult
        /// <summary>
        /// This value mesures how much the sonic reverberation bubble changes for each step taken.
        /// The higher the resulting value from this index, the faster would the bubble change,
        /// The lower it is, the smoother the values would be.
        /// The Resulting range might be [0,+∞] but the most usable range is predicted to be [0, 1].
        /// Rooms with sharp angles in the center would have an 
        /// unusually high value, such as triangular shape rooms.
        /// </summary>
        public float LocalJitter => localJitter;
        /// <summary>
        /// The Average distance for each and every ray. So rays with hits
        /// near the user's head would tend to lower this value.
        /// </summary>
        public float LocalAverageDistance => localAverageDistance;
        /// <summary>
        /// Midpoint Resonance Index. This value will be closer to 1 if
        /// the player is near many objects, and near 0.5 otherwise,
        /// greater than 0.5 being a more populated area per distance,
        /// and less than 0.5 meaning that the player is in a 
        /// total isolated spot.
        /// </summary>
        public float LocalResonanceIndex => localAvgResonanceIndex;
        /// <summary>
        /// mesures how often the surroundings of the player are closed
        /// mesured by the number of the non-ended ray travel.
        /// 0 means no closure. 1 means all raycasts are closed
        /// NOTE: while 1 most often mean outdoor environments,
        /// changing the maxraybounces can ruin this value.
        /// </summary>
        public float LocalClosureIndex => localClosureIndex;
        /// <summary>
        /// LF stands for Low-Frequency. This value is what the lower sound band of frequencies retains
        /// per walkthroughout. Meaning that if this value stays at say, 1.0, 
        /// the player would have every expected sound unaltered. On the other hand if the value is 0.0, then
        /// the player should expect to hear nothing except a number of hollow high-frequency leftovers.
        /// </summary>
        public float LocalLowFreqAbsorption => localLowFreqAbsorption;
        /// <summary>
        /// HF stands for High-Frequency. This value is what the higher sound band of frequencies retains
        /// per walkthroughout. Meaning that if this value stays at say, 1.0, 
        /// the player would have every expected sound unaltered. On the other hand if the value is 0.0, then
        /// the player should expect to hear nothing except a number of hollow low-frequency leftovers.
        /// </summary>
        public float LocalHighFreqAbsorption => localHighFreqAbsorption;
        /// <summary>
        /// This value is the result of the mixture between LowFreqAbsorpion and HighFreqAbsorption
        /// by simply adding and dividing by two.
        /// </summary>
        public float LocalMeanAbsorption => (localLowFreqAbsorption + localHighFreqAbsorption) / 2;
        #endregion
        #endregion
    }
}
