/*
 * Sends the ASCII request "GPSINF?", which asks a device for the GPS info message read by the
 * GPSINF parsers.
 */
using Obtarel.Connections.Commands;
using Obtarel.Conversion;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Concentrator.GpsLocationTracking.Commands
{
    internal class GpsStatusRequestCommand : AsciiCommand
    {
        protected override string GetCommandTextImpl()
        {
            return "GPSINF?";
        }
    }
}
