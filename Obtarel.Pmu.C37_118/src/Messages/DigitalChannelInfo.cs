using System;
using System.Linq;
using ProtoBuf;

namespace Obtarel.Pmu.C37_118.Messages
{
    /// <summary>
    ///     Describes a digital channel as defined by channel id C array in <see cref="ConfigurationFrame" />.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllFields)]
    public class DigitalChannelInfo
    {
        private readonly string[] _channelNames;
        /// <summary>
        ///     An array of channel names. Unused bits are empty. No 2 bits can have same name.
        ///     Set TO MAX 16 chars if string, "fill with nulls to be 16 bytes in length".
        ///     Documentation is strict about 16char maximum, most PMUs only send 15!
        /// </summary>
        public string[] ChannelNames
        {
            get { return _channelNames; }
        }

        /// <summary>
        ///     Bitfield indicating which bits are used or unused in transmitted DataFrame
        /// </summary>
        public UInt16 UsedChannelBits { get; set; }

        /// <summary>
        ///     Describes what to assume state of individual bits is, if appropriate name is not there.
        /// </summary>
        public ushort DefaultBitState { get; set; }

        public DigitalChannelInfo(System.Collections.Generic.IEnumerable<string> names, ushort usedChannels, ushort defaultValues)
        {
            _channelNames = names.ToArray();
            if (_channelNames.Length != 16)
                throw new ArgumentException("Digital channel must contain exactly 16 channel names","names");

            UsedChannelBits = usedChannels;
            DefaultBitState = defaultValues;
        }

        public DigitalChannelInfo()
        {
            _channelNames = new string[16];
        }
    }
}
