// Stand-in for UnityEngine.Canvas: marks the root of a UI hierarchy (the scripts only look it up).
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
    }
}
