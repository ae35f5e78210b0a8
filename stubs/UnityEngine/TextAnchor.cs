// Stand-in for UnityEngine.TextAnchor and TextAlignment: where text sits in its box, and its horizontal alignment.
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum TextAlignment { Left, Center, Right }
}
