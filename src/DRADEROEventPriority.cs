/// <summary>
/// Delivery order of a fired event: EventsManager delivers a smaller value first, and runs IMMEDIATE at once.
/// </summary>
public enum DRADEROEventPriority
{
    LOW,
    Normal,
    AboveNormal,
    High,
    BEFOREDIALOGS,
    IMMEDIATE,
    Immediate = IMMEDIATE
}
