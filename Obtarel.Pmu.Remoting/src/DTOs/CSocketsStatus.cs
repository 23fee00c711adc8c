/*
 * Inter-process message (code 55) reporting whether a process is running and the last settings id
 * it recorded.
 */
using System;
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [Serializable]
    [ProtoContract]
    [ProtoInterProc(55)]
    public class CSocketsStatus : IInterProcMessage
    {
        [ProtoMember(1)] public bool ProcessIsRunning { get; set; }
        [ProtoMember(2)] public int LastSettingsId { get; set; }
    }
}
