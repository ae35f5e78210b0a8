using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gartelin.BullRoarer.Runtime {
    /// <summary>
    /// A trigger volume that stands for one room. On Start it sweeps rays from its centre against
    /// the colliders around it and works out the room's acoustics, which the listener and the
    /// sources read while they are inside it or see it from outside.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Collider))]
    [AddComponentMenu("Audio/BullRoarer Probe", 88891)]
    public sealed class Probe: MonoBehaviour {
        /// <summary>
        /// This maps each probe's collider to its probe, so that trigger messages and raycast hits
        /// can find the probe without calling GetComponent.
        /// </summary>
        private static readonly Dictionary<Collider, Probe> instances = new();

        /// <summary>
        /// The reach of the sweep: half of 343 m, the same radius the listener and the sources
        /// use outside any probe.
        /// </summary>
        internal const float MAX_PROBING_DISTANCE = 171.5f;

        /// <summary>
        /// A ray that escapes the room leaves through an opening, which reflects nothing and
        /// absorbs every band.
        /// </summary>
        private static readonly SolidMaterialProperties OPENING = SolidMaterialProperties.SOLID_MATERIALS[(int) SolidMaterial.IncorporealNotReflective];

        [SerializeField] private Gas gas = Gas.Air;
        [Range(-100f, 200f), Tooltip("Temperature of the gas in °C")]
        [SerializeField] private float temperature = 20f;
        [Range(0f, 100f), Tooltip("Relative humidity in %, used only for air")]
        [SerializeField] private float relativeHumidity = 50f;
        [Tooltip("Static pressure of the gas in Pa")]
        [SerializeField] private float pressure = 101325f;

        private Collider probeCollider;
        private float roomMaxDistance, speedOfSound,
                      roomLowFreqRT60, roomMeanRT60, roomHighFreqRT60, roomAverageDistance,
                      roomLowFreqAbsorption, roomHighFreqAbsorption, closureIndex,
                      roomMeanResonanceIndex, roomMeanJitter;

        private void Awake() {
            // The collider is cached in Awake so that OnDisable removes the same key that OnEnable
            // added. A probe is a volume to pass through, never a surface, so it is a trigger.
            probeCollider = GetComponent<Collider>();
            probeCollider.isTrigger = true;
        }
        private void OnEnable() {
            instances[probeCollider] = this;
        }
        private void OnDisable() {
            instances.Remove(probeCollider);
        }
        private void Start() {
            // Start runs once every object of the scene has been enabled, so every wall and its
            // AudioMaterial is registered by the time the sweep is cast.
            UpdateSpeedOfSound();
            UpdateRoomAcoustics();
        }

        private void UpdateSpeedOfSound() {
            // The formulas take the absolute temperature. Air's molar mass and adiabatic index
            // follow its water vapour; every other gas is taken as dry.
            float kelvin = temperature + 273.15f;
            GasProperties gasProperties = GasProperties.GASSES[(int) gas];
            float molarMass = gasProperties.MolarMass, adiabIndex = gasProperties.AdiabaticIndex;
            if (gas == Gas.Air) {
                float humidityRatio = FormulasHelper.AirAbsHumidityRatio(relativeHumidity, pressure, kelvin);
                molarMass = FormulasHelper.AirMolarMass(humidityRatio);
                adiabIndex = FormulasHelper.AirAdiabIndex(humidityRatio);
            }
            // Void has no molar mass, which gives 0/0 in the formula: sound does not travel in it.
            float c = FormulasHelper.SpeedOfSound(molarMass, adiabIndex, pressure, kelvin);
            speedOfSound = float.IsNaN(c) ? 0f : c;
        }

        private void UpdateRoomAcoustics() {
            // The finest listener preset is used, since a probe sweeps its room only once. Every
            // preset row is a ring of rays at one pitch, from straight up to straight down.
            Vector2[] preset = BullRoarerSettings.LISTENER_PROBING_PRESETS[BullRoarerSettings.LISTENER_PROBING_PRESETS.Length - 1];
            LayerMask mask = BullRoarerSettings.Instance.ProbingMask;
            Bounds bounds = probeCollider.bounds;
            Vector3 origin = bounds.center;

            int[] ringStart = new int[preset.Length + 1];
            for (int r = 0; r < preset.Length; r++) {
                ringStart[r + 1] = ringStart[r] + RingSize(preset[r]);
            }

            int raysCount = ringStart[preset.Length];
            Vector3[] points = new Vector3[raysCount];
            float[] distances = new float[raysCount];
            bool[] isOpen = new bool[raysCount];
            bool[] hasMaterial = new bool[raysCount];
            SolidMaterialProperties[] materials = new SolidMaterialProperties[raysCount];
            float maxDistance = 0, sumDistance = 0;

            for (int r = 0; r < preset.Length; r++) {
                int ringSize = ringStart[r + 1] - ringStart[r];
                for (int k = 0; k < ringSize; k++) {
                    int i = ringStart[r] + k;
                    Vector3 direction = Quaternion.Euler(preset[r].x, k * 360f / ringSize, 0) * Vector3.forward;
                    if (CastToSurface(origin, direction, mask, out RaycastHit hit)) {
                        points[i] = hit.point;
                        distances[i] = Vector3.Distance(origin, hit.point);
                        hasMaterial[i] = AudioMaterial.Instances.TryGetValue(hit.collider, out AudioMaterial audioMaterial);
                        materials[i] = hasMaterial[i] ? audioMaterial.SolidMaterialProperties : default;
                    }
                    else {
                        // An escaping ray closes the room where it leaves the probe's volume, and
                        // that patch of the room's surface is an opening.
                        distances[i] = Math.Min(BoundsExitDistance(bounds, origin, direction), MAX_PROBING_DISTANCE);
                        points[i] = origin + direction * distances[i];
                        isOpen[i] = hasMaterial[i] = true;
                        materials[i] = OPENING;
                    }
                    maxDistance = Math.Max(maxDistance, distances[i]);
                    sumDistance += distances[i];
                }
            }

            // The hit points are joined into a closed mesh around the centre: each pair of
            // neighbouring rings is zipped into triangles, and the single rays at the poles become
            // fans. The room is the star-shaped solid made of the pyramids from the centre to
            // each triangle.
            float roomVolume = 0, roomSurface = 0, openSurface = 0, materialSurface = 0,
                  sumLowFreqAbs = 0, sumHighFreqAbs = 0, sumResonance = 0;

            void AddTriangle(int a, int b, int c) {
                float area = FormulasHelper.TrisArea(points[a], points[b], points[c]);
                roomVolume += FormulasHelper.PyramidVolume(origin, points[a], points[b], points[c]);
                roomSurface += area;
                // Each corner stands for a third of the triangle. A corner on a collider with no
                // AudioMaterial is left out of the absorption and resonance means, as the listener
                // does.
                foreach (int v in new[] { a, b, c }) {
                    if (isOpen[v]) {
                        openSurface += area / 3f;
                    }
                    if (hasMaterial[v]) {
                        materialSurface += area / 3f;
                        sumLowFreqAbs += materials[v].LowFreqAbsCoefficient * area / 3f;
                        sumHighFreqAbs += materials[v].HighFreqAbsCoefficient * area / 3f;
                        sumResonance += materials[v].ResonanceIndex * area / 3f;
                    }
                }
            }

            for (int r = 0; r + 1 < preset.Length; r++) {
                int a0 = ringStart[r], na = ringStart[r + 1] - a0;
                int b0 = ringStart[r + 1], nb = ringStart[r + 2] - b0;
                int i = 0, j = 0;
                // Both rings run the same way round, so the ring whose next ray comes first in yaw
                // advances. For example, rings of 1 and 4 rays give a fan of 4 triangles.
                while (i < na || j < nb) {
                    if (j == nb || (i < na && (i + 1) * nb <= (j + 1) * na)) {
                        AddTriangle(a0 + i, a0 + (i + 1) % na, b0 + j % nb);
                        i++;
                    }
                    else {
                        AddTriangle(a0 + i % na, b0 + j, b0 + (j + 1) % nb);
                        j++;
                    }
                }
            }

            float jitterSum = 0;
            roomAverageDistance = sumDistance / raysCount;
            for (int i = 0; i < raysCount; i++) {
                jitterSum += Math.Abs(distances[i] - roomAverageDistance);
            }

            // These follow the listener's units: the mean deviation of the distances over half of
            // the longest one, and the share of the room's surface that is closed.
            roomMaxDistance = maxDistance * 2f;
            roomMeanJitter = maxDistance > 0 ? jitterSum / raysCount / (maxDistance * 0.5f) : 0;
            closureIndex = roomSurface > 0 ? 1f - openSurface / roomSurface : 0;
            roomLowFreqAbsorption = materialSurface > 0 ? sumLowFreqAbs / materialSurface : 0;
            roomHighFreqAbsorption = materialSurface > 0 ? sumHighFreqAbs / materialSurface : 0;
            roomMeanResonanceIndex = materialSurface > 0 ? sumResonance / materialSurface : 0;

            // Sabine's formula, with openings counted as fully absorbing surface.
            roomLowFreqRT60 = FormulasHelper.ReverberationTime60(roomLowFreqAbsorption, roomSurface, roomVolume, speedOfSound);
            roomMeanRT60 = FormulasHelper.ReverberationTime60(RoomMeanAbsorption, roomSurface, roomVolume, speedOfSound);
            roomHighFreqRT60 = FormulasHelper.ReverberationTime60(roomHighFreqAbsorption, roomSurface, roomVolume, speedOfSound);
        }

        /// <summary>
        /// Casts from the origin to the first solid surface. Triggers, such as other probes, the
        /// sources' spheres and hotspots, are stepped through, as the listener does with probes.
        /// </summary>
        private static bool CastToSurface(Vector3 origin, Vector3 direction, LayerMask mask, out RaycastHit hit) {
            Vector3 start = origin;
            float reach = MAX_PROBING_DISTANCE;
            while (Physics.Raycast(start, direction, out hit, reach, mask)) {
                if (!hit.collider.isTrigger) {
                    return true;
                }
                reach -= hit.distance + 0.0001f;
                start = hit.point + direction * 0.0001f;
            }
            return false;
        }

        /// <summary>
        /// Distance from a point inside the bounds to where a ray leaves them.
        /// </summary>
        private static float BoundsExitDistance(Bounds bounds, Vector3 origin, Vector3 direction) {
            Vector3 min = bounds.min, max = bounds.max;
            float exit = Math.Min(AxisExitDistance(origin.x, direction.x, min.x, max.x),
                         Math.Min(AxisExitDistance(origin.y, direction.y, min.y, max.y),
                                  AxisExitDistance(origin.z, direction.z, min.z, max.z)));
            return Math.Max(exit, 0);
        }
        private static float AxisExitDistance(float origin, float direction, float min, float max) {
            // A ray parallel to this axis's faces never leaves through them.
            if (Math.Abs(direction) < 1e-6f) {
                return float.PositiveInfinity;
            }
            return ((direction > 0 ? max : min) - origin) / direction;
        }

        private static int RingSize(Vector2 presetRow) {
            // The second component is the yaw step in degrees; 360 is a single ray at a pole.
            return Math.Max(1, Mathf.RoundToInt(360f / presetRow.y));
        }

        public static Dictionary<Collider, Probe> Instances => instances;

        #region roomAcoustics
        /// <summary>
        /// Twice the longest distance from the probe's centre to the room's surface, in metres.
        /// The listener and the sources cast rays up to half of it while inside the probe.
        /// </summary>
        public float RoomMaxDistance => roomMaxDistance;
        /// <summary>
        /// Speed of sound in the probe's gas, in m/s (about 343 for air at 20 °C).
        /// </summary>
        public float SpeedOfSound => speedOfSound;
        /// <summary>
        /// Sabine reverberation times in seconds at the low band, the mean of both bands and the
        /// high band.
        /// </summary>
        public float RoomLowFreqRT60 => roomLowFreqRT60;
        public float RoomMeanRT60 => roomMeanRT60;
        public float RoomHighFreqRT60 => roomHighFreqRT60;
        /// <summary>
        /// Mean distance from the probe's centre to the room's surface, in metres.
        /// </summary>
        public float RoomAverageDistance => roomAverageDistance;
        /// <summary>
        /// Absorption coefficients in 0..1, averaged over the room's surface.
        /// </summary>
        public float RoomLowFreqAbsorption => roomLowFreqAbsorption;
        public float RoomHighFreqAbsorption => roomHighFreqAbsorption;
        public float RoomMeanAbsorption => (roomLowFreqAbsorption + roomHighFreqAbsorption) * 0.5f;
        /// <summary>
        /// Share of the room's surface that is closed: 1 for a closed room, lower for each
        /// opening, 0 in the open.
        /// </summary>
        public float ClosureIndex => closureIndex;
        /// <summary>
        /// Resonance index in 0..1, averaged over the room's surface.
        /// </summary>
        public float RoomMeanResonanceIndex => roomMeanResonanceIndex;
        /// <summary>
        /// How unevenly the room's surface lies around the centre, in the listener's LocalJitter
        /// units: 0 for a sphere, higher for long or sharp-cornered rooms.
        /// </summary>
        public float RoomMeanJitter => roomMeanJitter;
        #endregion
    }
}
