/// <summary>
/// Kinds of gait an entity can walk with, as plain named values.
/// </summary>
public enum EntityWalkType
{
    Normal,
    Humanoid,
    Stealth,
    Horse
}
