/*
 * Describes one span of harmonics counters, from StartCounter to EndCounter, together with a
 * status code, as a serialisable message.
 */
using System;
using ProtoBuf;
using Obtarel.Collections;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [ProtoContract, ProtoInterProc(16)]
    // ReSharper disable once InconsistentNaming
    public class HarmonicsListRangeDTO : IInterProcMessage
    {
        [ProtoMember(1)]
        public UInt32 StartCounter { get; set; }
        [ProtoMember(2)]
        public UInt32 EndCounter { get; set; }
        [ProtoMember(3)]
        public int Status { get; set; }

        public HarmonicsListRangeDTO() { }
        
        /// <summary>
        /// Copies both ends of the range as given; the parameterless constructor above serves
        /// deserialisation.
        /// </summary>
        public HarmonicsListRangeDTO(Range<UInt32> range, int status)
        {
            StartCounter = range.Start;
            EndCounter = range.End;
            Status = status;
        }
    }
}
