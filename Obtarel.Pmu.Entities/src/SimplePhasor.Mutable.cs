/*
 * Lets callers write values back into the flat columns of SimplePhasor. SetValues sends each
 * vector through SetVector, keeps the measured frequency and keeps only the first digital word.
 * TryGetVector reads one phasor back through the Vectors view built from those same columns.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Writes vectors, the frequency and the first digital channel back into the flat columns, so
    /// a compensator or a copy between devices can change a phasor in place.
    /// </summary>
    public partial class SimplePhasor
    {
        long IMutablePmuMeasurement.Timestamp { get => ReportedTicks; set => ReportedTicks = value; }

        /// <summary>
        /// A null sequence counts as empty, and the other values are ignored because this type has
        /// no column for them.
        /// </summary>
        public void SetValues(IEnumerable<VectorValue> vectors, IEnumerable<ScalarValue> scalars, IEnumerable<DigitalChannel64x> digitals, IEnumerable<ComputedValue> other)
        {
            foreach (var vector in vectors ?? Enumerable.Empty<VectorValue>())
            {
                // A copy is needed because a foreach variable cannot be passed by ref.
                var v = vector;
                SetVector(ref v);
            }
            // Only the measured-frequency scalar is kept; if several arrive, the last one wins.
            foreach (var scalar in (scalars ?? Enumerable.Empty<ScalarValue>()).Where(s => s.Quantity == QuantityType.MeasuredFrequency))
                Freq = (float)scalar.Value;
            // Only the first digital channel fits into Digitals0; any further channels are
            // dropped.
            foreach (var digital in (digitals ?? Enumerable.Empty<DigitalChannel64x>()).Take(1))
                Digitals0 = digital.Flags;
        }

        public bool TryGetVector(QuantityType q, byte phase, out VectorValue value)
        {
            // The Vectors list is rebuilt on each call; when nothing matches, value is the default
            // VectorValue, so check the return value first.
            var found = Vectors.Where(v => v.Quantity == q && v.PhaseNumber == phase).ToList();
            value = found.FirstOrDefault();
            return found.Count > 0;
        }

        public void SetVector(ref VectorValue value)
        {
            float re = value.Real, im = value.Imag;
            // Quantities other than Voltage and Current, and phase numbers above 3, are dropped
            // without error.
            if (value.Quantity == QuantityType.Voltage)
            {
                if (value.PhaseNumber == 0) { UNreal = re; UNimag = im; }
                else if (value.PhaseNumber == 1) { U1real = re; U1imag = im; }
                else if (value.PhaseNumber == 2) { U2real = re; U2imag = im; }
                else if (value.PhaseNumber == 3) { U3real = re; U3imag = im; }
            }
            else if (value.Quantity == QuantityType.Current)
            {
                if (value.PhaseNumber == 0) { INreal = re; INimag = im; }
                else if (value.PhaseNumber == 1) { I1real = re; I1imag = im; }
                else if (value.PhaseNumber == 2) { I2real = re; I2imag = im; }
                else if (value.PhaseNumber == 3) { I3real = re; I3imag = im; }
            }
        }
    }
}
