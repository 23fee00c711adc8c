/*
 * Inter-process message (code 10) that bundles the status of every C37.118 output channel in a
 * single list.
 */
using ProtoBuf;
using System.Collections.Generic;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [ProtoContract]
    [ProtoInterProc(10)]
    public class C37118OutputStatusesDTO : IInterProcMessage
    {
        /// <summary>
        /// Readonly and pre-created because Channels has no setter; decoding appends into this
        /// instance, so it is never null.
        /// </summary>
        private readonly List<C37118OutputChannelsStatusDTO> _channels = new List<C37118OutputChannelsStatusDTO>();

        [ProtoMember(1)]
        public List<C37118OutputChannelsStatusDTO> Channels
        {
            get { return _channels; }
        }
    }
}
