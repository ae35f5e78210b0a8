/*
 * Camera effect that, each frame, sends its cone size and the screen's width-to-height ratio to
 * the shader before drawing the source through it.
 */
using UnityEngine;

namespace UnityStandardAssets.ImageEffects {

    [AddComponentMenu("Image Effects/Color Adjustments/Light Cone")]
    public class LightCone : ImageEffectBase {

        public float ConeSize {
            get {
                return coneSize;
            }
            set {
                coneSize = value;
            }
        }

        [SerializeField]
        private float coneSize;

        private int coneSizeId;
        private int widthHeightRatioId;

        private void Awake() {
            coneSizeId = Shader.PropertyToID("_ConeSize");
            widthHeightRatioId = Shader.PropertyToID("_WidthHeightRatio");
        }

        private void OnRenderImage(RenderTexture source, RenderTexture destination) {
            // Casting both values avoids integer division: 1920 by 1080 gives about 1.778 rather
            // than 1.
            float widthHeightRatio = (float)Screen.width / (float)Screen.height;
            material.SetFloat(coneSizeId, coneSize);
            material.SetFloat(widthHeightRatioId, widthHeightRatio);
            Graphics.Blit(source, destination, material);
        }

    }



}
