/*
 * Adapts a measurement to IMeasurement. It holds the timestamp and computed values as given, while
 * vectors, scalars and digitals come from delegates that run on every property read.
 * SimpleMeasurement provides one shared empty sequence for callers that have no computed values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Remoting.DTOs
{
    /// <summary>
    /// A measurement whose values come from the given methods, called each time they are read.
    /// </summary>
    public class MeasurementWrapper : IMeasurement
    {
        private readonly Func<IEnumerable<VectorValue>> _vectors;
        private readonly Func<IEnumerable<ScalarValue>> _scalars;
        private readonly Func<IEnumerable<DigitalChannel64x>> _digitals;

        public MeasurementWrapper(long timestamp, bool isTimestampValid, Func<IEnumerable<VectorValue>> vectors,
            Func<IEnumerable<ScalarValue>> scalars, Func<IEnumerable<DigitalChannel64x>> digitals, IEnumerable<ComputedValue> otherValues)
        {
            Timestamp = timestamp;
            IsTimestampValid = isTimestampValid;
            _vectors = vectors;
            _scalars = scalars;
            _digitals = digitals;
            OtherValues = otherValues;
        }

        public long Timestamp { get; }
        public bool IsTimestampValid { get; }
        /// <summary>
        /// Each access runs the delegate again, so a caller that enumerates twice should keep the
        /// result rather than read the property twice.
        /// </summary>
        public IEnumerable<VectorValue> Vectors => _vectors();
        public IEnumerable<ScalarValue> Scalars => _scalars();
        public IEnumerable<ComputedValue> OtherValues { get; }
        public IEnumerable<DigitalChannel64x> Digitals => _digitals();
    }

    public static class SimpleMeasurement
    {
        /// <summary>
        /// Enumerable.Empty returns a cached empty sequence, so every caller can share this one.
        /// </summary>
        public static readonly IEnumerable<ComputedValue> NoComputedValues = Enumerable.Empty<ComputedValue>();
    }
}
