/// <summary>
/// Every combat state stands at or after CombatNotReady.
/// </summary>
public enum EntityState
{
    Idle,
    Moving,
    Dialogue,
    Concentrating,
    UsingCompass,
    PreparingCast,
    CombatNotReady,
    CombatIdle,
    CombatMoving,
    CombatPreparingAttack,
    CombatPreparingCast,
    CombatPreparingDefense,
    CombatDefense,
    CombatPreparingUndefense,
    CombatUnbalanced,
    Dead
}
