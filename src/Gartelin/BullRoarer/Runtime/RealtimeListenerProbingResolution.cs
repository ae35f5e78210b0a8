/*
 * Chooses how finely the listener sweeps its rays; the last member picks the finest preset.
 */
namespace Gartelin.BullRoarer.Runtime
{
    /// <summary>
    /// Indexes BullRoarerSettings.LISTENER_PROBING_PRESETS.
    /// </summary>
    public enum RealtimeListenerProbingResolution
    {
        VeryLow,
        Low,
        Medium,
        High,
        VeryHigh
    }
}
