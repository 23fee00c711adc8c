/*
 * Inter-process message (code 54) that carries settings as an opaque byte array, sent as-is,
 * paired with an integer SettingsId.
 */
using System;
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [Serializable]
    [ProtoContract]
    [ProtoInterProc(54)]
    public class CSocketsBinarySettings : IInterProcMessage
    {
        [ProtoMember(1)]
        public byte[] ProtobufData { get; set; }

        [ProtoMember(2)]
        public int SettingsId { get; set; }
    }
}
