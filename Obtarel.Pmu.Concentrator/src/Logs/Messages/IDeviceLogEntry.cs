/*
 * A log message from a device with its logger id, flags and optional number; ReceivedMoreThanOnce
 * is settable so repeats can be marked.
 */
namespace Obtarel.Pmu.Concentrator.Logs.Messages
{
    public interface IDeviceLogEntry
    {
        int LoggerId { get; }
        int Flags { get; }
        string Message { get; }
        int? MessageNumber { get; }
        bool ReceivedMoreThanOnce { get; set; }
    }
}
