// Stand-in for UnityEngine.Camera: the main camera, screen rays, and the per-frame render pass that runs image effects.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        private float m_FieldOfView = 60f;
        private const float NearClipPlane = 0.3f;
        private RenderTexture[] frames;

        public float fieldOfView { get { return m_FieldOfView; } set { m_FieldOfView = value; } }

        /// <summary>
        /// If no camera is tagged MainCamera, this stub falls back to the first live camera, unlike
        /// Unity, which returns null.
        /// </summary>
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Camera cam in Engine.Live<Camera>())
                {
                    if (cam.CompareTag("MainCamera")) return cam;
                    if (first == null) first = cam;
                }
                return first;
            }
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            float tan = System.MathF.Tan(m_FieldOfView * 0.5f * System.MathF.PI / 180f);
            float aspect = (float)Screen.width / Screen.height;
            var local = new Vector3((2f * pos.x / Screen.width - 1f) * tan * aspect, (2f * pos.y / Screen.height - 1f) * tan, 1f);
            Vector3 dir = transform.TransformDirection(local);
            return new Ray(transform.position + dir * NearClipPlane, dir);
        }

        internal static void RenderAll()
        {
            Animator.UpdateAll(Time.deltaTime);
            foreach (Camera cam in Engine.Live<Camera>()) cam.Render();
        }

        private void Render()
        {
            if (!this) return;
            List<MonoBehaviour> effects = GetComponents<MonoBehaviour>().Where(b => b.enabled && Engine.FindMethod(b.GetType(), "OnRenderImage", 2) != null).ToList();
            if (effects.Count == 0) return;
            if (frames == null || frames[0].width != Screen.width || frames[0].height != Screen.height)
            {
                frames = new[] { new RenderTexture(Screen.width, Screen.height, 24), new RenderTexture(Screen.width, Screen.height, 24) };
            }
            RenderTexture source = frames[0];
            for (int i = 0; i < effects.Count; i++)
            {
                RenderTexture destination = i == effects.Count - 1 ? null : frames[(i + 1) % 2];
                if (effects[i] && effects[i].isActiveAndEnabled) Engine.SendTo(effects[i], "OnRenderImage", source, destination);
                source = destination;
            }
        }
    }
}
