/*
 * Protobuf interprocess message, tagged with ProtoInterProc id 4, that carries a list of
 * StatusData; the list is never replaced, and the second constructor copies the given statuses
 * into it.
 */
using System;
using System.Collections.Generic;
using Obtarel.Pmu.Remoting.DTOs;

namespace Obtarel.Pmu.Remoting
{
    [Serializable]
    [ProtoBuf.ProtoContract]
    [ProtoInterProc(4)]
    public class RealTimeState : IInterProcMessage
    {
        [ProtoBuf.ProtoMember(1)]
        public System.Collections.Generic.List<StatusData> Statuses => _statuses;
        readonly System.Collections.Generic.List<StatusData> _statuses = new System.Collections.Generic.List<StatusData>();

        public RealTimeState()
        {
        }

        public RealTimeState(IEnumerable<StatusData> statuses)
        {
            _statuses.AddRange(statuses);
        }
    }
}
