/*
 * Names the gas that fills a probe's room; a probe indexes the gas table by this value.
 */
namespace Gartelin.BullRoarer.Runtime
{
    /// <summary>
    /// In the order of GasProperties.GASSES.
    /// </summary>
    public enum Gas
    {
        /// <summary>
        /// A probe in it gets a speed of sound of 0.
        /// </summary>
        Void,
        Hydrogen,
        Hydrogen75Helium25,
        Helium,
        Methane,
        Nitrogen,
        /// <summary>
        /// The only gas whose properties follow the probe's humidity.
        /// </summary>
        Air,
        Oxygen,
        Ozone,
        Heptane,
        SulfurHexafluoride,
        Radon,
        TungstenHexafluoride
    }
}
