/*
 * Builds the ASCII DOUT command: the text DOUT, the change counter as two hex digits and one
 * character per switch, followed by a CRC-CCITT added by AppendCrcCCITT. Like the binary form, it
 * asks not to be queued when any switch has a definite state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Connections.Commands;
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.Watchdog;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.Digitals.Commands
{
    public class DigitalOutputChangeCommand : AsciiCommand
    {
        private static char[] InitSwitchStates()
        {
            return new []{ 'X', '0', '1'};
        }

        /// <summary>
        /// Four default-valued states. The counter-only constructor passes this shared array on,
        /// and the command keeps it without copying.
        /// </summary>
        public static readonly SwitchState[] NoChange = new SwitchState[4];


        private readonly byte _counter;
        private readonly SwitchState[] _switches;
        /// <summary>
        /// Maps a SwitchState's numeric value, used as the index, to X, 0 or 1.
        /// </summary>
        private static readonly char[] _switchToChar = InitSwitchStates();

        public bool NoDelay { get; set; }

        public DigitalOutputChangeCommand(byte changeCounter) : this(NoChange, changeCounter)
        {}

        public DigitalOutputChangeCommand(SwitchState[] switches, byte changeCounter)
        {
            switches.ThrowIfNull("switches");
            _switches = switches;
            _counter = changeCounter;
            NoDelay = switches.Any(s => s != SwitchState.Undefined);
        }

        /// <summary>
        /// Produces only the switch characters, without the prefix, counter or CRC.
        /// </summary>
        public static string GetSwitchString(SwitchState[] switches)
        {
            using (var buffer = StringBuilderPool.GetPooledObject("GetSwitchString", switches.Length))
            {
                var sb = buffer.Object;
                for (var i = 0; i < switches.Length; i++)
                {
                    sb.Append(_switchToChar[(int)switches[i]]);    
                }
                return sb.ToString();
            }
        }

        protected override string GetCommandTextImpl()
        {
            using(var buffer = StringBuilderPool.GetPooledObject("GetCommandTextImpl", 64))
            {
                var sb = buffer.Object;
                sb.Append("DOUT");
                // For example, counter 10 with switch values 2, 1, 0, 2 gives DOUT0A10X1 before
                // the CRC is appended.
                sb.AppendFormat("{0:X2}", _counter);
                for (var i = 0; i < _switches.Length; i ++)
                {
                    sb.Append(_switchToChar[(int)_switches[i]]);
                }

                return sb.ToString().AppendCrcCCITT();
            }
        }


        public override IEnumerable<IPortCommandOption> Options
        {
            get
            {
                if (NoDelay)
                {
                    yield return CommandOptions.NoQueueing;
                }
            }
        }
    }
}
