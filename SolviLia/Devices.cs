using System;

namespace SolviLia
{
    /// <summary>
    /// Device to Leads the reading status.
    /// </summary>
    [Flags]
    public enum Devices : byte
    {
        Nothing = 0x00,
        /// <summary>
        /// Flags, so Vibrator | LED (0x03) names both devices.
        /// </summary>
        Vibrator = 0x01,
        LED = 0x02,
    }

    /// <summary>
    /// Battery Power.
    /// </summary>
    public enum BatteryPowers
    {
        Low = 2,
        High = 1
    }

    /// <summary>
    /// Dipswitches
    /// </summary>
    [Flags]
    public enum Dipswitches : byte
    {
        /// <summary>
        /// dip_0 is the high bit 0x08 and dip_3 the low bit 0x01, so the bit order runs opposite to
        /// the numbering.
        /// </summary>
        dip_0 = 0x08,
        dip_1 = 0x04,
        dip_2 = 0x02,
        dip_3 = 0x01,
    }

}
