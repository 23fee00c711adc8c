/*
 * A stoppable worker that raises WatchdogTimeout when its receive watch expires.
 */
using System;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.Watchdog
{
    public interface IReceiveWatchdog : IWorker, IStoppable
    {
        event EventHandler<TimeoutEventArgs> WatchdogTimeout;
    }
}
