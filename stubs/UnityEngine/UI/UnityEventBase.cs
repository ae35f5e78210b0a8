// Stand-in for UnityEngine.Events.UnityEventBase: the common base of serialised UnityEvents.
namespace UnityEngine.Events
{
    public abstract class UnityEventBase
    {
    }
}
