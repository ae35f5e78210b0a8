// Stand-in for UnityEngine.UI.CanvasScaler: holds the reference resolution the canvas scales from.
namespace UnityEngine.UI
{
    public class CanvasScaler : MonoBehaviour
    {
        private Vector2 m_ReferenceResolution = new Vector2(800f, 600f);

        public Vector2 referenceResolution { get { return m_ReferenceResolution; } set { m_ReferenceResolution = value; } }
    }
}
