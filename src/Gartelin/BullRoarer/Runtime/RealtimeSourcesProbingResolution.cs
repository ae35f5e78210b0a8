namespace Gartelin.BullRoarer.Runtime
{
    /// <summary>
    /// The value is the number of rays a source casts.
    /// </summary>
    public enum RealtimeSourcesProbingResolution
    {
        VeryLow = 16,
        Low = 32,
        Medium = 64,
        High = 128,
        VeryHigh = 256
    }
}
