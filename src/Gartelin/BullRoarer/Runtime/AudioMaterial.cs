/*
 * Links sound-absorption and resonance properties to a collider and keeps a static map from each
 * enabled collider to its component, so raycast hits can find their material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Gartelin.BullRoarer.Runtime {
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Collider))]
    [AddComponentMenu("Audio/BullRoarer Audio Material", 88890)]
    public sealed class AudioMaterial: MonoBehaviour {
        /// <summary>
        /// Entries exist only while the component is enabled; re-enabling overwrites the same key
        /// instead of adding a duplicate.
        /// </summary>
        private static readonly Dictionary<Collider, AudioMaterial> instances = new();

        [SerializeField] private SolidMaterialProperties solidMaterialProperties;

        private Collider matCollider;

        private void Awake() {
            // Cached here because Awake runs before OnEnable, which uses it as the key.
            matCollider = GetComponent<Collider>();
        }
        private void OnEnable() {
            instances[matCollider] = this;
        }
        private void OnDisable() {
            instances.Remove(matCollider);
        }

        public static Dictionary<Collider, AudioMaterial> Instances => instances;

        /// <summary>
        /// The properties defined for this material
        /// </summary>
        public SolidMaterialProperties SolidMaterialProperties { get => solidMaterialProperties; set => solidMaterialProperties = value; }
    }
}
