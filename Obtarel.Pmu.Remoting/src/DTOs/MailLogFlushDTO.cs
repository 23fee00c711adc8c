/*
 * Requests a flush of the mail log, using "User request" as the default reason.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [ProtoContract]
    [ProtoInterProc ( 18 )]
    public class MailLogFlushDTO : IInterProcMessage
    {
        public MailLogFlushDTO() { Reason = "User request"; }
        [ProtoMember(1)]
        public string Reason { get; set; }
    }
}
