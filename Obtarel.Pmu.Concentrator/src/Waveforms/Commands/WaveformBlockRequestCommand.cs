using Obtarel.Connections.Commands;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Concentrator.Waveforms.Commands
{
    /// <summary>
    /// Asks the device for blocks of one recorded waveform, laid out like the harmonics request:
    /// "WAVINF", the waveform's message counter, the first and last block and the channel flags in
    /// hex, then the CRC. The device answers each block with a waveform block, or with "WN" and
    /// an error code. A block comes as "WB".
    /// </summary>
    internal class WaveformBlockRequestCommand : AsciiCommand
    {
        private readonly uint _messageCounter;
        private readonly ushort _fromBlock;
        private readonly ushort _toBlock;
        private readonly ushort _channels;

        public WaveformBlockRequestCommand(uint messageCounter, ushort fromBlock, ushort toBlock, ushort channels)
        {
            _messageCounter = messageCounter;
            _fromBlock = fromBlock;
            _toBlock = toBlock;
            _channels = channels;
        }

        protected override string GetCommandTextImpl()
        {
            return "WAVINF{0:X8}{1:X4}{2:X4}{3:X4}".FormatWith(_messageCounter, _fromBlock, _toBlock, _channels).AppendCrcCCITT();
        }

        public override string ToString()
        {
            return base.ToString() + " Counter: " + _messageCounter + ", blocks " + _fromBlock + "-" + _toBlock;
        }
    }
}
