/*
 * Wraps the text of a trap report, which DiagnosticDumper logs and may forward by SMS.
 */
namespace Obtarel.Pmu.Concentrator.Diagnostics.Messages
{
    internal class TrapMsg
    {
        public string Message { get; }

        public TrapMsg(string msg)
        {
            Message = msg;
        }
    }
}
