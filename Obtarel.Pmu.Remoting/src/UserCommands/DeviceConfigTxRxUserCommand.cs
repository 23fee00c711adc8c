/*
 * Command with id 28 describing one PMU's device configuration transfer, with progress, status
 * text, reason and an error flag that ToString sums up. The parameterless constructor lets
 * protobuf-net and the Activator round trip in SerializationConfiguration create it.
 */
using System;
using ProtoBuf;
using Obtarel.Core;
using Obtarel.Pmu.C37_118;
using Obtarel.Pmu.Remoting.DTOs;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 28 )]
    public class DeviceConfigTxRxUserCommand : ICallbackUserCommand
    {
        [ProtoMember( 1)]
        public int PmuId { get; set; }
        [ProtoMember( 2 )]
        public DeviceCfgCommandType Type { get; set; }
        [ProtoMember(3)]
        public DeviceConfig Config { get; set; }

        [ProtoMember( 4 )]
        public double Progress { get; set; }
        [ProtoMember( 5 )]
        public string Status { get; set; }
        [ProtoMember( 6 )]
        public string Reason { get; set; }
        [ProtoMember( 7 )]
        public bool IsError { get; set; }

        public DeviceConfigTxRxUserCommand( string reason, int pmuId, DeviceCfgCommandType type)
        {
            Reason = reason;
            PmuId = pmuId;
            Type = type;
        }

        public DeviceConfigTxRxUserCommand()
        {
        }

        public override string ToString()
        {
            // Progress is printed with one decimal, so 0.456 shows as 0.5. The text ': ERROR!' is
            // appended only when IsError is set.
            string str = $"DeviceConfigTxRxUserCommand ({Reason}): Pmu#{PmuId} Type={Type}, Progress={Progress:0.0}, Status={Status}";
            if (IsError)
            {
                str += ": ERROR!";
            }
            return str;
        }
    }
}
