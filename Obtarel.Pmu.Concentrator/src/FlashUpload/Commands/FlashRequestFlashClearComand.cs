/*
 * Sends the fixed ASCII text "FWERASE" through the AsciiCommand base. Its single option permits
 * sending during a flash upload.
 */
using System.Collections.Generic;
using Obtarel.Connections.Commands;
using Obtarel.Pmu.Concentrator.Watchdog;

namespace Obtarel.Pmu.Concentrator.FlashUpload.Commands
{
    class FlashRequestFlashClearComand : AsciiCommand
    {
        protected override string GetCommandTextImpl()
        {
            return "FWERASE";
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
