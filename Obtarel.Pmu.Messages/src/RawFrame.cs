using System;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Serialization;
using Obtarel.Pmu.Entities;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Messages
{
    /// <summary>
    /// <c>RawFrame</c> stores a decoded frame of raw measurements recorded within 
    /// the data block, along with native meta-data. 
    /// 
    /// Note: Because decoding messages is an expensive operation, this class does not validate any 
    /// of the received data. The PMU ID & Offset can be used to identify a decoded data frame.
    /// 
    /// You should <c>Clone</c> an instance to isolate it from the network thread.
    /// </summary>
    [CLSCompliant(false)]
    public class RawFrame : IRawFrame
    {
        public int PmuId { get; set; }
        public int TicksOffset { get; set; }
        public IConfigFrame ConfigFrame { get; set; }

        public int GridFrequency { get; set; }
        public int NativeFlags { get; set; }

        public IList<VectorValue> Vectors { get; private set; }
        public IList<ScalarValue> Scalars { get; private set; }
        public IList<DigitalChannel64x> Digitals { get; private set; }

        /// <summary>
        /// Protected setter so the raw flags change only through ExtendedInfo or a subclass.
        /// </summary>
        public long ExtendedFlags0 { get; protected set; }

        /// <summary>
        /// Derived from ExtendedFlags0 on each access, so it is not serialized separately.
        /// </summary>
        [XmlIgnore]
        public ExtendedPhasorInfo ExtendedInfo
        {
            get { return ExtendedPhasorInfo.FromExtendedFlags(ExtendedFlags0); }
            set { ExtendedFlags0 = ExtendedPhasorInfo.ToExtendedFlags(value); }
        }

        public RawFrame()
        {
            Vectors = new List<VectorValue>(8);
            Scalars = new List<ScalarValue>(1);
            Digitals = new List<DigitalChannel64x>(1);
        }

        /// <summary>
        /// Shallow copy: the clone shares the Vectors, Scalars and Digitals lists and the
        /// ConfigFrame with the source, so changes to list contents show through both.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        public override string ToString()
        {
            return (@"DataFrame: " + Environment.NewLine +
                   "   Id={0}," +
                   "   Offset={1}").FormatWith(PmuId, TicksOffset);
        }   
    }

    public static class IRawFrameExt
    {
        [CLSCompliant(false)]
        public static string RenderMeasurements(this IRawFrame frame)
        {
            // A null frame renders as an empty string instead of throwing.
            if (frame == null) return "";

            var builder = new System.Text.StringBuilder();

            foreach (var vector in frame.Vectors)
            {
                builder.Append(ValueDefinition.GetSymbol(vector.Quantity));
                builder.Append(vector.PhaseNumber);
                builder.Append("=");
                // Invariant culture keeps the decimal point the same on every locale, for example
                // 230.4.
                builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0}", vector.Amplitude);
                builder.Append(", ");
            }

            foreach (var scalar in frame.Scalars)
            {
                builder.Append(ValueDefinition.GetSymbol(scalar.Quantity));
                builder.Append("=");
                builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0:0.000}", scalar.Value);
                builder.Append(", ");
            }

            builder.AppendFormat("Grid freq: {0}, ", frame.GridFrequency);
            // Flags are printed as at least four hex digits, for example 0x0012.
            builder.AppendFormat("Native flags: 0x{0:X4}", frame.NativeFlags);
            return builder.ToString();
        }
    }
}
