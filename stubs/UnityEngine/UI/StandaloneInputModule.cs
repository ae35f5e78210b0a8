// Stand-in for UnityEngine.EventSystems.StandaloneInputModule: the UI input module (the scripts only look it up).
namespace UnityEngine.EventSystems
{
    public class StandaloneInputModule : MonoBehaviour
    {
    }
}
