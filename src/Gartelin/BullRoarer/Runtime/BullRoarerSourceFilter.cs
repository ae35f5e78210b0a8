/*
 * Computes per-source acoustics for a Unity AudioSource. It casts a sweep of evenly spread rays
 * over several frames, collects wall hits and neighbouring probes, and turns them into occlusion
 * gains, local room metrics and early-reflection settings. These drive an AudioReverbFilter and a
 * companion late filter. Update paces the sweep by listener distance and an interval. On the
 * sweep's last frame, UpdateLocalProbe runs UpdateOcclusion and then UpdateLocalParameters, which
 * flags UpdateReverbFilter for that same frame. On the audio thread, OnAudioFilterRead applies a
 * three-band, per-channel equalizer using gains the main thread computed. A static map links each
 * enabled source's collider to its filter.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gartelin.BullRoarer.Runtime
{
    /// <summary>
    /// Because of ExecuteInEditMode, Awake and Update also run in the editor. Any missing
    /// components that Awake adds are therefore added to scene objects in edit mode too.
    /// </summary>
    [ExecuteInEditMode]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(AudioSource))]
    public sealed class BullRoarerSourceFilter : MonoBehaviour
    {
        /// <summary>
        /// Shared by every source. OnEnable registers this filter under its collider and OnDisable
        /// removes it, so the map holds only enabled sources. Awake runs before OnEnable and
        /// guarantees a collider exists, so the key is set at registration.
        /// </summary>
        private static readonly Dictionary<Collider, BullRoarerSourceFilter> instances = new Dictionary<Collider, BullRoarerSourceFilter>();
        public static Dictionary<Collider, BullRoarerSourceFilter> Instances => instances;
        
        /// <summary>
        /// Accumulated per neighbour probe during one sweep: how many rays' first segment hit the
        /// probe's collider, and the sum of those hit distances. The fields are readonly, so
        /// UpdateLocalProbe replaces the dictionary entry with a new value instead of mutating it.
        /// </summary>
        private struct ProbeNeighborWeight : IEquatable<ProbeNeighborWeight>
        {
            public readonly Probe probe;
            public readonly int rayCount;
            public readonly float raysTotDistance;
        
            public ProbeNeighborWeight(Probe probe, int rayCount, float raysTotDistance)
            {
                this.probe = probe;
                this.rayCount = rayCount;
                this.raysTotDistance = raysTotDistance;
            }
        
            /// <summary>
            /// Value equality over all three fields, with an exact float comparison on the distance
            /// sum.
            /// </summary>
            public bool Equals(ProbeNeighborWeight other)
            {
                return probe == other.probe && rayCount == other.rayCount && raysTotDistance == other.raysTotDistance;
            }
        
            public override int GetHashCode()
            {
                // Combines the three field hashes with XOR, so values that are Equal also hash
                // equally.
                return probe.GetHashCode() ^ rayCount ^ raysTotDistance.GetHashCode();
            }
        }
        
        // Constants
        private const float DENORMAL_FIX = 2.32830645e-10f;
        /// <summary>
        /// Band references in Hz. LOW and HIGH are the equalizer crossovers and the reverb filter's
        /// lf/hf references set in Awake. All three are used as the per-band frequencies when
        /// computing occlusion gains.
        /// </summary>
        private const float HIGH_FREQ_REF = 5000f;
        private const float MID_FREQ_REF = 1400f;
        private const float LOW_FREQ_REF = 250f;
        
        /// <summary>
        /// Component references found or created in Awake. They are serialized but hidden, so they
        /// persist with the object without appearing in the Inspector.
        /// </summary>
        [SerializeField, HideInInspector]
        private AudioSource src;
        [SerializeField, HideInInspector]
        private AudioReverbFilter srcReverbFilter;
        [SerializeField, HideInInspector]
        private Rigidbody srcRigidBody;
        [SerializeField, HideInInspector]
        private Collider srcCollider;
        /// <summary>
        /// Set only when Awake had to add the component itself. OnEnable, OnDisable and OnDestroy
        /// touch a component only when its flag is set, so components already on the object are
        /// left as they were. Serialized so the flags persist with the object.
        /// </summary>
        [SerializeField, HideInInspector]
        public bool wasReverbAdded;
        [SerializeField, HideInInspector]
        public bool wasColliderAdded;
        [SerializeField, HideInInspector]
        public bool wasRigidBodyAdded;

        /// <summary>
        /// Written unchanged to the reverb filter's room level on every reverb update; -10000 is
        /// the bottom of the filter's level range.
        /// </summary>
        [SerializeField, Range(-10000, 0f), Tooltip("Room reverb attenuation in mB")]
        private float reverbAttenuation;
        
        /// <summary>
        /// One probe whose trigger the source overlaps, or null. The trigger callbacks set it, and
        /// UpdateLocalProbe clears it once it is no longer in currentProbes. When not null, it sets
        /// the sweep's ray length.
        /// </summary>
        private Probe currentProbe;
        private BullRoarerSourceLateFilter lateFilter;
        private AnimationCurve decayCurve;
        /// <summary>
        /// Taken from the listener singleton. While no listener transform is known, Update retries
        /// every frame and does no probing.
        /// </summary>
        private BullRoarerListenerFilter listener;
        private Transform listenerTrs;
        private Transform sourceTrs;
        private float lastRevUpdate;
        /// <summary>
        /// Squared source-to-listener distance from the latest Update. UpdateReverbFilter takes its
        /// square root to get the dry level.
        /// </summary>
        private float listenerSquaredDist;
        /// <summary>
        /// Written on the main thread by UpdateOcclusion and read on the audio thread by
        /// OnAudioFilterRead, together with isListenerLoS, to decide whether raw samples are fed to
        /// the late filter.
        /// </summary>
        private bool isListenerSameRoom;
        
        // Local probe data
        private Dictionary<Probe, ProbeNeighborWeight> neighborProbes;
        /// <summary>
        /// Probes whose triggers the source is inside, added by OnTriggerStay. UpdateLocalProbe
        /// also removes any probe hit by a ray's first segment, and OnTriggerStay adds it back on
        /// the next physics step if the overlap persists.
        /// </summary>
        private HashSet<Probe> currentProbes;
        /// <summary>
        /// Origin of the whole sweep. It is refreshed only after a sweep completes, so every ray of
        /// one sweep, and the later distance maths over its hits, share one origin even while the
        /// source moves.
        /// </summary>
        private Vector3 raycastsOrigin;
        /// <summary>
        /// Listener position and left vector, captured at the same moment as raycastsOrigin. They
        /// serve the per-ear occlusion casts and the reflections pan.
        /// </summary>
        private Vector3 listenerOrigin;
        private Vector3 listenerLeft;
        /// <summary>
        /// Hits indexed as [ray, segment]. Segment 0 is the direct hit and each later slot a
        /// reflection. After a miss, the remaining slots of that ray hold a default hit with a null
        /// collider, which UpdateLocalParameters treats as the end of the ray.
        /// </summary>
        private RaycastHit[,] localHits; 
        /// <summary>
        /// Next ray to cast. It advances across frames and is reset to 0 by UpdateLocalParameters
        /// when a sweep ends.
        /// </summary>
        private int raycastIndex;
        private int raycastsCount;
        private int rayBouncesCount;
        private int raycastsPerFrame;
        /// <summary>
        /// Countdown in seconds to the next sweep. Update keeps decrementing it during a sweep, so
        /// it stays at or below zero and UpdateLocalProbe runs every frame until
        /// UpdateLocalParameters resets it to the update interval.
        /// </summary>
        private float lastSourceUpdate;
        /// <summary>
        /// Per-sweep metrics written by UpdateLocalParameters and later averaged with probe and
        /// listener values in UpdateReverbFilter.
        /// </summary>
        private float localAverageDistance;
        private float localJitter;
        private float localAvgResonanceIndex;
        private float localClosureIndex;
        private float localLowFreqAbsorption;
        private float localHighFreqAbsorption;
        private float occlusionGain;
        private bool isListenerLoS;
        /// <summary>
        /// True only on the frame a sweep completes. Update then captures new origins and clears
        /// it.
        /// </summary>
        private bool isLocalProbingUpdated;
        /// <summary>
        /// Set at sweep end by UpdateLocalParameters; Update consumes it on the same frame.
        /// </summary>
        private bool reverbNeedsUpdate;
        
        // Equalizer data
        private float lowFreq;
        /// <summary>
        /// State of four cascaded one-pole low-pass stages per channel, Sx on even samples and Dx
        /// on odd ones. Kept in fields so the filter runs on seamlessly from one audio buffer to
        /// the next.
        /// </summary>
        private float f1p0Sx, f1p1Sx, f1p2Sx, f1p3Sx, f1p0Dx, f1p1Dx, f1p2Dx, f1p3Dx;
        
        /// <summary>
        /// Coefficient of the high-crossover cascade, derived in Awake the same way as lowFreq.
        /// </summary>
        private float highFreq;
        /// <summary>
        /// A second four-stage cascade at the high crossover, plus sdm1 to sdm3, a three-sample
        /// delay line of the raw input for each channel.
        /// </summary>
        private float f2p0Sx, f2p1Sx, f2p2Sx, f2p3Sx, sdm1Sx, sdm2Sx, sdm3Sx;
        private float f2p0Dx, f2p1Dx, f2p2Dx, f2p3Dx, sdm1Dx, sdm2Dx, sdm3Dx;
        
        // Reverb filter helper data
        private float sampRate;
        private float initialRoomHF;
        private float initialRoomLF;
        private float initialDecayTime;
        private float initialDecayHFRatio;
        private float initialReverbLevel;
        private float initialReverbDelay;
        private float initialDiffusion;
        private float initialDensity;
        private float finalRoomHF;
        private float finalRoomLF;
        private float finalDecayTime;
        private float finalDecayHFRatio;
        private float finalReverbLevel;
        private float finalReverbDelay;
        private float finalDiffusion;
        private float finalDensity;
        private float lerpValue;
        
        /// <summary>
        /// Per-band, per-channel gains in 0..1 read by Equalize. Awake resets them to 1 and
        /// UpdateOcclusion smooths them toward new targets, so values entered in the Inspector are
        /// overwritten at runtime.
        /// </summary>
        [SerializeField, Range(0f, 1f)]
        private float lowGainSx;
        [SerializeField, Range(0f, 1f)]
        private float midGainSx;
        [SerializeField, Range(0f, 1f)]
        private float highGainSx;
        [SerializeField, Range(0f, 1f)]
        private float lowGainDx;
        [SerializeField, Range(0f, 1f)]
        private float midGainDx;
        [SerializeField, Range(0f, 1f)]
        private float highGainDx;

        /// <summary>
        /// Settings are read only here: probe resolution, bounces, frame spread and sample rate.
        /// Later changes to them affect only components that wake afterwards.
        /// </summary>
        private void Awake()
        {
            sourceTrs = transform;
            src = GetComponent<AudioSource>();
            srcReverbFilter = GetComponent<AudioReverbFilter>();
            srcRigidBody = GetComponent<Rigidbody>();
            srcCollider = GetComponent<Collider>();
            lateFilter = GetComponent<BullRoarerSourceLateFilter>();
            // The custom rolloff curve is captured once. Edits made to the AudioSource curve after
            // Awake are not seen by GetAmplitudeFromDistance.
            decayCurve = src.GetCustomCurve(AudioSourceCurveType.CustomRolloff);
            listener = BullRoarerListenerFilter.Instance;
            raycastsCount = (int) BullRoarerSettings.Instance.RealtimeSourcesProbeResolution;
            rayBouncesCount = BullRoarerSettings.Instance.RealtimeSourcesMaxRaycastBounces;
            // Each ray gets one slot for the direct hit plus one per bounce, so with 2 bounces
            // every ray stores 3 hits.
            localHits = new RaycastHit[raycastsCount, rayBouncesCount + 1];
            raycastsOrigin = sourceTrs.position;
            // Spreads a sweep over frames by rounding up. For example, 256 rays over 10 frames
            // gives ceil(25.6) = 26 rays per frame, and the tenth frame casts only the remaining
            // 22.
            raycastsPerFrame = (int) Math.Ceiling((float) raycastsCount / BullRoarerSettings.Instance.FramesToCompleteSourcesRaycasts);

            currentProbes = new HashSet<Probe>();
            neighborProbes = new Dictionary<Probe, ProbeNeighborWeight>();
            
            // Gains start at 1, so audio passes unfiltered until the first completed sweep
            // computes occlusion.
            lowGainSx = 1f;
            midGainSx = 1f;
            highGainSx = 1f;
            
            lowGainDx = 1f;
            midGainDx = 1f;
            highGainDx = 1f;

            sampRate = BullRoarerSettings.Instance.AudioSampleRate;
            
            // One-pole coefficient 2·sin(π·f/rate). At 48000 Hz this gives about 0.0327 for 250
            // Hz, and highFreq comes to about 0.643 for 5000 Hz.
            lowFreq = 2f * Mathf.Sin(Mathf.PI * (LOW_FREQ_REF / sampRate));
            highFreq = 2f * Mathf.Sin(Mathf.PI * (HIGH_FREQ_REF / sampRate));

            // With no listener yet, the origins keep their defaults and Update keeps looking for
            // one.
            if (listener)
            {
                listenerTrs = listener.transform;
                listenerOrigin = listenerTrs.position;
                listenerLeft = -listenerTrs.right;
            }

            if (!srcReverbFilter)
            {
                srcReverbFilter = gameObject.AddComponent<AudioReverbFilter>();
                wasReverbAdded = true;
            }

            if (!srcCollider)
            {
                // A tiny trigger sphere, paired with the kinematic rigidbody below, lets probe
                // triggers report overlaps with this source. Unity sends trigger messages only
                // when at least one of the two objects has a rigidbody.
                SphereCollider sphereCollider = gameObject.AddComponent<SphereCollider>();
                sphereCollider.radius = 0.001f;
                sphereCollider.isTrigger = true;
                srcCollider = sphereCollider;
                wasColliderAdded = true;
            }

            if (!srcRigidBody)
            {
                srcRigidBody = gameObject.AddComponent<Rigidbody>();
                // Kinematic and without gravity, so the added body never moves the object.
                srcRigidBody.isKinematic = true;
                srcRigidBody.useGravity = false;
                wasRigidBodyAdded = true;
            }

            if (!lateFilter)
            {
                lateFilter = gameObject.AddComponent<BullRoarerSourceLateFilter>();
            }

            // Aligns the reverb filter's high and low references with the equalizer crossovers.
            srcReverbFilter.hfReference = HIGH_FREQ_REF;
            srcReverbFilter.lfReference = LOW_FREQ_REF;
        }
        
        /// <summary>
        /// Re-enables only the components this script added, re-enables the late filter, then
        /// registers this filter in Instances.
        /// </summary>
        private void OnEnable()
        {
            if (srcCollider && wasColliderAdded)
            {
                srcCollider.enabled = true;
            }
            
            if (srcReverbFilter && wasReverbAdded)
            {
                srcReverbFilter.enabled = true;
            }
            
            if (srcRigidBody && wasRigidBodyAdded)
            {
                srcRigidBody.detectCollisions = true;
            }

            if (lateFilter)
            {
                lateFilter.enabled = true;
            }

            instances[srcCollider] = this;
        }

        /// <summary>
        /// Mirrors OnEnable. The added collider and body stop detecting, which also stops trigger
        /// updates to currentProbes, and the filter leaves Instances.
        /// </summary>
        private void OnDisable()
        {
            if (srcCollider && wasColliderAdded)
            {
                srcCollider.enabled = false;
            }
            
            if (srcReverbFilter && wasReverbAdded)
            {
                srcReverbFilter.enabled = false;
            }
            
            if (srcRigidBody && wasRigidBodyAdded)
            {
                srcRigidBody.detectCollisions = false;
            }

            if (lateFilter)
            {
                lateFilter.enabled = false;
            }

            instances.Remove(srcCollider);
        }
        
        /// <summary>
        /// Runs probing and reverb updates only while the listener is within the source's
        /// maxDistance. Out of range, the filter keeps its last settings.
        /// </summary>
        private void Update()
        {
            if (listenerTrs != null)
            {
                Vector3 listenerPosition = listenerTrs.position;
                Vector3 thisPosition = sourceTrs.position;
                float audioMaxDist = src.maxDistance;

                listenerSquaredDist = (listenerPosition - thisPosition).sqrMagnitude;

                // Compares squared values to avoid a square root. For example, maxDistance 20
                // passes any squared distance up to 400.
                if (listenerSquaredDist <= audioMaxDist * audioMaxDist)
                {
                    // Decrements the countdown even while a sweep is running. The test stays true
                    // until UpdateLocalParameters resets it, so each frame of a sweep casts its
                    // share of rays.
                    if ((lastSourceUpdate -= Time.deltaTime) <= 0f)
                    {
                        UpdateLocalProbe();
                    }
                    
                    // UpdateLocalParameters sets this inside UpdateLocalProbe, so the reverb is
                    // rebuilt on the same frame the sweep completes.
                    if (reverbNeedsUpdate)
                    {
                        UpdateReverbFilter();
                        reverbNeedsUpdate = false;
                    }
                    
                    // The new origins are captured only after the reverb update. The reflections
                    // maths therefore still uses the origin the sweep was cast from, and the next
                    // sweep starts from current positions.
                    if (isLocalProbingUpdated)
                    {
                        raycastsOrigin = sourceTrs.position;
                        listenerOrigin = listenerTrs.position;
                        listenerLeft = -listenerTrs.right;
                        isLocalProbingUpdated = false;
                    }
                }
            }
            else
            {
                // Retries every frame until a listener appears; the null check on listenerTrs
                // gates all other work.
                listener = BullRoarerListenerFilter.Instance;
                listenerTrs = listener ? listener.transform : null;
            }
        }

        /// <summary>
        /// Fires on each physics step while the source overlaps a collider. Registered probes are
        /// added back each time, and the latest one seen becomes currentProbe.
        /// </summary>
        private void OnTriggerStay(Collider collider)
        {
            if (Probe.Instances.TryGetValue(collider, out var probe))
            {
                currentProbes.Add(probe);
                currentProbe = probe;
            }
        }

        /// <summary>
        /// After removal, currentProbe becomes any probe left in the set, in HashSet enumeration
        /// order, or null when the set is empty.
        /// </summary>
        private void OnTriggerExit(Collider collider)
        {
            if (Probe.Instances.TryGetValue(collider, out var probe))
            {
                currentProbes.Remove(probe);
                var otherProbeEnum = currentProbes.GetEnumerator();
                currentProbe = otherProbeEnum.MoveNext() ? otherProbeEnum.Current : null;
            }
        }
        
        /// <summary>
        /// Removes the components Awake added. The late filter is destroyed whether or not Awake
        /// added it.
        /// </summary>
        private void OnDestroy()
        {
            if (wasReverbAdded)
            {
                Destroy(srcReverbFilter);
            }

            if (wasColliderAdded)
            {
                Destroy(srcCollider);
            }

            if (wasRigidBodyAdded)
            {
                Destroy(srcRigidBody);
            }

            Destroy(lateFilter);
        }
        
        /// <summary>
        /// Runs on the audio thread. It reads flags and gains that the main thread writes in
        /// UpdateOcclusion and UpdateReverbFilter.
        /// </summary>
        private void OnAudioFilterRead(float[] data, int channels)
        {
            if (isListenerSameRoom || isListenerLoS)
            {
                if (lateFilter.EarlyReflectionsDensity > 0)
                {
                    // Copies the raw buffer before equalizing, so the late filter works on
                    // unprocessed samples. EarlyReflectionsSamples must hold at least data.Length
                    // floats, since the byte count is data.Length · 4.
                    Buffer.BlockCopy(data, 0, lateFilter.EarlyReflectionsSamples, 0, data.Length * sizeof(float));
                }
            }
            
            Equalize(data, channels);
            OcclusionPan(data, channels);
        }
        
        /// <summary>
        /// Splits each channel into low, mid and high bands, scales each by its gain and sums them.
        /// The loop steps two samples at a time, reading data[i] as Sx and data[i+1] as Dx;
        /// channels is not read.
        /// </summary>
        private void Equalize(float[] data, int channels)
        {
            float f1p3SxTemp, f1p3DxTemp, sdm4SxTemp, sdm4DxTemp, f2p3SxTemp, f2p3DxTemp;
        
            const float denormalFix = DENORMAL_FIX;
            int dsLength = data.Length;

            // Gains are copied once per buffer, so every sample in a buffer uses the same set even
            // if the main thread changes them mid-buffer.
            float frequencyGainHFSx = highGainSx;
            float frequencyGainHFDx = highGainDx;
            float frequencyGainMFSx = midGainSx;
            float frequencyGainMFDx = midGainDx;
            float frequencyGainLFSx = lowGainSx;
            float frequencyGainLFDx = lowGainDx;

            for (int i = 0; i < dsLength; i += 2)
            {
                // The low band is the output of the fourth low-crossover stage. The tiny constant
                // added at the first stage of each cascade keeps the filter state out of denormal
                // floats as the signal decays.
                float inSx = data[i];
                float inDx = data[i + 1];
        
                // LOW PASS
                f1p0Sx += lowFreq * (inSx - f1p0Sx) + denormalFix;
                f1p0Dx += lowFreq * (inDx - f1p0Dx) + denormalFix;
                f1p1Sx += lowFreq * (f1p0Sx - f1p1Sx);
                f1p1Dx += lowFreq * (f1p0Dx - f1p1Dx);
        
                f1p2Sx += lowFreq * (f1p1Sx - f1p2Sx);
                f1p2Dx += lowFreq * (f1p1Dx - f1p2Dx);
                f1p3Sx += lowFreq * (f1p2Sx - f1p3Sx);
                f1p3Dx += lowFreq * (f1p2Dx - f1p3Dx);
        
                // The low band taken from the end of the 250 Hz cascade.
                f1p3SxTemp = f1p3Sx;
                f1p3DxTemp = f1p3Dx;
        
                // HIGH PASS
                f2p0Sx += highFreq * (inSx - f2p0Sx) + denormalFix;
                f2p0Dx += highFreq * (inDx - f2p0Dx) + denormalFix;
                f2p1Sx += highFreq * (f2p0Sx - f2p1Sx);
                f2p1Dx += highFreq * (f2p0Dx - f2p1Dx);
        
                f2p2Sx += highFreq * (f2p1Sx - f2p2Sx);
                f2p2Dx += highFreq * (f2p1Dx - f2p2Dx);
                f2p3Sx += highFreq * (f2p2Sx - f2p3Sx);
                f2p3Dx += highFreq * (f2p2Dx - f2p3Dx);
        
                // The high band is the input delayed three samples (sdm3) minus the 5000 Hz
                // low-passed signal, i.e. what lies above that crossover.
                f2p3SxTemp = sdm3Sx - f2p3Sx;
                f2p3DxTemp = sdm3Dx - f2p3Dx;
        
                // The mid band is whatever the delayed input holds beyond the low and high bands.
                // The three bands therefore always sum back to the delayed input.
                sdm4SxTemp = sdm3Sx - (f2p3SxTemp + f1p3SxTemp);
                sdm4DxTemp = sdm3Dx - (f2p3DxTemp + f1p3DxTemp);
        
                // MID PASS
                sdm3Sx = sdm2Sx;
                // The delay line shifts only after sdm3 has been used. At sample n it then holds
                // x[n-3], x[n-2] and x[n-1], feeding the next sample.
                sdm3Dx = sdm2Dx;
                sdm2Sx = sdm1Sx;
                sdm2Dx = sdm1Dx;
                sdm1Sx = inSx;
                sdm1Dx = inDx;
        
                // Each band is scaled by its own channel's gain.
                f2p3SxTemp *= frequencyGainHFSx;
                f2p3DxTemp *= frequencyGainHFDx;
        
                sdm4SxTemp *= frequencyGainMFSx;
                sdm4DxTemp *= frequencyGainMFDx;
        
                f1p3SxTemp *= frequencyGainLFSx;
                f1p3DxTemp *= frequencyGainLFDx;
        
                // With all six gains at 1, the output is exactly the input delayed by three
                // samples. With the mid gains at 0.5, only the mid band is halved.
                data[i] = f1p3SxTemp + sdm4SxTemp + f2p3SxTemp;
                data[i + 1] = f1p3DxTemp + sdm4DxTemp + f2p3DxTemp;
            }
        }
        
        private void OcclusionPan(float[] data, int channels)
        {
            
        }
        
        /// <summary>
        /// Casts this frame's share of the sweep, storing hits and counting neighbour-probe hits.
        /// On the frame the last ray is cast, it runs occlusion and metric updates.
        /// </summary>
        private void UpdateLocalProbe()
        {
            RaycastHit noHit = default;
            // The end can pass raycastsCount; the loop condition caps it on the sweep's final
            // frame.
            int end = raycastIndex + raycastsPerFrame;
            LayerMask mask = BullRoarerSettings.Instance.ProbingMask;
            LayerMask originalLayer = gameObject.layer;
            // Step for spreading ray heights evenly over -1..1. For example, 4 rays give a step of
            // 0.5.
            float raycastsStep = 2f / raycastsCount;
            // Rays reach half the current probe's room size, or half of 343 when no probe is
            // known. Hits farther than that from the sweep origin are treated as misses.
            float maxDist = (currentProbe ? currentProbe.RoomMaxDistance : 343f) * 0.5f;
            float squaredDist = maxDist * maxDist;
            
            // Layer 2 is Unity's built-in Ignore Raycast layer. The original layer is restored at
            // the end, so every path through the method must reach that line.
            gameObject.layer = 2;
            
            while (raycastIndex < end && raycastIndex < raycastsCount)
            {
                // Heights at the centre of equal slices. With 4 rays they are -0.75, -0.25, 0.25
                // and 0.75. Each is combined with a ring radius sqrt(1 − y²) to give a unit
                // vector.
                float y = raycastIndex * raycastsStep - 1f + raycastsStep * 0.5f;
                float r = (float) Math.Sqrt(1f - y * y);
                // The azimuth advances by a fixed angle per ray, spiralling directions around the
                // sphere so they don't line up by column.
                float phi = raycastIndex * 2.3999631f;
                float x = (float) (Math.Cos(phi) * r);
                float z = (float) (Math.Sin(phi) * r);
                Vector3 dir = new Vector3(x, y, z);
                var origin = raycastsOrigin;
                
                for (int j = 0; j <= rayBouncesCount; j++)
                {
                    // A miss, or a hit beyond the range measured from the sweep origin rather than
                    // from the bounce point, fills this ray's remaining slots with a null-collider
                    // hit and ends the ray.
                    if (Physics.Raycast(origin, dir, out var probeHit, maxDist, mask) == false || (probeHit.point - raycastsOrigin).sqrMagnitude > squaredDist)
                    {
                        for (; j <= rayBouncesCount; j++)
                        {
                            localHits[raycastIndex, j] = noHit;
                        }
                        break;
                    }
                    
                    // Probe volumes are registered colliders that rays pass through. On the direct
                    // segment, the probe is dropped from currentProbes and its neighbour count and
                    // distance sum grow by one ray.
                    if (Probe.Instances.TryGetValue(probeHit.collider, out var other))
                    {
                        if (j == 0)
                        {
                            currentProbes.Remove(other);
                            neighborProbes.TryGetValue(other, out var weightPair);
                            neighborProbes[other] = new ProbeNeighborWeight(other, weightPair.rayCount + 1, weightPair.raysTotDistance + probeHit.distance);
                        }
                        // Nudges past the probe surface and undoes the increment, so crossing a
                        // probe neither uses up a bounce slot nor changes direction.
                        origin = probeHit.point + dir * 0.0001f;
                        j--;
                    }
                    else
                    {
                        // Real geometry: the hit is stored and the ray continues mirrored about
                        // the surface normal from the hit point.
                        localHits[raycastIndex, j] = probeHit;
                        dir = Vector3.Reflect(dir, probeHit.normal);
                        origin = probeHit.point;
                    }
                }

                // A currentProbe removed because a ray hit it from the sweep origin stops being
                // current until a trigger callback sets it again.
                if (!currentProbes.Contains(currentProbe))
                {
                    currentProbe = null;
                }

                raycastIndex++;
            }

            // True only once every ray of the sweep has been cast; partial frames return after
            // restoring the layer.
            isLocalProbingUpdated = raycastIndex == raycastsCount;
            if (isLocalProbingUpdated)
            {
                UpdateOcclusion();
                UpdateLocalParameters(maxDist);
            }
            
            gameObject.layer = originalLayer;
        }

        /// <summary>
        /// Sets the six equalizer gains and the line-of-sight flag. It casts a line from source to
        /// listener and, if blocked, one from each ear position; barrier thickness and material set
        /// each ear's per-band target gains.
        /// </summary>
        private void UpdateOcclusion()
        {
            Vector3 sourcePos = sourceTrs.position;
            LayerMask sourceProbeLayer = 0;
            LayerMask listenerProbeLayer = 0;
            LayerMask mask = BullRoarerSettings.Instance.ProbingMask;
            float smoothness = BullRoarerSettings.Instance.FilterSmoothness;
            float highGainSx = 1f;
            float midGainSx = 1f;
            float lowGainSx = 1f;
            float highGainDx = 1f;
            float midGainDx = 1f;
            float lowGainDx = 1f;
            
            // The source's and listener's current probes are moved to the Ignore Raycast layer so
            // their volumes don't count as barriers. Their layers are saved first and restored at
            // the end.
            sourceProbeLayer = currentProbe ? currentProbe.gameObject.layer : 0;
            listenerProbeLayer = listener.CurrentProbe ? listener.CurrentProbe.gameObject.layer : 0;
            
            if(currentProbe)
                currentProbe.gameObject.layer = 2;
            
            if(listener.CurrentProbe)
                listener.CurrentProbe.gameObject.layer = 2;
            
            // Same room means the listener's probe is among the probes the source currently
            // overlaps.
            isListenerSameRoom = listener.CurrentProbe != null && currentProbes.Contains(listener.CurrentProbe);

            // A clear line from the source to the listener means no occlusion is computed. The
            // gains stay at 1, and the listener is in line of sight.
            bool isLineClear = Physics.Linecast(sourcePos, listenerTrs.position, mask) == false;
            isListenerLoS = isLineClear;

            if (isLineClear == false)
            {
                // Half the ears distance along the listener's right vector. Sx uses the origin
                // minus this offset and Dx the origin plus it. The origin is the one captured with
                // the sweep.
                Vector3 offset = listener.EarsDistance * 0.5f * listenerTrs.right;
                bool findSxBarrier = Physics.Linecast(listenerOrigin - offset, sourcePos, out var hitSx, mask);
                bool findDxBarrier = Physics.Linecast(listenerOrigin + offset, sourcePos, out var hitDx, mask);

                // Visible only in the editor's Scene view.
                Debug.DrawLine(listenerOrigin - offset, sourcePos, Color.magenta);
                Debug.DrawLine(listenerOrigin + offset, sourcePos, Color.magenta);
                
                // Without a barrier, or with one whose collider has no registered material, that
                // ear keeps its gains at 1.
                if (findSxBarrier)
                {
                    if (AudioMaterial.Instances.TryGetValue(hitSx.collider, out var materialSx))
                    {
                        // A reverse cast finds the far face of the barrier, so the distance
                        // between the two hits approximates the wall's thickness. If the reverse
                        // cast hits nothing or an unregistered collider, the first material is
                        // reused; if it hits nothing, the barrier is taken to reach the source.
                        bool findSxInvert = Physics.Linecast(sourcePos, listenerOrigin - offset, out var hitSxInvert, mask);
                        if (findSxInvert == false || AudioMaterial.Instances.TryGetValue(hitSxInvert.collider, out var materialSxInvert) == false)
                        {
                            materialSxInvert = materialSx;
                        }
                        float distance = Vector3.Distance(hitSx.point, findSxInvert ? hitSxInvert.point : sourcePos);
                        float materialDensity = (materialSx.SolidMaterialProperties.Density + materialSxInvert.SolidMaterialProperties.Density) * 0.5f;
                        float materialAbsCoefficient = (materialSx.SolidMaterialProperties.AvgFreqAbsCoefficient + materialSxInvert.SolidMaterialProperties.AvgFreqAbsCoefficient) * 0.5f;
                        float dbAttenuation = FormulasHelper.BarrierDBAttenuation(materialDensity / materialAbsCoefficient, distance);
                
                        // Target gain per band from the barrier attenuation. Values above 1 are
                        // allowed here because the smoothing below clamps each target to 0..1.
                        highGainSx = FormulasHelper.BarrierFrequencyGain(dbAttenuation, HIGH_FREQ_REF) * 50f;
                        midGainSx = FormulasHelper.BarrierFrequencyGain(dbAttenuation, MID_FREQ_REF) * 50f;
                        lowGainSx = FormulasHelper.BarrierFrequencyGain(dbAttenuation, LOW_FREQ_REF) * 50f;
                    }
                }

                if (findDxBarrier)
                {
                    if (AudioMaterial.Instances.TryGetValue(hitDx.collider, out var materialDx))
                    {
                        bool findDxInvert = Physics.Linecast(sourcePos, listenerOrigin + offset, out var hitDxInvert, mask);
                        if (findDxInvert == false || AudioMaterial.Instances.TryGetValue(hitDxInvert.collider, out var materialDxInvert) == false)
                        {
                            materialDxInvert = materialDx;
                        }
                        float distance = Vector3.Distance(hitDx.point, findDxInvert ? hitDxInvert.point : sourcePos);
                        float materialDensity = (materialDx.SolidMaterialProperties.Density + materialDxInvert.SolidMaterialProperties.Density) * 0.5f;
                        float materialAbsCoefficient = (materialDx.SolidMaterialProperties.AvgFreqAbsCoefficient + materialDxInvert.SolidMaterialProperties.AvgFreqAbsCoefficient) * 0.5f;
                        float dbAttenuation = FormulasHelper.BarrierDBAttenuation(materialDensity / materialAbsCoefficient, distance);
                
                        // Mirrors the Sx computation for the Dx ear position.
                        highGainDx = FormulasHelper.BarrierFrequencyGain(dbAttenuation, HIGH_FREQ_REF) * 50f;
                        midGainDx = FormulasHelper.BarrierFrequencyGain(dbAttenuation, MID_FREQ_REF) * 50f;
                        lowGainDx = FormulasHelper.BarrierFrequencyGain(dbAttenuation, LOW_FREQ_REF) * 50f;
                    }
                }
                
                // The centre line was blocked, yet line of sight is still reported when neither
                // ear line hits anything.
                isListenerLoS = !findSxBarrier && !findDxBarrier;
            }

            // Exponential smoothing: new = (old·s + target) / (1 + s). For example, with s = 3, a
            // gain at 1 aiming for 0.2 becomes 0.8 after one sweep, then 0.65 after the next.
            float denom = 1f / (1f + smoothness);
            
            // "this." picks the fields; the bare names are the locals computed above.
            this.highGainSx = (this.highGainSx * smoothness + Mathf.Clamp01(highGainSx)) * denom;
            this.highGainDx = (this.highGainDx * smoothness + Mathf.Clamp01(highGainDx)) * denom;
            
            this.midGainSx  = (this.midGainSx  * smoothness + Mathf.Clamp01(midGainSx))  * denom;
            this.midGainDx  = (this.midGainDx  * smoothness + Mathf.Clamp01(midGainDx))  * denom;
            
            this.lowGainSx  = (this.lowGainSx  * smoothness + Mathf.Clamp01(lowGainSx))  * denom;
            this.lowGainDx  = (this.lowGainDx  * smoothness + Mathf.Clamp01(lowGainDx))  * denom;

            // Restores the saved layers; a probe that changed layer during this method is reset to
            // its earlier one.
            if(currentProbe)
                currentProbe.gameObject.layer = sourceProbeLayer;
            
            if(listener.CurrentProbe)
                listener.CurrentProbe.gameObject.layer = listenerProbeLayer;
        }
        
        /// <summary>
        /// Reduces the stored hits into the local metrics, then resets the sweep index and the
        /// countdown. UpdateLocalProbe calls it only after a full sweep, and it receives the same
        /// ray range the sweep used.
        /// </summary>
        private void UpdateLocalParameters(float maxDist)
        {
            int len = raycastsCount;
            int bounces = 0;
            int matCount = 0;
            float sumResonanceIndex = 0f;
            float sumLowFreqAbsorption = 0f;
            float sumHighFreqAbsorption = 0f;
            float sumMaxDistances = 0f;
            float firstHitDistance = 0f;
            float avgDist = 0f;
            float rayDistance = 0f;
            float jitter = 0f;
            float maxFirstHitDistance = 0f;

            Vector3 dir;
            RaycastHit firstHit;
            RaycastHit bounceHit;

            SolidMaterialProperties solidMaterialProperties;
            
            for (int i = 0; i < len; i++)
            {
                // The direction from the origin to the first hit serves as the reference for
                // detecting when a reflected path turns back.
                firstHit = localHits[i, 0];
                dir = (firstHit.point - raycastsOrigin).normalized;
                        
                Vector3 currentDir = dir;
                
                for (int j = 0; j <= rayBouncesCount; j++)
                {
                    bounceHit = localHits[i, j];

                    // A ray that leaves range adds the full range to the distance sum and ends.
                    if (bounceHit.collider == null)
                    {
                        sumMaxDistances += maxDist;
                        break;
                    }

                    // Only hits on colliders with a registered material add to the absorption and
                    // resonance sums; other hits still reflect.
                    if (AudioMaterial.Instances.TryGetValue(bounceHit.collider, out var material))
                    {
                        solidMaterialProperties = material.SolidMaterialProperties;
                        sumResonanceIndex += solidMaterialProperties.ResonanceIndex;
                        sumLowFreqAbsorption += solidMaterialProperties.LowFreqAbsCoefficient;
                        sumHighFreqAbsorption += solidMaterialProperties.HighFreqAbsCoefficient;
                        matCount++;
                    }

                    currentDir = Vector3.Reflect(currentDir, bounceHit.normal);

                    float dot = Vector3.Dot(dir, currentDir);

                    // Once a reflection points against the first direction, the ray counts as
                    // turned back. It adds that hit's segment length and stops. Rays that neither
                    // turn back nor leave range add nothing to the distance sum.
                    if (dot < 0f)
                    {
                        sumMaxDistances += bounceHit.distance;
                        bounces++;
                        break;
                    }
                }

                // A missed ray has distance 0 and is counted at full range here.
                firstHitDistance = firstHit.distance;
                rayDistance = firstHitDistance > 0f ? firstHitDistance : maxDist;
                // Running mean over the rays seen so far: after rays of 2 and 4, it is 2 and then
                // 3.
                avgDist = (avgDist * i + rayDistance) / (i + 1);
                
                // Sums each ray's distance from the running mean. For rays 2 and 4 this adds 0 and
                // then 1.
                jitter += Math.Abs(rayDistance - avgDist);

                // Uses the raw first-hit distance, so misses contribute 0 to the maximum.
                maxFirstHitDistance = Math.Max(maxFirstHitDistance, firstHit.distance);
            }
            
            // Mean deviation relative to half the longest first hit. For rays 2 and 4:
            // (1/2)/(4·0.5) = 0.25. If every ray missed, the result is 0.
            localJitter = (maxFirstHitDistance > 0f) ? (jitter / len) / (maxFirstHitDistance * 0.5f) : 0f;
            localAverageDistance = sumMaxDistances / len;
            // Fraction of rays that turned back, e.g. 60 of 100 gives 0.6.
            localClosureIndex = (float)bounces / len;
            // Averaged over material hits, not rays; with no registered materials hit, all three
            // are 0.
            localLowFreqAbsorption = matCount > 0 ? sumLowFreqAbsorption / matCount : 0f;
            localHighFreqAbsorption = matCount > 0 ? sumHighFreqAbsorption / matCount : 0f;
            localAvgResonanceIndex = matCount > 0 ? sumResonanceIndex / matCount : 0f;
            // Consumed by Update on this same frame. raycastIndex and the countdown reset here, so
            // the next sweep starts after the interval.
            reverbNeedsUpdate = true;
            raycastIndex = 0;
            lastSourceUpdate = BullRoarerSettings.Instance.SourcesUpdateInterval;
        }
        
        /// <summary>
        /// Blends room data into reverb settings. Neighbour probes are weighted by the rays that
        /// hit them. The rays left over go either to the probes the source is inside or, outside
        /// any probe, to defaults and the neighbour average. The result drives the reverb filter
        /// and the late filter's early reflections.
        /// </summary>
        private void UpdateReverbFilter()
        {
            int rayCount = raycastsCount;
            float weight = 0f;
            float totWeight = 0f;
            float finalSpeedOfSound = 0f;
            float finalRt60LowFreq = 0f;
            float finalMeanRt60 = 0f;
            float finalRt60HighFreq = 0f;
            float finalAverageDistance = 0f;
            float finalLowFreqAbsorption = 0f;
            float finalHighFreqAbsorption = 0f;
            float finalClosureIndex = 0f;
            float finalResonanceIndex = 0f;
            float finalAbsorption = 0f;
            float finalJitter = 0f;
            float sumMaxDistances = 0f;
            float tgtRevLevel;
            float tgtRoomLfLevel;
            float tgtRoomHfLevel;
            float dryLevel;
            float distance = (float)Math.Sqrt(listenerSquaredDist);
            float amplitude = GetAmplitudeFromDistance(distance);
            // Reads the listener's own sweep hits for the early-reflection direction and distance.
            RaycastHit[,] listenerRaycast = listener.LocalHits;
            
            foreach (var neighborPair in neighborProbes)
            {
                var weightPair = neighborPair.Value;
                // For example, with 100 rays and a neighbour hit by 20, the weight is 0.2 · 1.6 =
                // 0.32, and 80 rays are left for the blocks below.
                weight = (float)weightPair.rayCount / raycastsCount * 1.6f;

                finalSpeedOfSound += weightPair.probe.SpeedOfSound * weight;
                finalRt60LowFreq += weightPair.probe.RoomLowFreqRT60 * weight;
                finalMeanRt60 += weightPair.probe.RoomMeanRT60 * weight;
                finalRt60HighFreq += weightPair.probe.RoomHighFreqRT60 * weight;
                finalAverageDistance += weightPair.probe.RoomAverageDistance * weight;
                finalLowFreqAbsorption += weightPair.probe.RoomLowFreqAbsorption * weight;
                finalHighFreqAbsorption += weightPair.probe.RoomHighFreqAbsorption * weight;
                
                // Each shape metric is the mean of three sources: the probe, this source's sweep
                // and the listener's sweep.
                finalClosureIndex += 0.3333f * (weightPair.probe.ClosureIndex + localClosureIndex + listener.LocalClosureIndex) * weight;
                finalResonanceIndex += 0.3333f * (weightPair.probe.RoomMeanResonanceIndex + LocalResonanceIndex + listener.LocalResonanceIndex) * weight;
                finalAbsorption += 0.3333f * (weightPair.probe.RoomMeanAbsorption + LocalMeanAbsorption + listener.LocalMeanAbsorption) * weight;
                finalJitter += 0.3333f * (weightPair.probe.RoomMeanJitter + LocalJitter + listener.LocalJitter) * weight;
                
                totWeight += weight;
                rayCount -= weightPair.rayCount;
            }
            
            if (currentProbes.Count > 0)
            {
                foreach (var otherProbe in currentProbes)
                {
                    // The leftover rays are shared equally among the probes the source is inside.
                    // With 80 leftover rays and 2 probes, each gets 80/200 = 0.4.
                    weight = (float)rayCount / (raycastsCount * currentProbes.Count);
                    
                    finalSpeedOfSound += otherProbe.SpeedOfSound * weight;
                    finalRt60LowFreq += otherProbe.RoomLowFreqRT60 * weight;
                    finalMeanRt60 += otherProbe.RoomMeanRT60 * weight;
                    finalRt60HighFreq += otherProbe.RoomHighFreqRT60 * weight;
                    finalAverageDistance += otherProbe.RoomAverageDistance * weight;
                    finalLowFreqAbsorption += otherProbe.RoomLowFreqAbsorption * weight;
                    finalHighFreqAbsorption += otherProbe.RoomHighFreqAbsorption * weight;
                    
                    finalClosureIndex += 0.3333f * (otherProbe.ClosureIndex + localClosureIndex + listener.LocalClosureIndex) * weight;
                    finalResonanceIndex += 0.3333f * (otherProbe.RoomMeanResonanceIndex + LocalResonanceIndex + listener.LocalResonanceIndex) * weight;
                    finalAbsorption += 0.3333f * (otherProbe.RoomMeanAbsorption + LocalMeanAbsorption + listener.LocalMeanAbsorption) * weight;
                    finalJitter += 0.3333f * (otherProbe.RoomMeanJitter + LocalJitter + listener.LocalJitter) * weight;
                    
                    totWeight += weight;
                }
            }
            else
            {
                // Outside any probe, all leftover rays form one weight. With no neighbours it is
                // 1, so speed of sound is the default and the room values stay 0.
                weight = (float)rayCount / raycastsCount;
                
                finalSpeedOfSound += BullRoarerSettings.Instance.DefaultSpeedOfSound * weight;
                // Outside any probe, the leftover weight repeats the neighbour-weighted average,
                // which is the sum so far divided by totWeight. If there are no neighbours,
                // totWeight is 0 here and these terms add nothing.
                float neighboursShare = totWeight > 0f ? weight / totWeight : 0f;
                finalRt60LowFreq += finalRt60LowFreq * neighboursShare;
                finalMeanRt60 += finalMeanRt60 * neighboursShare;
                finalRt60HighFreq += finalRt60HighFreq * neighboursShare;
                finalAverageDistance += finalAverageDistance * neighboursShare;
                finalLowFreqAbsorption += finalLowFreqAbsorption * neighboursShare;
                finalHighFreqAbsorption += finalHighFreqAbsorption * neighboursShare;
                
                // Without a probe, the shape metrics average only the source's and listener's
                // sweeps.
                finalClosureIndex += 0.5f * (localClosureIndex + listener.LocalClosureIndex) * weight;
                finalResonanceIndex += 0.5f * (LocalResonanceIndex + listener.LocalResonanceIndex) * weight;
                finalAbsorption += 0.5f * (LocalMeanAbsorption + listener.LocalMeanAbsorption) * weight;
                finalJitter += 0.5f * (LocalJitter + listener.LocalJitter) * weight;
                
                totWeight += weight;
            }

            // Normalizes every sum by the total weight, e.g. 0.32 + 0.4 + 0.4 = 1.12 in the
            // two-probe example.
            finalSpeedOfSound /= totWeight;
            finalRt60LowFreq /= totWeight;
            finalMeanRt60 /= totWeight;
            finalRt60HighFreq /= totWeight;
            finalAverageDistance /= totWeight;
            finalLowFreqAbsorption /= totWeight;
            finalHighFreqAbsorption /= totWeight;
            finalClosureIndex /= totWeight;
            finalResonanceIndex /= totWeight;
            finalAbsorption /= totWeight;
            finalJitter /= totWeight;
            
            // 2000·log10 turns an amplitude ratio into millibels (20·log10 dB × 100). An amplitude
            // of 0.5 gives about -602 mB.
            dryLevel = 2000f * (float)Math.Log10(amplitude);
            tgtRevLevel = 2000f * (float)Math.Log10((1f - finalAbsorption) * finalClosureIndex);
            tgtRoomLfLevel = 2000f * (float)Math.Log10(1f - finalLowFreqAbsorption);
            tgtRoomHfLevel = 2000f * (float)Math.Log10(1f - finalHighFreqAbsorption);
            
            // log10 of 0 gives negative infinity and of a negative value NaN; both fall back to
            // the -10000 floor.
            dryLevel = float.IsNegativeInfinity(dryLevel) || float.IsNaN(dryLevel) ? -10000 : dryLevel;
            tgtRevLevel = float.IsNegativeInfinity(tgtRevLevel) || float.IsNaN(tgtRevLevel) ? -10000 : tgtRevLevel;
            tgtRoomHfLevel = float.IsNegativeInfinity(tgtRoomHfLevel) || float.IsNaN(tgtRoomHfLevel) ? -10000 : tgtRoomHfLevel;
            tgtRoomLfLevel = float.IsNegativeInfinity(tgtRoomLfLevel) || float.IsNaN(tgtRoomLfLevel) ? -10000 : tgtRoomLfLevel;
            
            // Inside a probe, the targets are applied directly. The filter's own reflections level
            // goes to the floor, and the delay comes from the late filter.
            if (currentProbes.Count > 0)
            {
                srcReverbFilter.roomHF = tgtRoomHfLevel;
                srcReverbFilter.roomLF = tgtRoomLfLevel;
                srcReverbFilter.decayTime = finalMeanRt60 * finalClosureIndex;
                srcReverbFilter.decayHFRatio = finalRt60HighFreq / finalRt60LowFreq;
                srcReverbFilter.reverbLevel = tgtRevLevel;
                srcReverbFilter.reverbDelay = finalAverageDistance * 2f / finalSpeedOfSound;
                srcReverbFilter.diffusion = 100f * finalJitter * finalClosureIndex;
                srcReverbFilter.density = 100f * finalResonanceIndex;
                srcReverbFilter.dryLevel = dryLevel;
                srcReverbFilter.reflectionsLevel = -10000f;
                srcReverbFilter.room = reverbAttenuation;
                srcReverbFilter.reflectionsDelay = lateFilter.EarlyReflectionsDelay;
            }
            else
            {
                // The default preset is applied first, then switched to User, so the Lerps below
                // start from the values left after that switch.
                srcReverbFilter.reverbPreset = BullRoarerSettings.Instance.DefaultReverbPreset;
                srcReverbFilter.reverbPreset = AudioReverbPreset.User;
                // Lerp(target, current, weight) leans to the current value as more rays go
                // unclaimed. With weight 0.75, target 1.0 and current 2.0 it gives 1.75; with
                // weight 1 it keeps the current value.
                srcReverbFilter.roomHF = Mathf.Lerp(tgtRoomHfLevel, srcReverbFilter.roomHF, weight);
                srcReverbFilter.roomLF = Mathf.Lerp(tgtRoomLfLevel, srcReverbFilter.roomLF, weight);
                srcReverbFilter.decayTime = Mathf.Lerp(finalMeanRt60 * finalClosureIndex, srcReverbFilter.decayTime, weight);
                // When the low-frequency RT60 is 0, the target is the current ratio, so the ratio
                // stays unchanged rather than dividing by zero.
                srcReverbFilter.decayHFRatio = Mathf.Lerp(finalRt60LowFreq > 0f ? finalRt60HighFreq / finalRt60LowFreq : srcReverbFilter.decayHFRatio, srcReverbFilter.decayHFRatio, weight);
                srcReverbFilter.reverbLevel = Mathf.Lerp(tgtRevLevel, srcReverbFilter.reverbLevel, weight);
                srcReverbFilter.reverbDelay = Mathf.Lerp(finalAverageDistance * 2f / finalSpeedOfSound, srcReverbFilter.reverbDelay, weight);
                srcReverbFilter.diffusion = Mathf.Lerp(100f * finalJitter * finalClosureIndex, srcReverbFilter.diffusion, weight);
                srcReverbFilter.density = Mathf.Lerp(100f * finalResonanceIndex, srcReverbFilter.density, weight);
                srcReverbFilter.dryLevel = dryLevel;
                srcReverbFilter.reflectionsLevel = -10000f;
                srcReverbFilter.room = reverbAttenuation;
                srcReverbFilter.reflectionsDelay = Mathf.Lerp(lateFilter.EarlyReflectionsDelay, srcReverbFilter.reflectionsDelay, weight);
            }
            
            // Neighbour counts cover exactly one sweep; clearing here lets the next sweep count
            // from zero.
            neighborProbes.Clear();

            //Early reflections
            if (isListenerSameRoom || isListenerLoS)
            {
                Vector3 listenerLeftDir = Vector3.zero;
                // The farthest reflection counted is the distance sound travels in 0.1 s at the
                // blended speed.
                float maxLength = finalSpeedOfSound * 0.1f;
                int len = listener.RaycastsCount;
                int raysCount = 0;
                float reflectionsDensity, reflectionsPan, reflectionsAmplitude, distanceA;

                for (int j = 0; j < len; j++)
                {
                    var listenerHit = listenerRaycast[j, 0];
                    distanceA = listenerHit.distance;
                            
                    // Only the listener's direct hits within range on registered materials count.
                    // Each direction is weighted by (1 − absorption)/distance, so near, reflective
                    // surfaces dominate.
                    if (listenerHit.collider && distanceA <= maxLength && AudioMaterial.Instances.TryGetValue(listenerHit.collider, out var material))
                    {
                        listenerLeftDir += (listenerHit.point - listenerOrigin).normalized *
                                           (1f - material.SolidMaterialProperties.AvgFreqAbsCoefficient) /
                                           distanceA;
                        sumMaxDistances += distanceA;
                        raysCount++;
                    }
                }
                
                // With no qualifying hits, reflections are silent and centred.
                if (raysCount > 0)
                {
                    listenerLeftDir /= raysCount;
                    sumMaxDistances /= raysCount;
                    // The averaged direction is flattened onto the listener's horizontal plane and
                    // compared with the captured left vector, mapping -1..1 to 0..1. Left gives 1,
                    // right gives 0, balanced or zero gives 0.5.
                    reflectionsPan = Vector3.Dot(Vector3.ProjectOnPlane(listenerLeftDir.normalized, listenerTrs.up), listenerLeft) * 0.5f + 0.5f;
                    // Loudness follows the source's rolloff at the mean reflection distance,
                    // reduced by the blended absorption.
                    reflectionsAmplitude = GetAmplitudeFromDistance(sumMaxDistances) * (1f - finalAbsorption);
                    reflectionsDensity = 3f * finalClosureIndex;
                }
                else
                {
                    sumMaxDistances = 0f;
                    reflectionsPan = 0.5f;
                    reflectionsAmplitude = 0f;
                    reflectionsDensity = 0f;
                }
                
                lateFilter.EarlyReflectionsAmplitude = reflectionsAmplitude;
                lateFilter.LeftRightPan = reflectionsPan;
                // Delay in seconds for sound to cover the mean reflection distance.
                lateFilter.EarlyReflectionsDelay = sumMaxDistances / finalSpeedOfSound;
                // Density is 3 × closure, rounded. Closure 0.6 gives 1.8 → 2; closure 0.2 gives
                // 0.6, which is raised to 1; only exactly 0 stays 0.
                lateFilter.EarlyReflectionsDensity = reflectionsDensity == 0 ? 0 : reflectionsDensity <= 1f ? 1 : (int)Math.Round(reflectionsDensity);
            }
        }

        /// <summary>
        /// Mirrors the AudioSource's rolloff mode to estimate amplitude at a distance; used for
        /// both the dry level and reflection loudness.
        /// </summary>
        private float GetAmplitudeFromDistance(float distance)
        {
            switch (src.rolloffMode)
            {
                case AudioRolloffMode.Logarithmic:
                    // Logarithmic rolloff is minDistance/distance, clamped to 1, beyond
                    // minDistance.
                    return distance <= src.minDistance ? 1f : Mathf.Clamp01(src.minDistance / distance);
                case AudioRolloffMode.Linear:
                    // 1 at or inside minDistance, 0 at or beyond maxDistance. With min 1 and max
                    // 11, a distance of 6 gives 0.5.
                    return Mathf.InverseLerp(src.maxDistance, src.minDistance, distance);
                case AudioRolloffMode.Custom:
                    // The curve is sampled at the distance as a fraction of maxDistance, using the
                    // copy taken in Awake.
                    return decayCurve.Evaluate(distance / src.maxDistance);
                // Any other mode gives 0, which UpdateReverbFilter turns into a -10000 dry level.
                default: return 0f;
            }
        }

        /// <summary>
        /// Read-only views of cached components and the latest sweep results.
        /// </summary>
        public AudioSource Source => src;
        public AudioReverbFilter ReverbFilter => srcReverbFilter;
        public Collider Collider => srcCollider;
        public Rigidbody RigidBody => srcRigidBody;
        public Probe CurrentProbe => currentProbe;
        /// <summary>
        /// Rays are written into this array frame by frame during a sweep, so a reader may see hits
        /// from two different sweeps.
        /// </summary>
        public RaycastHit[,] LocalHits => localHits;
        public int RaycastsCount => raycastsCount;
        public int RayBouncesCount => rayBouncesCount;
        public float LocalJitter => localJitter;
        public float LocalResonanceIndex => localAvgResonanceIndex;
        public float LocalAverageDistance => localAverageDistance;
        public float LocalClosureIndex => localClosureIndex;
        public float LocalLowFreqAbsorption => localLowFreqAbsorption;
        public float LocalHighFreqAbsorption => localHighFreqAbsorption;
        public bool IsListenerSameRoom => isListenerSameRoom;
        public bool IsListenerLoS => isListenerLoS;
        public BullRoarerSourceLateFilter LateFilter => lateFilter;
        public float ReverbAttenuation { get { return reverbAttenuation; } set { reverbAttenuation = value; } }
        /// <summary>
        /// Plain mean of the low- and high-frequency absorption from the last sweep.
        /// </summary>
        public float LocalMeanAbsorption => (localLowFreqAbsorption + localHighFreqAbsorption) * 0.5f;
    }
}
