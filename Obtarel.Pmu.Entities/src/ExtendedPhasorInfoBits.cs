using System;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// The invalid flags of ExtendedFlags0 under the names the frame parsers set them by.
    /// </summary>
    [Flags]
    public enum ExtendedPhasorInfoBits : long
    {
        None = 0,
        MissingFrequency = ExtendedPhasorInfo.FreqInvalidFlag,
        Unsynced = ExtendedPhasorInfo.GpsInvalidFlag,
        MissingMeasurement = ExtendedPhasorInfo.InvalidDataFlag,
    }
}
