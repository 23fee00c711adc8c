using System;
using Obtarel.Collections;

namespace Obtarel.Pmu.Concentrator.PmuState.Messages
{
    /// <summary>
    /// Busy state and error counters reported by the device.
    /// </summary>
    public interface IBusyErrorStatus
    {
        /// <summary>
        /// Since disconnected compare this value to current time stamp what the device has.
        /// Should be smallish number (couple seconds).
        /// </summary>
        DateTime LastTimeBusyReceived { get; }

        /// <summary> This property is available if we're using new HelloV2 message </summary>
        IIndexable<CounterInfo> Counters { get; }
    }

    internal interface IBusyErrorStatusInternal : IBusyErrorStatus
    {
        new DateTime LastTimeBusyReceived { get; set; }
        /// <summary>
        /// Backing list behind the read-only Counters view.
        /// </summary>
        System.Collections.Generic.IList<CounterInfo> CountersList { get; }
    }
}
