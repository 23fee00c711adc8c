/*
 * Requests device information by sending the configured device-info cookie as the wrapped ASCII
 * body.
 */
using Obtarel.Connections.Commands;

namespace Obtarel.Weld.Communication.Commands
{
    public class DeviceInfoRequestCommand : AsciiCommandWrapper
    {
        protected override string GetActualMessage()
        {
            return Config.DeviceInfoCookie;
        }
    }
}
