using ProtoBuf;

namespace Obtarel.Pmu.C37_118.Messages
{
    /// <summary>
    ///     Describes an analog channel as defined by channel id C array in <see cref="ConfigurationFrame" />.
    /// </summary>
    [ProtoContract]
    public class AnalogChannelInfo : ChannelInfo
    {
        [ProtoMember(2)]
        public AnalogChannelType Type { get; set; }

        /// <summary>
        ///     Only applies if <see cref="Type" /> is set to <see cref="AnalogChannelType.UserDefined" />
        /// </summary>
        [ProtoMember(3)]
        public int UserChannelTypeCode { get; set; }

        /// <summary>
        ///     Scaling factor used to properly transmit analog data as an signed 16-bit word.
        ///     data[analog_id] = int[channel_id] * S[channel_id]
        /// </summary>
        [ProtoMember(4)]
        public decimal ScalingFactor { get; set; }

        /// <summary>
        ///     Offset added to data of channel with id = channel_id as defined by analog.
        ///     data[analog_id] = int[channel_id] * S + offset
        /// </summary>
        [ProtoMember(5)]
        public decimal DcOffset { get; set; }
    }
}
