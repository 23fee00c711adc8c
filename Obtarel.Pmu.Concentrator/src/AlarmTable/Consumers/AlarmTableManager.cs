/*
 * Drives alarm retrieval for one device. Each raw packet acts as a polling tick that asks for the
 * alarm list. The list reply names the oldest unacknowledged entry, which is then fetched, saved,
 * acknowledged and forwarded as a database-event request, after which the list is requested again.
 * The three ConsumeItem overloads share the pending entry counter, the must-request-table flag and
 * four elapsed timers that space requests more than five seconds apart. Ticks do nothing when the
 * device capabilities report no alarm-table support.
 */
using System;
using Obtarel.Connections;
using Obtarel.Connections.Commands;
using Obtarel.Pmu.Concentrator.AlarmTable.Commands;
using Obtarel.Pmu.Concentrator.AlarmTable.Messages;
using Obtarel.Pmu.Concentrator.DevicePipeline;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Pmu.Messages;
using Obtarel.Threading;
using Obtarel.Timers;

namespace Obtarel.Pmu.Concentrator.AlarmTable.Consumers
{
    internal class AlarmTableManager : IConsumer<AlarmListInfo>, IConsumer<PmuAlarmEntry>, IConsumer<IRawPacket>
    {
        private readonly PmuLog Log;
        private readonly IPmuContext _pmuCtx;
        private readonly IRepoFactory _repoFactory;
        private readonly ICommandDispatcher _cmdDispatcher;
        private readonly IConsumer<IPdcRequest> _pdcReqDispatcher;

        /// <summary>
        /// Counter of the entry still to be fetched, or null when there is nothing to fetch;
        /// SendEntryRequest treats zero the same as none.
        /// </summary>
        private ushort? _requestedCounter;

        private readonly ElapsedTimer _timeSinceLastTableRequest = ElapsedTimer.Create(true);
        private readonly ElapsedTimer _timeSinceLastTableResponse = ElapsedTimer.Create(false);
        private readonly ElapsedTimer _timeSinceLastEntryRequest = ElapsedTimer.Create(false);
        private readonly ElapsedTimer _timeSinceLastEntryResponse = ElapsedTimer.Create(false);
        /// <summary>
        /// Starts true so that the list is requested on an early tick.
        /// </summary>
        private bool _mustRequestTable = true;

        public AlarmTableManager(IPmuContext pmuCtx, IRepoFactory repoFactory, ICommandDispatcher cmdDispatcher, IConsumer<IPdcRequest> pdcReqDispatcher)
        {
            _pmuCtx = pmuCtx;
            _repoFactory = repoFactory;
            _cmdDispatcher = cmdDispatcher;
            _pdcReqDispatcher = pdcReqDispatcher;
            Log = _pmuCtx.CreateLogger(typeof(AlarmTableManager));
        }

        public void ConsumeItem(IRawPacket item)
        {
            if (!_pmuCtx.Capabilities.SupportsAlarmTable)
            {
                return;
            }

            // After more than 3600 s without a list reply, list polling resumes.
            if (_timeSinceLastTableResponse.SecondsElapsed64 > 3600)
            {
                _mustRequestTable = true;
            }

            // List requests take priority over entry requests. An entry is re-requested only when
            // more than five seconds have passed since both the last entry request and the last
            // entry reply, which gives a pending request time to be answered.
            if (_mustRequestTable && _timeSinceLastTableRequest.SecondsElapsed64 > 5)
            {
                SendTableRequest();
            }
            else if (_requestedCounter.HasValue)
            {
                if (_timeSinceLastEntryRequest.SecondsElapsed64 > 5 && _timeSinceLastEntryResponse.SecondsElapsed64 > 5)
                {
                    SendEntryRequest();
                }
            }
        }

        private void SendEntryRequest()
        {
            // The 1.5 s guard matters for the call from the list-reply handler, which bypasses the
            // five-second checks of the tick handler. The reset comes before the null and zero
            // checks, so even an attempt that sends nothing restarts the spacing.
            if (_timeSinceLastEntryRequest.SecondsElapsed < 1.5)
            {
                return;
            }

            _timeSinceLastEntryRequest.Reset();
            if (!_requestedCounter.HasValue)
            {
                return;
            }
            else if (_requestedCounter.Value == 0)
            {
                // A zero counter names no valid entry; clearing it stops ticks from trying further
                // entry requests.
                _requestedCounter = null;
                return;
            }
            _cmdDispatcher.SendRequest(new PmuAlarmTableCommand(PmuAlarmCommandType.GetEntry, _requestedCounter.Value));
        }

        private void SendTableRequest()
        {
            // The timer is reset before sending, so the next list request waits another five
            // seconds even if no reply comes.
            _timeSinceLastTableRequest.Reset();
            _cmdDispatcher.SendRequest(new PmuAlarmTableCommand(PmuAlarmCommandType.GetList));
        }

        public void ConsumeItem(PmuAlarmEntry item)
        {
            // The timer is reset first, even for entries rejected below, so the tick handler holds
            // off re-requesting for five seconds.
            _timeSinceLastEntryResponse.Reset();
            Log.Warn("Received alarm entry: " + item);
            if (item.NumAlarmsSkipped > 0)
            {
                Log.Info(item.NumAlarmsSkipped, " alarms were skipped before ", item);
            }

            // An id of zero is rejected before saving. Nothing is acknowledged and the pending
            // counter is kept, so the same entry is requested again on a later tick.
            if (item.EventId == 0)
            {
                Log.Error("Invalid alarm entry info (id == 0)");
                return;
            }

            // The ack goes out only after saving. If the save fails, the entry stays unacknowledged
            // and is requested again.
            try
            {
                Log.Debug("Saving to alarm entry repo");
                _repoFactory.WithinSession<IPmuAlarmEntryRepo>(r => r.Save(item));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return;
            }
            Log.Debug("Sending alarm ack");
            // The acknowledgement carries the event id cast to 16 bits, which the command writes
            // as four hex digits.
            _cmdDispatcher.SendRequest(new PmuAlarmTableCommand(PmuAlarmCommandType.Acknowledge, (ushort)item.EventId));
            // The list is fetched again to learn the next unacknowledged entry.
            _requestedCounter = null;
            _mustRequestTable = true;
            // Sent only once the save succeeded.
            _pdcReqDispatcher.ConsumeItem(new CreateNewDbEventRequest(item));
            
        }

        public void ConsumeItem(AlarmListInfo item)
        {
            // Any list reply ends table polling until the hourly refresh or the next acknowledged entry.
            _mustRequestTable = false;
            _timeSinceLastTableResponse.Reset();
            Log.Info("Received alarm list info: ", item);

            // No unacknowledged alarms, so there is nothing to fetch.
            if (item.UnacknowledgedCount == 0)
            {
                _requestedCounter = null;
            }
            else if (item.OldestUnacknowledged == 0)
            {
                Log.Error("Unack count is ", item.UnacknowledgedCount, ", but oldest counter is 0");
            }
            else
            {
                _requestedCounter = item.OldestUnacknowledged;
                // Asks for the entry at once, subject to the 1.5 s guard; if the guard blocks it,
                // the tick handler retries once its five-second checks pass.
                SendEntryRequest();
            }
        }

        /// <summary>
        /// Holds nothing that needs releasing.
        /// </summary>
        public void Stop()
        {
        }
    }
}
