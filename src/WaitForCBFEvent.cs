using UnityEngine;

/// <summary>
/// Waits until the named event is fired through DRADERO.Events.
/// </summary>
public sealed class WaitForCBFEvent : CustomYieldInstruction
{
    private readonly string eventName;
    private bool isFired;

    public WaitForCBFEvent(string eventName)
    {
        this.eventName = eventName;
        DRADERO.Events.Register(eventName, OnEvent);
    }

    private void OnEvent(object[] parameters)
    {
        isFired = true;
        DRADERO.Events.UnRegister(eventName, OnEvent);
    }

    public override bool keepWaiting { get { return !isFired; } }
}
