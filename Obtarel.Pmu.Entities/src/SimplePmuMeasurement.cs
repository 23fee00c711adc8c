using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// A measurement of one device held in plain lists.
    /// </summary>
    public class SimplePmuMeasurement : IMutablePmuMeasurement
    {
        private List<VectorValue> _vectors = new List<VectorValue>();
        private List<ScalarValue> _scalars = new List<ScalarValue>();
        private List<DigitalChannel64x> _digitals = new List<DigitalChannel64x>();
        private List<ComputedValue> _other = new List<ComputedValue>();

        public int PmuId { get; set; }
        public long Timestamp { get; set; }
        public long ReportedTicks => Timestamp;
        public bool IsTimestampValid { get; set; } = true;

        public IEnumerable<VectorValue> Vectors => _vectors;
        public IEnumerable<ScalarValue> Scalars => _scalars;
        public IEnumerable<ComputedValue> OtherValues => _other;
        public IEnumerable<DigitalChannel64x> Digitals => _digitals;

        /// <summary>
        /// A null argument leaves that group empty.
        /// </summary>
        public void SetValues(IEnumerable<VectorValue> vectors, IEnumerable<ScalarValue> scalars, IEnumerable<DigitalChannel64x> digitals, IEnumerable<ComputedValue> other)
        {
            _vectors = vectors?.ToList() ?? new List<VectorValue>();
            _scalars = scalars?.ToList() ?? new List<ScalarValue>();
            _digitals = digitals?.ToList() ?? new List<DigitalChannel64x>();
            _other = other?.ToList() ?? new List<ComputedValue>();
        }

        public bool TryGetVector(QuantityType q, byte phase, out VectorValue value)
        {
            int i = _vectors.FindIndex(v => v.Quantity == q && v.PhaseNumber == phase);
            value = i >= 0 ? _vectors[i] : default(VectorValue);
            return i >= 0;
        }

        public void SetVector(ref VectorValue value)
        {
            var q = value.Quantity;
            var phase = value.PhaseNumber;
            int i = _vectors.FindIndex(v => v.Quantity == q && v.PhaseNumber == phase);
            if (i >= 0)
                _vectors[i] = value;
            else
                _vectors.Add(value);
        }
    }
}
