/*
 * Value equality for Measurement samples, with null handled as in the other comparers. Two samples
 * match when all sixteen real and imaginary voltage and current parts and the frequency are equal.
 * The hash reads only five of those fields, so equal samples still share a hash.
 */
using System.Collections;
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities.Comparers
{
    public class MeasurementEqualityComparer : IEqualityComparer<Measurement>, IEqualityComparer
    {
        private static readonly MeasurementEqualityComparer _instance = new MeasurementEqualityComparer();
        public static MeasurementEqualityComparer Instance => _instance;

        public bool Equals(Measurement x, Measurement y)
        {
            if (x == null)
            {
                return y == null;
            }

            if (y == null)
            {
                return false;
            }

            // Every part is compared with exact ==, so values that differ only by rounding are
            // unequal.
            return x.U1real == y.U1real &&
                   x.U1imag == y.U1imag &&
                   x.U2real == y.U2real &&
                   x.U2imag == y.U2imag &&
                   x.U3real == y.U3real &&
                   x.U3imag == y.U3imag &&
                   x.UNreal == y.UNreal &&
                   x.UNimag == y.UNimag &&
                   x.I1real == y.I1real &&
                   x.I1imag == y.I1imag &&
                   x.I2real == y.I2real &&
                   x.I2imag == y.I2imag &&
                   x.I3real == y.I3real &&
                   x.I3imag == y.I3imag &&
                   x.INreal == y.INreal &&
                   x.INimag == y.INimag &&
                   x.Freq == y.Freq;
        }

        public int GetHashCode(Measurement obj)
        {
            // Each field is cast to int before mixing, so only its whole-number part feeds the
            // hash. For example, Freq 50.2 and 50.9 both add 50, which puts such samples in one
            // bucket.
            return (((((7*31) + (int) obj.U1imag)*31 + (int) obj.U3imag)*31 + (int) obj.I1real)*31 + (int) obj.I3real)*31 +
                   (int) obj.Freq;
        }

        public bool Equals(object x, object y)
        {
            return Equals(x as Measurement, y as Measurement);
        }

        public int GetHashCode(object obj)
        {
            return GetHashCode(obj as Measurement);
        }
    }
}
