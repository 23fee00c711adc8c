/*
 * ASCII command with the text PROFDUMP, which DiagnosticDumper sends to ask the device for
 * profiler statistics.
 */
using Obtarel.Connections.Commands;

namespace Obtarel.Pmu.Concentrator.Diagnostics.Commands
{
    internal class ProfDumpRequestCommand : AsciiCommand
    {
        protected override string GetCommandTextImpl() => "PROFDUMP";
    }
}
