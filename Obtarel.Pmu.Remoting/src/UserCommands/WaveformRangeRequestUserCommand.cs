/*
 * Command with id 26 that selects waveform blocks FromBlock to ToBlock for a channel bit mask,
 * with an optional timestamp and a flag for dumping native data.
 */
using System;
using ProtoBuf;
using Obtarel.Pmu.C37_118;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 26 )]
    public class WaveformRangeRequestUserCommand : IRemoteDeviceUserCommand
    {
        /// <summary>
        /// 0xFF sets the low eight mask bits, which covers all MaxNumberOfChannels channels.
        /// </summary>
        public const UInt16 AllChannels = 0xFF;
        public const UInt16 MaxNumberOfChannels = 8;

        [ProtoMember( 1 )]
        public UInt32 MessageCounter { get; set; }

        [ProtoMember( 2 )]
        public UInt16 FromBlock { get; set; }

        [ProtoMember( 3 )]
        public UInt16 ToBlock { get; set; }

        /// <summary>
        /// One bit per channel, where 1 indicates channel 1, 2 channel 2, 4 channel 3 and so on
        /// </summary>
        [ProtoMember( 4 )]
        public UInt16 RequestedChannels { get; set; }

        [ProtoMember( 5 )]
        public long? Timestamp { get; set; }

        [ProtoMember( 6 )]
        public bool DumpNativeData { get; set; }

        public override string ToString()
        {
            // The counter prints as eight hex digits and the mask as two: counter 26 with channels
            // 5 (channels 1 and 3) gives "Cnt:0000001A ... Channels:05".
            return "Cnt:{0:X8} StartBlk:{1} EndBlk:{2}, Channels:{3:X2}".FormatWith( MessageCounter, FromBlock, ToBlock, RequestedChannels );
        }
    }
}
