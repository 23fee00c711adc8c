/*
 * Builds the ASCII request frames sent to the device for alarm-table work: reading the alarm list,
 * reading one entry, or acknowledging one. Each frame is the text ALARM, a one-letter verb, the
 * counter as four uppercase hex digits and a CRC added by AppendCrc, then converted to ASCII
 * bytes.
 */
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Connections.Commands;
using Obtarel.Connections.Ports;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Concentrator.AlarmTable.Commands
{
    internal enum PmuAlarmCommandType
    {
        GetList,
        GetEntry,
        Acknowledge,
    }

    internal class PmuAlarmTableCommand : IPortCommand
    {
        private readonly PmuAlarmCommandType _type;
        private readonly ushort _counter;

        public PmuAlarmTableCommand(PmuAlarmCommandType type, ushort counter = 0)
        {
            // A list request carries no entry number, so its counter is forced to zero whatever
            // the caller passed.
            if (type == PmuAlarmCommandType.GetList)
            {
                counter = 0;
            }
            _type = type;
            _counter = counter;
        }

        public IEnumerable<IPortCommandOption> Options
        {
            get { yield break; }
        }

        public byte[] GetBytes(IPort port)
        {
            using (var pool = StringBuilderPool.GetPooledObject256("GetBytes"))
            {
                var sb = pool.Object;
                sb.Append("ALARM");
                // GetList and GetEntry share the verb G and differ only in the counter: GetList
                // always sends 0000, while GetEntry with counter 26 sends 001A.
                if (_type == PmuAlarmCommandType.GetList || _type == PmuAlarmCommandType.GetEntry)
                {
                    sb.Append('G');
                }
                else
                {
                    sb.Append('A');
                }
                sb.AppendFormat("{0:X4}", _counter);
                sb.AppendCrc();
                return sb.ToString().ToAsciiArray();
            }
        }
    }
}
