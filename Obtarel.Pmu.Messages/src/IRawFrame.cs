/*
 * Contract for one decoded data frame: the PMU id and tick offset that identify it, its vector,
 * scalar and digital values, its flags and the configuration it was decoded with.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Messages
{
    [CLSCompliant(false)]
    public interface IRawFrame : ICloneable
    {
        int PmuId { get; }
        /// <summary>
        /// Added to the packet's base ticks when DataFrameToMeasurementConverter builds a
        /// measurement.
        /// </summary>
        int TicksOffset { get; }
        IConfigFrame ConfigFrame { get; set; }
        int GridFrequency { get; set; }
        int NativeFlags { get; set; }
        IList<VectorValue> Vectors { get; }
        IList<ScalarValue> Scalars { get; }
        IList<DigitalChannel64x> Digitals { get; }
        long ExtendedFlags0 { get; }
    }
}
