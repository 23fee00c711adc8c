using System;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Messages
{
    [CLSCompliant(false)]
    public interface IQuantityConfiguration
    {
        /// <summary>
        /// Multiply the amplitude by this value to obtain the value in the respective 
        /// engineering unit.
        /// </summary>
        double ConversionFactor { get; }

        /// <summary>
        /// Indicating whether the values represent rectangular or polar coordinates.
        /// </summary>
        CoordinateFormat CoordinateFormat { get; }

        /// <summary>
        /// <c>Specifies whether each channel represents a voltage or current.</c>
        /// </summary>
        QuantityType QuantityType { get; }

        /// <summary>
        /// Null when no phase correction is given.
        /// </summary>
        double? RawPhaseCorrection { get; }

        /// <summary>
        /// Clamp type used for this channel.
        /// </summary>
        ClampType ClampType { get; }

        byte PhaseNumber { get; }
    }
}
