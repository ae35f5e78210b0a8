// Stand-in for UnityEngine.Light: a light component (the scripts only hold a reference to one).
namespace UnityEngine
{
    public sealed class Light : Behaviour
    {
    }
}
