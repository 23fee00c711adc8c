using System;
using System.Collections.Generic;
using Obtarel.Pmu.Entities;
using Obtarel.Core;
using Obtarel.Pmu.Concentrator.PmuState.Commands;
using Obtarel.Pmu.Concentrator.Watchdog;
using Obtarel.Pmu.Messages;
using Obtarel.Collections;
using System.Threading;

namespace Obtarel.Pmu.Concentrator.PmuState.Messages
{
    /// <summary>
    /// Busy and error state for one device, including the counter names it has exchanged.
    /// </summary>
    public class BusyErrorStatus : IBusyErrorStatusInternal
    {
        /// <summary>
        /// Not synchronised; CountersList exposes this same list for direct edits, so readers
        /// through Counters see those changes.
        /// </summary>
        private readonly List<CounterInfo> _counters = new List<CounterInfo>();

        public BusyErrorStatus()
        {
            // MinValue means no busy response has been received yet.
            LastTimeBusyReceived = DateTime.MinValue;
        }

        /// <summary>Counter info names exchanged.</summary>
        public IIndexable<CounterInfo> Counters
        {
            get
            {
                return _counters.AsIndexable();
            }
        }

        /// <summary>Reads or writes the counters as a regular list (Rare operations) (sort of internal use)</summary>
        public IList<CounterInfo> CountersList
        {
            get
            {
                return _counters;
            }
        }

        long _lastBusyTime;

        /// <summary>Gets the last time received busy response code from the DSP.</summary>
        public DateTime LastTimeBusyReceived
        {
            // Stored as ToBinary in a long so reads and writes are atomic across threads.
            get { return DateTime.FromBinary(Interlocked.Read(ref _lastBusyTime)); }
            set { Interlocked.Exchange(ref _lastBusyTime, value.ToBinary()); }
        }
    }
}
