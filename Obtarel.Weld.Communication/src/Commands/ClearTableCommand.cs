/*
 * Sends the configured clear-table cookie as the wrapped ASCII command body.
 */
using Obtarel.Connections.Commands;

namespace Obtarel.Weld.Communication.Commands
{
    public class ClearTableCommand : AsciiCommandWrapper
    {
        protected override string GetActualMessage()
        {
            return Config.ClearTableCookie;
        }
    }
}
