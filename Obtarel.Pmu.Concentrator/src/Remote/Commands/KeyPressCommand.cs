/*
 * Builds the key-press command text from a KeyInfo: "KEY", then the screen code as X2 hex and the
 * key code as X4 hex, then passes it through AppendCrcCCITT; screen 0x05 with key 0x0012 gives
 * KEY050012 at that point.
 */
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.Remote.Messages;
using Obtarel.Connections.Commands;
using Obtarel.Connections.Ports;

namespace Obtarel.Pmu.Concentrator.Remote.Commands
{
    public class KeyPressCommand : AsciiCommand
    {
        public KeyPressCommand(KeyInfo keyInfo)
        {
            _keyInfo = keyInfo;
        }
        
        protected override string GetCommandTextImpl()
        {
            return "KEY{0:X2}{1:X4}".FormatWith(_keyInfo.ScreenCode, _keyInfo.KeyCode).AppendCrcCCITT();
        }

        private readonly KeyInfo _keyInfo;
    }
}
