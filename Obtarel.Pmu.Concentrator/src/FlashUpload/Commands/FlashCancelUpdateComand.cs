/*
 * Sends the fixed ASCII text "FWSTOP" through the AsciiCommand base. Its only option lets it go
 * out while a flash upload is in progress.
 */
using System.Collections.Generic;
using Obtarel.Connections.Commands;
using Obtarel.Pmu.Concentrator.Watchdog;

namespace Obtarel.Pmu.Concentrator.FlashUpload.Commands
{
    public class FlashCancelUpdateComand : AsciiCommand
    {
        protected override string GetCommandTextImpl()
        {
            return "FWSTOP";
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
