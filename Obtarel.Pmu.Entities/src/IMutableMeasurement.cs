/*
 * Adds writing to a measurement: SetValues takes all four value collections in one call,
 * TryGetVector looks up one vector by quantity and phase byte, and SetVector receives the vector
 * by ref.
 */
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities
{
    public interface IMutableMeasurement : IMeasurement
    {
        void SetValues(IEnumerable<VectorValue> vectors, 
                IEnumerable<ScalarValue> scalars, 
                IEnumerable<DigitalChannel64x> digitals, 
                IEnumerable<ComputedValue> other);

        bool TryGetVector(QuantityType q, byte phase, out VectorValue value);
        void SetVector(ref VectorValue value);
    }
}
