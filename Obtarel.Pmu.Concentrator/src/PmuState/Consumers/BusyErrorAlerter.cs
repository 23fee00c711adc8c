/*
 * Compares each busy/error counter report from the PMU with the stored previous report and logs it
 * at Error level when the counters differ from an earlier recorded report, otherwise at Info
 * level. ConsumeItem picks the level and builds the message before it calls Update. This order
 * keeps the previous counters visible in the message before they are overwritten in the shared
 * status object.
 */
using System;
using System.Linq;
using System.Text;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Concentrator.PmuState.Messages;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.PmuState.Consumers
{
    /// <summary>
    /// Logs busy and error counters received from the PMU
    /// </summary>
    internal class BusyErrorAlerter : IConsumer<IBusyErrorStatus>, IStoppable
    {
        #region Fields

        private readonly IPmuContext _ctx;

        private readonly PmuLog Log;

        /// <summary>
        /// The caller supplies this shared status object, and every report overwrites it, so it
        /// holds the time and counters of the previous report.
        /// </summary>
        private readonly IBusyErrorStatusInternal _previous;

        #endregion [Fields]

        #region Ctor

        public BusyErrorAlerter(IBusyErrorStatusInternal status, IPmuContext context)
        {
            context.ThrowIfNull("context");
            status.ThrowIfNull("status");

            _ctx = context;
            _previous = status;
            Log = context.CreateLogger("PmuInfoAlerter");
        }

        #endregion [Ctor]
        
        #region IConsumer

        public void ConsumeItem(IBusyErrorStatus item)
        {
            // While LastTimeBusyReceived is still DateTime.MinValue, no report has been recorded,
            // so the first report goes to Info even if its counters differ.
            if (_previous.LastTimeBusyReceived != DateTime.MinValue && IsStatusChanged(_previous, item))
                LogWarning(item);
            else
                LogInfo(item);

            // Update must follow logging, because the message compares against the previous
            // counters and Update replaces them.
            Update(item);
        }

        private void Update(IBusyErrorStatus item)
        {
            _previous.LastTimeBusyReceived = TimeProvider.UtcNow;

            _previous.CountersList.Clear();
            _previous.CountersList.AddRange(item.Counters);
        }

        private bool IsStatusChanged(IBusyErrorStatus previous, IBusyErrorStatus newStatus)
        {
            return !previous.Counters.ContainsSameItemsAs(newStatus.Counters);
        }

        #endregion [IConsumer]

        #region Logging

        private void LogWarning(IBusyErrorStatus status)
        {
            Log.Error(GetInfoMsg(status));
        }

        private void LogInfo(IBusyErrorStatus status)
        {
            Log.Info(GetInfoMsg(status));
        }

        private string GetInfoMsg(IBusyErrorStatus status)
        {
            // For example, with new counts 01 05 02 and previous counts 01 04, changed is [false,
            // true, false]. This gives "BUSY MESSAGE: 01 [05] 02 ", a new line of 42 spaces, and
            // "PREVIOUS: 01 [04] ".
            var sb = new StringBuilder("BUSY MESSAGE: ");

            // Whether counters changed
            var changed = new bool[Math.Max(status.Counters.Length, _previous.Counters.Length)];

            // Actually need this only if there is a previous message
            if (_previous.Counters.Length > 0)
            {
                // The loop compares only the counters present in both the new and the previous report.
                for (var i = 0; i < Math.Min(_previous.Counters.Length, status.Counters.Length); i++)
                    changed[i] = _previous.Counters[i].Count != status.Counters[i].Count;
            }

            AppendBusyCounters(status, changed, sb);

            if (_previous.Counters.Length > 0)
            {
                sb.AppendLine();
                sb.Append(new string(' ', 42));
                sb.Append("PREVIOUS: ");

                AppendBusyCounters(_previous, changed, sb);
            }
            return sb.ToString();
        }

        private static void AppendBusyCounters(IBusyErrorStatus status, bool[] changed, StringBuilder sb)
        {
            var counters = status.Counters;
            for (var i = 0; i < counters.Length; i++)
            {
                var counterInfo = counters[i];
                // changed is sized to the longer of the two lists, so indexing it by either list
                // stays in range, and positions past the shorter list stay false.
                var changedPrefix = changed[i] ? "[" : "";
                var changedPostfix = changed[i] ? "] " : " ";
                sb.AppendFormat("{1}{0:X2}{2}", counterInfo.Count, changedPrefix, changedPostfix);
            }
        }

        #endregion Logging

        #region Finish
        
        /// <summary>
        /// The alerter holds nothing to release, so this method is empty.
        /// </summary>
        public void Stop()
        {
        }

        #endregion [Finish]
    }
}
