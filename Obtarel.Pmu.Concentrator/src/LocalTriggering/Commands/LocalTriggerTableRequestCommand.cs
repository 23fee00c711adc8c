/*
 * Builds the fixed ASCII request EVCONF??, which asks the device to send its local trigger table.
 */
using Obtarel.Pmu.Parsing.ObtarelPacketStructs;
using Obtarel.Connections.Commands;

namespace Obtarel.Pmu.Concentrator.LocalTriggering.Commands
{
    class LocalTriggerTableRequestCommand : AsciiCommand
    {
        protected override string GetCommandTextImpl()
        {
            return "EVCONF??";
        }
    }
}
