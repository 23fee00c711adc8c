/*
 * Builds the binary DO frame that sets digital outputs. Each switch state is packed into two bits,
 * the packed bytes are followed by their bitwise complements, and a CRC-CCITT over everything
 * before it closes the frame. When any switch asks for a definite state, the command asks not to
 * be queued.
 */
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Connections.Commands;
using Obtarel.Connections.Ports;
using Obtarel.Conversion;
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.Watchdog;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.Digitals.Commands
{
    public class DigitalOutputChangeBinaryCommand : IPortCommand
    {
        private static byte[] InitSwitchFlags()
        {
            return new byte[] {0, 1, 2};
        }

        public static readonly SwitchState[] NoChange = new SwitchState[4];


        private readonly SwitchState[] _switches;

        /// <summary>
        /// Maps a SwitchState's numeric value, used directly as the index, to its two-bit code.
        /// </summary>
        private static readonly byte[] _switchToByteFlag = InitSwitchFlags();

        public bool NoDelay { get; set; }

        public DigitalOutputChangeBinaryCommand(SwitchState[] switches)
        {
            switches.ThrowIfNull("switches");
            _switches = switches;
            NoDelay = switches.Any(s => s != SwitchState.Undefined);
        }

        public byte[] GetBytes(IPort port)
        {
            var switchBytes = GetSwitchBytes(_switches);

            // For four switches there is one switch byte, so the total length is 2 + 2 + 2 + 2 = 8
            // bytes.
            var totalLen = 2 + 2 + 2*switchBytes.Length + 2;
            var bytes = new List<byte>(totalLen);
            bytes.Add((byte) 'D');         // Cookie
            bytes.Add((byte) 'O');


            LittleEndian.AppendBytes((ushort) totalLen, bytes); // length (16 bit)
                                                                // Data
            bytes.AddRange(switchBytes);
            for (var i = 0; i < switchBytes.Length; i++)
            {
                // Each switch byte is mirrored by its complement, for example 0x49 followed by
                // 0xB6.
                bytes.AddRange(new []{(byte) ~switchBytes[i]});
            }
            // At this point the list holds totalLen − 2 bytes, so the CRC covers the whole frame
            // except the CRC itself.
            LittleEndian.AppendBytes(Checksums.CrcCCITT.Calculate(bytes.AsIndexable(), 0, totalLen - 2), bytes);
            return bytes.ToArray();
        }

        public IEnumerable<IPortCommandOption> Options
        {
            get
            {
                if (NoDelay)
                {
                    yield return CommandOptions.NoQueueing;
                }
            }
        }

        public static byte[] GetSwitchBytes(SwitchState[] switches)
        {
            // The switch count must be a multiple of four. Each output byte holds four switches,
            // with switch i at bits 2·(i mod 4). For example, codes 1, 2, 0, 1 give 1 | 2<<2 |
            // 0<<4 | 1<<6 = 0x49.
            var bytes = new byte[switches.Length/4];
            for (var i = 0; i < switches.Length; i++)
            {
                var value = _switchToByteFlag[(int) switches[i]];
                bytes[i/4] |= (byte)(value << (2*(i%4)));
            }
            return bytes;
        }
    }
}
