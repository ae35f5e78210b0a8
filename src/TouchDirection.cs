/// <summary>
/// One value for each angle range of CBFConsts.TOUCH_ANGLES, in the same order.
/// </summary>
public enum TouchDirection
{
    Up,
    UpRight,
    Right,
    DownRight,
    Down,
    DownLeft,
    Left,
    UpLeft,
    UpHalf,
    DownHalf,
    LeftHalf,
    RightHalf,
    Any
}
