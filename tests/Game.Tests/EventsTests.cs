using System.Collections.Generic;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class EventsTests
{
    [Fact]
    public void FiredEventsArriveOnTheNextUpdateInPriorityOrderAndImmediateAtOnce()
    {
        Engine.Reset();
        var events = new GameObject("Events").AddComponent<EventsManager>();
        var seen = new List<string>();
        events.Register("A", args => seen.Add("A" + args[0]));
        events.Register("B", args => seen.Add("B"));
        Engine.Step();

        events.Fire("A", DRADEROEventPriority.High, 1);
        events.Fire("B", DRADEROEventPriority.LOW);
        events.Fire("A", 2);
        events.Fire("A", DRADEROEventPriority.IMMEDIATE, 3);
        Assert.Equal(new[] { "A3" }, seen);

        Engine.Step();
        Assert.Equal(new[] { "A3", "A2", "B", "A1" }, seen);
    }
}
