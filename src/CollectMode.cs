/// <summary>
/// Who may collect something: nobody, everyone, only the player, or only NPCs.
/// </summary>
public enum CollectMode
{
    ForbiddenToCollect,
    CollectableByEveryone,
    CollectableByPlayer,
    CollectableByNPC
}
