/*
 * Inter-process message (code 12) holding the input and output C37.118 configuration frames. Its
 * ProtoMember tags start at 2.
 */
using System;
using ProtoBuf;
using Obtarel.Pmu.C37_118.Messages;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [Serializable]
    [ProtoContract]
    [ProtoInterProc(12)]
    public class C37118StateDTO : IInterProcMessage
    {
        [ProtoMember(2)] public ConfigurationFrame InputConfigFrame { get; set; }
        [ProtoMember(3)] public ConfigurationFrame OutputConfigFrame { get; set; }
    }
}
