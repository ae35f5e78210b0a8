/*
 * Base for camera post-processing components. Start switches the component off when the platform
 * cannot run image effects or the shader is missing or unsupported. Subclasses get a material
 * built lazily from the shader; it is destroyed on disable and rebuilt on the next access.
 */
using UnityEngine;

[RequireComponent(typeof(Camera))]
[AddComponentMenu("")]
public class ImageEffectBase : MonoBehaviour {
    public Shader shader;

    protected virtual void Start() {
        // Disable if we don't support image effects
        if (!SystemInfo.supportsImageEffects) {
            enabled = false;
            return;
        }

        if (!shader || !shader.isSupported)
            enabled = false;
    }

    private Material m_Material;

    protected Material material {
        get {
            if (m_Material == null) {
                m_Material = new Material(shader);
                m_Material.hideFlags = HideFlags.HideAndDontSave;
            }

            return m_Material;
        }
    }

    protected virtual void OnDisable() {
        if (m_Material)
            DestroyImmediate(m_Material);
    }
}
