// Stand-in for UnityEngine.UI.AspectRatioFitter: holds the width/height ratio a UI rectangle keeps.
namespace UnityEngine.UI
{
    public class AspectRatioFitter : MonoBehaviour
    {
        private float m_AspectRatio = 1f;

        public float aspectRatio { get { return m_AspectRatio; } set { m_AspectRatio = value; } }
    }
}
