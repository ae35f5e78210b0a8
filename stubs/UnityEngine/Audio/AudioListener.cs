// Stand-in for UnityEngine.AudioListener: a component the scripts add, require and switch on and off.
namespace UnityEngine
{
    public class AudioListener : Behaviour
    {
    }
}
