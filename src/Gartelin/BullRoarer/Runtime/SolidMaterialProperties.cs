/*
 * Describes the acoustic properties of a solid material as a serializable value: density, low- and
 * high-frequency absorption and a resonance index. It also provides a built-in table of preset
 * materials. In the shown code, the fields are set only by the constructor or by Unity's
 * serializer and are read through getter properties, so a value never changes after it is built.
 * Equality compares all five fields exactly, and the hash combines the material with the sum of
 * the four numbers.
 */
using System;
using UnityEngine;

namespace Gartelin.BullRoarer.Runtime {

    [Serializable]
    public struct SolidMaterialProperties : IEquatable<SolidMaterialProperties> {

        [SerializeField]
        private SolidMaterial solidMaterial;

        [SerializeField]
        private float density;

        [SerializeField]
        private float lowFreqAbsCoefficient;

        [SerializeField]
        private float highFreqAbsCoefficient;

        [SerializeField]
        private float resonanceIndex;

        /// <summary>
        /// Holds one preset per material. The two incorporeal entries use a near-zero density, and
        /// the two ultra-dense entries use an extremely large one. The "NotReflective" variants
        /// absorb fully (coefficients of 1), while the "Reflective" variants absorb almost nothing
        /// (0.0001).
        /// </summary>
        public static readonly SolidMaterialProperties[] SOLID_MATERIALS = new SolidMaterialProperties[]{
            new SolidMaterialProperties(SolidMaterial.IncorporealNotReflective, 2.32830644E-10f, 1f, 1f, 0f),
            new SolidMaterialProperties(SolidMaterial.IncorporealReflective, 2.32830644E-10f, 0.0001f, 0.0001f, 1f),
            new SolidMaterialProperties(SolidMaterial.BrickWallPainted, 2000f, 0.38f, 0.21f, 0.75f),
            new SolidMaterialProperties(SolidMaterial.BrickWallUnpainted, 2000f, 0.48f, 0.34f, 0.85f),
            new SolidMaterialProperties(SolidMaterial.ConcreteWallPainted, 2300f, 0.35f, 0.15f, 0.7f),
            new SolidMaterialProperties(SolidMaterial.ConcreteWallUnpainted, 2300f, 0.44f, 0.25f, 0.8f),
            new SolidMaterialProperties(SolidMaterial.Carpet, 1314f, 0.06f, 0.65f, 1f),
            new SolidMaterialProperties(SolidMaterial.ThinWood, 860f, 0.15f, 0.28f, 0.65f),
            new SolidMaterialProperties(SolidMaterial.ThickWood, 860f, 0.23f, 0.42f, 0.75f),
            new SolidMaterialProperties(SolidMaterial.ThinGlass, 2400f, 0.2f, 0.02f, 0.15f),
            new SolidMaterialProperties(SolidMaterial.ThickGlass, 2800f, 0.05f, 0.02f, 0.25f),
            new SolidMaterialProperties(SolidMaterial.RockWool, 305f, 0.4f, 0.9f, 1f),
            new SolidMaterialProperties(SolidMaterial.PlasterWall, 881f, 0.18f, 0.09f, 0.7f),
            new SolidMaterialProperties(SolidMaterial.PolyurethaneFoam, 40f, 0.1f, 0.9f, 0.9f),
            new SolidMaterialProperties(SolidMaterial.Snow, 200f, 0.2f, 0.75f, 1f),
            new SolidMaterialProperties(SolidMaterial.Water, 1000f, 0.01f, 0.03f, 0.3f),
            new SolidMaterialProperties(SolidMaterial.Plastic, 1200f, 0.04f, 0.35f, 0.5f),
            new SolidMaterialProperties(SolidMaterial.Sand, 1602f, 0.12f, 0.62f, 0.95f),
            new SolidMaterialProperties(SolidMaterial.Stone, 2515f, 0.05f, 0.5f, 0.4f),
            new SolidMaterialProperties(SolidMaterial.ThinSteel, 8000f, 0.18f, 0.11f, 0.05f),
            new SolidMaterialProperties(SolidMaterial.ThickSteel, 8000f, 0.39f, 0.22f, 0.3f),
            new SolidMaterialProperties(SolidMaterial.Rubber, 460f, 0.25f, 0.75f, 1f),
            new SolidMaterialProperties(SolidMaterial.UltraDenseNotReflective, 3.4028235E+37f, 1f, 1f, 1f),
            new SolidMaterialProperties(SolidMaterial.UltraDenseReflective, 3.4028235E+37f, 0.0001f, 0.0001f, 0f)
        };

        public SolidMaterialProperties(SolidMaterial solidMaterial, float density, float lowFreqAbsCoefficient,
            float highFreqAbsCoefficient, float resonanceIndex) {
            this.solidMaterial = solidMaterial;
            this.density = density;
            this.lowFreqAbsCoefficient = lowFreqAbsCoefficient;
            this.highFreqAbsCoefficient = highFreqAbsCoefficient;
            this.resonanceIndex = resonanceIndex;
        }

        public SolidMaterial SolidMaterial {
            get {
                return solidMaterial;
            }
        }

        public float Density {
            get {
                return density;
            }
        }

        public float LowFreqAbsCoefficient {
            get {
                return lowFreqAbsCoefficient;
            }
        }

        public float HighFreqAbsCoefficient {
            get {
                return highFreqAbsCoefficient;
            }
        }

        public float ResonanceIndex {
            get {
                return resonanceIndex;
            }
        }

        /// <summary>
        /// Returns the mean of the two absorption coefficients. For Carpet this is (0.06 + 0.65) *
        /// 0.5 = 0.355, and for ThinGlass it is (0.2 + 0.02) * 0.5 = 0.11.
        /// </summary>
        public float AvgFreqAbsCoefficient {
            get {
                return (lowFreqAbsCoefficient + highFreqAbsCoefficient) * 0.5f;
            }
        }

        /// <summary>
        /// Uses exact float equality, so values that differ only by rounding count as different.
        /// </summary>
        public bool Equals(SolidMaterialProperties other) {
            return solidMaterial == other.solidMaterial && density == other.density &&
                   lowFreqAbsCoefficient == other.lowFreqAbsCoefficient &&
                   highFreqAbsCoefficient == other.highFreqAbsCoefficient && resonanceIndex == other.resonanceIndex;
        }

        /// <summary>
        /// Equal values have equal sums and so equal hashes, which keeps this consistent with
        /// Equals. Different values whose four numbers add to the same sum can collide.
        /// </summary>
        public override int GetHashCode() {
            int h1 = (int) solidMaterial;
            int h2 = (density + lowFreqAbsCoefficient + highFreqAbsCoefficient + resonanceIndex).GetHashCode();
            return h1 ^ h2;
        }
    }
}
