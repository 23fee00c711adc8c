/*
 * Represents one Prony mode by magnitude, phase, sigma and frequency, with derived angular
 * frequency, a damping ratio in percent and the Magnitude/Freq ratio. Data contract serialization
 * sees only AsArray, which packs the four values as little-endian floats, so the values lose
 * double precision on a round trip.
 */
using System.Runtime.Serialization;

namespace Obtarel.Pmu.Entities
{
    [DataContract]
    public class PronyMode 
    {
        private static readonly PronyMode _dummy = new PronyMode(0,0,0,0);
        public static PronyMode Dummy { get => _dummy; }

        private static readonly PronyMode _nan = new PronyMode(double.NaN,double.NaN,double.NaN,double.NaN);
        public static PronyMode NaN { get => _nan; }

        public double Magnitude;
        public double Phase;
        public double Sigma;
        public double Freq;

        /// <summary>
        /// Set by the value constructor or by a valid write to AsArray; it is false after the
        /// parameterless constructor, and AsArray then reads as null.
        /// </summary>
        private bool _hasData;

        [DataMember(Order = 1)]
        public byte[] AsArray
        {
            get
            {
                if(!_hasData)
                {
                    return null;
                }
                // Four 4-byte floats fill 16 bytes, with Magnitude at offset 0, Phase at 4, Sigma
                // at 8 and Freq at 12, the same offsets the setter reads.
                var list = new System.Collections.Generic.List<byte>(16);

                Obtarel.Conversion.LittleEndian.AppendBytes((float)(this.Magnitude), list);
                Obtarel.Conversion.LittleEndian.AppendBytes((float)(this.Phase), list);
                Obtarel.Conversion.LittleEndian.AppendBytes((float)(this.Sigma), list);
                Obtarel.Conversion.LittleEndian.AppendBytes((float)(this.Freq), list);

                return list.ToArray();
            }

            set
            {
                // Any input other than exactly 16 bytes is ignored and leaves the fields and
                // _hasData unchanged.
                if(value==null || value.Length!=16)
                {
                    return;
                }

                _hasData = true;

                this.Magnitude = Obtarel.Conversion.LittleEndian.ToSingle(value, 0);
                this.Phase = Obtarel.Conversion.LittleEndian.ToSingle(value, 4);
                this.Sigma = Obtarel.Conversion.LittleEndian.ToSingle(value, 8);
                this.Freq = Obtarel.Conversion.LittleEndian.ToSingle(value, 12);
            }
        }

        public double Omega { get => Freq * 2 * System.Math.PI; }
        /// <summary>
        /// Damping ratio in percent; for example, Sigma −0.1 and Freq 0.5 give Omega ≈ 3.1416 and
        /// Zeta ≈ 0.1/3.1432·100 ≈ 3.18. When Sigma and Freq are both 0, as in Dummy, the result is
        /// NaN.
        /// </summary>
        public double Zeta { get => -Sigma / System.Math.Sqrt(Sigma*Sigma + Omega*Omega) * 100; }
        /// <summary>
        /// With Freq 0 the double division yields an infinity, or NaN when Magnitude is also 0.
        /// </summary>
        public double Energy { get => this.Magnitude / this.Freq; }

        [System.Obsolete("Used for serialization only")]
        public PronyMode() { }

        public PronyMode(double mag, double phase, double sigma, double freq)
        {
            this._hasData = true;
            this.Magnitude = mag;
            this.Phase = phase;
            this.Sigma = sigma;
            this.Freq = freq;
        }

        public override string ToString()
        {
            // Only Freq is tested for NaN, so the NaN instance prints Mode: NaN.
            if(Obtarel.Extensions.DoubleExt.IsNaN(this.Freq))
            {
                return string.Format("Mode: NaN");
            }
            return string.Format("Mode FREQ={0:0.00}Hz | Amp:{1:0.000},Phi={2:0.000},Sig={3:0.000},Z={4:0.00}%", this.Freq, this.Magnitude, this.Phase, this.Sigma, this.Zeta);
        }
    }
}
