/*
 * Holds one measurement and defines equality by timestamp, nanosecond offset, channel and value,
 * so samples can be compared or hashed, while SetDeviceId tags a sample fluently.
 */
using System;

namespace Obtarel.Pmu.Entities
{
    public class Sample : IEquatable<Sample>
    {
        public int UnixTimestamp { get; set; }

        public int OffsetNs { get; set; }

        public byte ChannelId { get; set; }

        public float Value { get; set; }

        /// <summary>
        /// Converts only the whole-second timestamp, so OffsetNs is dropped from the result.
        /// </summary>
        public DateTime BaseTimeRoundedToSecond
        {
            get
            {
                return UnixTimeTag.UnixTimeToDateTimeUTC((uint)this.UnixTimestamp);
            }
        }

        public int DeviceId { get; set; }

        /// <summary>
        /// Returns the same instance so the call can be chained after construction.
        /// </summary>
        public Sample SetDeviceId(int pmuId)
        {
            this.DeviceId = pmuId;
            return this;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as Sample);
        }

        /// <summary>
        /// DeviceId is not compared, so identical readings from two devices are equal; Value uses
        /// exact float comparison, so a NaN value equals only the same instance.
        /// </summary>
        public bool Equals(Sample other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            return
                this.UnixTimestamp == other.UnixTimestamp &&
                this.OffsetNs == other.OffsetNs &&
                this.ChannelId == other.ChannelId &&
                this.Value == other.Value;
        }

        /// <summary>
        /// Leaves out Value, which equal samples always share, so hashes stay consistent with
        /// Equals; unchecked lets the multiplication wrap instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            return (((unchecked((17 * 31) + UnixTimestamp.GetHashCode())
                                * 31) + OffsetNs.GetHashCode())
                                * 31) + ChannelId.GetHashCode();
        }

        /// <summary>
        /// Lists the voltage entries and then the current entries, each with indices 1, 2, 3 and
        /// then 0.
        /// </summary>
        static readonly ChannelInfo[] _channelDefs = new ChannelInfo[]
        {
                new ChannelInfo(QuantityType.Voltage, 1, AnalysisProperty.Undefined),
                new ChannelInfo(QuantityType.Voltage, 2, AnalysisProperty.Undefined),
                new ChannelInfo(QuantityType.Voltage, 3, AnalysisProperty.Undefined),
                new ChannelInfo(QuantityType.Voltage, 0, AnalysisProperty.Undefined),

                new ChannelInfo(QuantityType.Current, 1, AnalysisProperty.Undefined),
                new ChannelInfo(QuantityType.Current, 2, AnalysisProperty.Undefined),
                new ChannelInfo(QuantityType.Current, 3, AnalysisProperty.Undefined),
                new ChannelInfo(QuantityType.Current, 0, AnalysisProperty.Undefined)
        };
    }
}
