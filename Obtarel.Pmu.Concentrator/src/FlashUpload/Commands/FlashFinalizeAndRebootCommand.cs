/*
 * Sends the fixed ASCII text "FWPROG" through the AsciiCommand base. Its only option lets the port
 * send it while a flash upload is running.
 */
using System.Collections.Generic;
using Obtarel.Connections.Commands;
using Obtarel.Pmu.Concentrator.Watchdog;

namespace Obtarel.Pmu.Concentrator.FlashUpload.Commands
{
    class FlashFinalizeAndRebootCommand : AsciiCommand
    {
        protected override string GetCommandTextImpl()
        {
            return "FWPROG";
        }

        public override IEnumerable<IPortCommandOption> Options
        {
            get
            {
                yield return CommandOptions.CanSendDuringFlashUpload;
            }
        }
    }
}
