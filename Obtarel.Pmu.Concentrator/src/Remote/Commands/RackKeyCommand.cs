/*
 * Sends a rack key as the ASCII text KBD: followed by the key code in four hex digits, with no
 * options and the port argument unused.
 */
using System.Collections.Generic;
using Obtarel.Connections.Commands;
using Obtarel.Connections.Ports;

namespace Obtarel.Pmu.Concentrator.Remote.Commands
{
    public class RackKeyCommand : IPortCommand
    {
        public RackKeyCommand(int keyCode)
        {
            // Only the low 16 bits are kept, so 0x12345 becomes 0x2345 and is sent as KBD:2345.
            _keyCode = ((ushort)keyCode);
        }

        public IEnumerable<IPortCommandOption> Options
        {
            get { yield break; }
        }

        public byte[] GetBytes(IPort port)
        {
            return $"KBD:{_keyCode:X4}".ToAsciiArray();
        }

        public override string ToString()
        {
            return $"RackKeyCommand:0x{_keyCode:X4}";
        }

        private readonly ushort _keyCode;
    }
}
