/*
 * Returns the packets found for one detailed request, echoing the request and flagging whether it
 * has completed.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [Serializable]
    [ProtoContract]
    [ProtoInterProc( 14 )]
    public class DetailedRequestResultsDTO : IInterProcMessage
    {
        /// <summary>
        /// The packet list is created once and filled in place, and it has no setter.
        /// </summary>
        private readonly List<MeasurementPacketDTO> _packets = new List<MeasurementPacketDTO>();

        [ProtoMember( 1 )]
        public DetailedRequestDTO RequestInfo { get; set; }

        [ProtoMember( 2 )]
        public bool IsCompleted { get; set; }

        [ProtoMember(3)]
        public List<MeasurementPacketDTO> Packets
        {
            get { return _packets; }
        }
    }
}
