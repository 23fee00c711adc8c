/*
 * Sends text lines to one of four printers. The transfer is a start command, then one command per
 * line numbered from 1, then a finish command that carries a CCITT CRC of all the line text. Each
 * of these is acknowledged through the sequential transfer base.
 */
using Obtarel.Async;
using Obtarel.Checksums;
using Obtarel.Threading;
using Obtarel.Weld.Communication.Commands;
using Obtarel.Weld.Communication.Messages;
using System;
using System.Collections.Generic;
using System.Text;

namespace Obtarel.Weld.Communication.StateMachines
{
    internal class PrintoutTransferFSM : MultipleTransferFSM<
        PrintoutTransferCommand, PrintoutTransferMessage, PrintoutTransferMessage>
    {
        private readonly string[] _lines;
        private readonly int _printerId;

        public PrintoutTransferFSM(int printerId, string[] textLines, int timeoutMs) : base(timeoutMs)
        {
            _lines = textLines;
            _printerId = printerId;
            // Values outside 1 to 4 throw before any command is built.
            if (_printerId < 1 || _printerId > 4)
                throw new ArgumentOutOfRangeException("Printer ID must be between 1 and 4");
        }

        protected override IEnumerable<PrintoutTransferCommand> GetCommands()
        {
            // For example, printer 3 is sent as 2.
            int id = _printerId - 1; // we count printers from 1 to 4

            yield return new StartPrintoutTransferCommand(id);

            var crc = new CrcCCITT();

            for (int i = 0; i < _lines.Length; i++)
            {
                yield return new PrintoutTransferCommand(id, i + 1, _lines[i]);
                // The iterator resumes only after the base accepted the line, so the CRC covers
                // the ASCII bytes of every line in order with no separators; non-ASCII characters
                // are encoded as '?'.
                crc.Update(Encoding.ASCII.GetBytes(_lines[i]));
            }

            yield return new FinishPrintoutTransferCommand(id, crc.Value);
        }

        protected override bool ResponseMatchesSentCommand(PrintoutTransferCommand command, PrintoutTransferMessage response)
        {
            return command.BlockNumber == response.BlockId && command.PrinterNumber == response.PrinterId && response.IsSuccess;
        }

        protected override ProcedureResult<PrintoutTransferMessage> GetFinalResult(bool success, PrintoutTransferCommand lastCommand, ResultWrapper<PrintoutTransferMessage> lastResponse)
        {
            // A failed transfer reports the outcome of the last response; on success, the
            // acknowledgment of the finish command is returned.
            if (!success)
                return ProcedureResult.FromResultWrapper(lastResponse);

            // transfer completed... do a custom action...
            return ProcedureResult.Create(PRType.Success, lastResponse.Value);
        }
    }
}
