using Obtarel.Connections.Commands;

namespace Obtarel.Pmu.Concentrator.Watchdog
{
    /// <summary>
    /// Options a PMU command carries for the WatchdogCommandDispatcher; matched by reference.
    /// </summary>
    public static class CommandOptions
    {
        /// <summary>
        /// Sent at once, never queued for later.
        /// </summary>
        public static readonly IPortCommandOption NoQueueing = new SimplePortOption("NoQueueing");

        /// <summary>
        /// May be sent before the device functions are known.
        /// </summary>
        public static readonly IPortCommandOption CanSendBeforeFunctionalityKnown = new SimplePortOption("CanSendBeforeFunctionalityKnown");

        /// <summary>
        /// May be sent while a flash upload is running.
        /// </summary>
        public static readonly IPortCommandOption CanSendDuringFlashUpload = new SimplePortOption("CanSendDuringFlashUpload");
    }
}
