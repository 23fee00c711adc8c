/*
 * Sends printout text to a printer in steps. A start message uses block 0 and empty text, data
 * blocks are numbered from 1, and a finish message uses block 0xFFFF and carries a CRC as four hex
 * digits. Each body is "CPRT", then the block as four hex digits, then the printer as two hex
 * digits, then the text.
 */
using Obtarel.Collections;
using Obtarel.Connections.Ports;
using Obtarel.Extensions;
using Obtarel.Connections.Commands;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Communication.Commands
{
    internal class PrintoutTransferCommand : AsciiCommandWrapper
    {
        private readonly int _printerNumber;
        private readonly int _blockNumber;
        private readonly string _text;
        public int PrinterNumber { get { return _printerNumber; } }
        public int BlockNumber { get { return _blockNumber; } }
        public string Text { get { return _text; } }

        public PrintoutTransferCommand(int printerNumber, int blockNumber, string text)
        {
            this._printerNumber = printerNumber;
            this._blockNumber = blockNumber;
            // A null text is stored as an empty string.
            this._text = text ?? "";
        }

        protected override string GetActualMessage()
        {
            // Printer 1, block 2 and text "AB" give "CPRT000201AB".
            return "CPRT" + _blockNumber.ToString("X4") + _printerNumber.ToString("X2") + _text;
        }
    }

    internal class StartPrintoutTransferCommand : PrintoutTransferCommand
    {
        public StartPrintoutTransferCommand(int printerId) : base(printerId, 0, "") {}
    }
    
    internal class FinishPrintoutTransferCommand : PrintoutTransferCommand
    {
        public FinishPrintoutTransferCommand(int printerId, ushort crc) : base(printerId, 0xffff, crc.ToString("X4")){}
    }

    internal class BlockPrintoutTransferCommand : PrintoutTransferCommand
    {
        /// <summary>
        /// The caller's block index 0 becomes wire block 1, which keeps 0 free for the start
        /// message.
        /// </summary>
        public BlockPrintoutTransferCommand(int printerId, int blockId, string data) :base(printerId, blockId + 1, data){}
    }
}
