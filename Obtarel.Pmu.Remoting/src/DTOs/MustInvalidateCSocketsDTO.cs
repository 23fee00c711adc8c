/*
 * Has no fields, so the message's type is its entire content.
 */
using ProtoBuf;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [ProtoContract]
    [ProtoInterProc(53)]
    // ReSharper disable once InconsistentNaming
    public class MustInvalidateCSocketsDTO : IInterProcMessage
    {}
}
