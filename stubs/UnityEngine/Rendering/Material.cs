// Stand-in for UnityEngine.Material: a shader and the property values set on it, keyed by property id.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }

        public void SetFloat(int nameID, float value) { floats[nameID] = value; }
        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public float GetFloat(int nameID) { return floats.TryGetValue(nameID, out float value) ? value : 0f; }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        /// <summary>
        /// True only after SetFloat has stored a value, unlike Unity, which asks whether the shader
        /// declares the property.
        /// </summary>
        public bool HasProperty(int nameID) { return floats.ContainsKey(nameID); }
        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }
    }
}
