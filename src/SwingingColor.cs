/*
 * Full-screen colour effect that, on every rendered frame, passes hue, saturation, a hue swing
 * amount and the current Time.time to its shader, then draws the source through it into the
 * destination. ExecuteInEditMode makes it run in the editor as well.
 */
using UnityEngine;

[ExecuteInEditMode]
[AddComponentMenu("Image Effects/Swinging Color")]
public class SwingingColor : ImageEffectBase {

    public float SwingHue {
        get {
            return swingHue;
        }
        set {
            swingHue = value;
        }
    }

    public float Hue {
        get {
            return hue;
        }
        set {
            hue = value;
        }
    }

    public float Saturation {
        get {
            return saturation;
        }
        set {
            saturation = value;
        }
    }

    private int hueSwingID;
    private int hueID;
    private int saturationID;
    private int timeID;

    [SerializeField]
    private float swingHue;

    [SerializeField]
    private float hue;

    [SerializeField]
    private float saturation;

    /// <summary>
    /// Looks up the shader property ids once so each frame sets them by integer rather than by
    /// name.
    /// </summary>
    private void Awake() {
        hueSwingID = Shader.PropertyToID("hueSwing");
        hueID = Shader.PropertyToID("hue");
        saturationID = Shader.PropertyToID("saturation");
        timeID = Shader.PropertyToID("time");
    }

    private void OnRenderImage(RenderTexture source, RenderTexture destination) {
        material.SetFloat(hueID, hue);
        material.SetFloat(saturationID, saturation);
        material.SetFloat(hueSwingID, swingHue);
        material.SetFloat(timeID, Time.time);
        Graphics.Blit(source, destination, material);
    }

}
