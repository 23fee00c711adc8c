/*
 * Carries a version string and a free-text info string about the message server.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [ProtoContract, ProtoInterProc(21)]
    public class MessageServerInfoDTO
        : IInterProcMessage
    {
        [ProtoMember(1)]
        public string Version { get; set; }
        [ProtoMember(2)]
        public string Info { get; set; }
    }
}
