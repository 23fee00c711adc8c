/*
 * Sends a block of text to one of a device's printers over a port. The constructor stores the
 * printer id and the text. GetResultAsyncInternal receives the port and device info, rejects
 * devices that lack the upload capability, then lets a PrintoutSender do the transfer.
 */
using System;
using System.Threading.Tasks;
using Obtarel.Async;
using Obtarel.Connections.PortProviders;
using Obtarel.Connections.Ports;
using Obtarel.Weld.Communication.Messages;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Communication.Procedures
{
    public class PrintoutTransferProcedure : AsyncProcedureBase<PrintoutTransferMessage>
    {
        private readonly int _printerId;
        private readonly string _text;

        public PrintoutTransferProcedure(IPortProvider portProvider, int printerId, string text)
            : base(portProvider)
        {
            _printerId = printerId;
            _text = text;
        }

        protected override async Task<ProcedureResult<PrintoutTransferMessage>> GetResultAsyncInternal(
            Action<IStateInfo> stateChangeListener, INotifyPort port, DeviceInfo deviceInfo)
        {
            // The capability check runs before anything is written to the port. Unsupported
            // firmware returns an Error result with a null value and an error that names the
            // device, port and procedure.
            if (!CapabilitiesFactory.CreateFor(deviceInfo).Comm_SupportsUploadingModifiedPrintoutRecords)
            {
                return new ProcedureResult<PrintoutTransferMessage>(PRType.Error, null, new ProcedureError()
                {
                    DeviceInfo = deviceInfo,
                    PortInfo = port.ToString(),
                    ProcedureName = nameof(PrintoutTransferProcedure),
                    ShortMessage = "This procedure is not supported by your device. Please update your device's firmware to the latest version in order to use this functionality."
                });
            }

            // The using block disposes the sender on every way out: the early canceled return, and
            // after the awaited result comes back.
            using (var sender = new PrintoutSender(port, _printerId, _text))
            {
                // Cancellation is checked after the sender is created but before it starts, so a
                // canceled run sends nothing and returns a null value.
                if (ShouldCancel(sender))
                    return new ProcedureResult<PrintoutTransferMessage>(PRType.Canceled, null);

                // The sender's result is returned as it is, with no wrapping.
                return await sender.GetResultAsync(stateChangeListener);
            }
        }
    }
}
