// Stand-in for UnityEngine.EventSystems.EventSystem: the scene's UI event system (the scripts only look it up).
namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
    }
}
