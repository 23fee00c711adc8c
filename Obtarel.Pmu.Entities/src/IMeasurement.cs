/*
 * A measurement exposes its vector, scalar, computed and digital values, and it inherits a
 * timestamp and an IsTimestampValid check.
 */
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities
{
    public interface IMeasurement : ITimestamped, ITimeSyncInfo
    {
        IEnumerable<VectorValue> Vectors { get; }
        IEnumerable<ScalarValue> Scalars { get; }
        IEnumerable<ComputedValue> OtherValues { get; }
        IEnumerable<DigitalChannel64x> Digitals { get; }
    }
}
