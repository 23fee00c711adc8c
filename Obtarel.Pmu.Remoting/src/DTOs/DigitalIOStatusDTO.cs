/*
 * Carries the state of a device's digital inputs and outputs as strings with one character per
 * channel, built by CreateFrom from switch-state sequences.
 */
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [ProtoContract, ProtoInterProc(15)]
    // ReSharper disable once InconsistentNaming
    public class DigitalIOStatusDTO : IInterProcMessage
    {
        [ProtoMember(1)]
        public int DeviceId { get; set; }
        [ProtoMember(2)]
        public long TimeReceivedUTC { get; set; }
        [ProtoMember(3)]
        public long? CmdCounter { get; set; }
        [ProtoMember(4)]
        public string Inputs { get; set; }
        [ProtoMember(5)]
        public string Outputs { get; set; }

        public DigitalIOStatusDTO()
        {
            CmdCounter = null;
        }

        /// <summary>
        /// Closed maps to '0' and any other state to '1', keeping input order: Closed, Open, Closed
        /// becomes 010. DeviceId, TimeReceivedUTC and CmdCounter are left at their defaults for the
        /// caller to set.
        /// </summary>
        public static DigitalIOStatusDTO CreateFrom(IEnumerable<SwitchState> inputs, IEnumerable<SwitchState> outputs)
        {
            return new DigitalIOStatusDTO
            {
                Inputs = inputs.Select(s => s == SwitchState.Closed ? '0' : '1').StringConcat(),
                Outputs = outputs.Select(s => s == SwitchState.Closed ? '0' : '1').StringConcat()
            };
        }

    }
}
