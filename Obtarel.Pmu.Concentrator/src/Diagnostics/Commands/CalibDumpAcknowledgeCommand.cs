/*
 * ASCII command with the text CALACK, which CalibDumpPersister sends after a calibration file has
 * been written.
 */
using Obtarel.Connections.Commands;

namespace Obtarel.Pmu.Concentrator.Diagnostics.Commands
{
    internal class CalibDumpAcknowledgeCommand : AsciiCommand
    {
        protected override string GetCommandTextImpl() => "CALACK";
    }
}
