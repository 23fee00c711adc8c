/*
 * Starts an update session with a device-specific ASCII command that may be sent while a flash
 * upload runs.
 */
using System.Collections.Generic;
using Obtarel.Connections.Commands;
using Obtarel.Pmu.Concentrator.Watchdog;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.FlashUpload.Commands
{
    class FlashStartUpdateComand : AsciiCommand
    {
        private readonly string _command;
        public FlashStartUpdateComand(FlashUploadDeviceType device)
        {
            // Only FlashUploadDeviceType.CmdI gets "FWUPDT"; every other device type gets "FWXMC".
            // The composite parser has matching "FWUPDT READY" and "FWXMC READY" replies.
            _command = device == FlashUploadDeviceType.CmdI ? "FWUPDT" : "FWXMC";
        }

        protected override string GetCommandTextImpl()
        {
            return _command;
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
