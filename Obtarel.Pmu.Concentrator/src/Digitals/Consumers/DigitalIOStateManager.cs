/*
 * Keeps the PMU's digital input and output state current and tracks user requests to change
 * outputs until the PMU acknowledges them. Real-time data packets and state messages both feed
 * ConsumeItem(IDigitalIOState). That method stores the lines in the shared state object and, for
 * any item other than the packet-derived one, matches the change counter against pending requests
 * and answers the requester through the response dispatcher. User commands become DOUT commands
 * numbered by the shared state. Packets also drive a periodic sweep that drops requests still
 * unacknowledged after 30 seconds, and an optional no-change ping when state updates stop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Connections.Commands;
using Obtarel.Connections.Ports;
using Obtarel.Core;
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.Digitals.Commands;
using Obtarel.Pmu.Concentrator.Digitals.Messages;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Concentrator.UserRequests;
using Obtarel.Pmu.Concentrator.Watchdog;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;
using Obtarel.Timers;
using log4net;

namespace Obtarel.Pmu.Concentrator.Digitals.Consumers
{
    /**
     * <summary>
     * Class is responsible for two-way communication between user and PMU:
     * - receives requests from user to change state of digital outputs and buffers them
     * - sends these requests to PMU, removes the requests from the buffer after PMU confirms the change
     * - reads PMU's reply to digital outputs change requests
     * - informs users about digital IO state changes
     * </summary>
     */
    internal class DigitalIOStateManager :  IConsumer<IDigitalIOState>, IStoppable, IConsumer<DigitalOutputChangeUserCommand>, IConsumer<IRawPacket>
    {
        #region helper classes

        /// <summary>
        /// Pairs a sent command with the user's own request counter and the send time, which the
        /// timeout sweep checks.
        /// </summary>
        private class DoutReqInfo
        {
            private readonly DigitalOutputChangeCommand _command;

            private readonly DateTime _timeSent;

            private readonly long _reqCounter;

            public DigitalOutputChangeCommand Command
            {
                get { return _command; }
            }

            public DateTime TimeSentUTC
            {
                get { return _timeSent; }
            }

            public long ExternalReqCounter => _reqCounter;

            public DoutReqInfo(DigitalOutputChangeCommand cmd, long counter)
            {
                this._timeSent = TimeProvider.UtcNow;
                this._command = cmd;
                this._reqCounter = counter;
            }
        }
        #endregion
        
        private readonly PmuLog Log;

        private readonly IPmuContext _pmuContext;

        private readonly ICommandDispatcher _cmdDispatcher;

        private readonly ResponseCommandDispatcher _responseDispatcher;

        private readonly ElapsedTimer _timeSinceLastIORefresh = ElapsedTimer.Create(false);

        private readonly ElapsedTimer _timeSinceLastIORequest = ElapsedTimer.Create(false);

        private readonly ElapsedTimer _timeSinceLastAckCheck = ElapsedTimer.Create(false);

        private readonly IDigitalIOStateInternal _state;

        /// <summary>
        /// Holds the digital channels of the first frame of the last packet whose digitals differed
        /// from the ones before, so a packet is decoded only when they change.
        /// </summary>
        private List<DigitalChannel64x> _lastPacketState;

        private DigitalIOState _lastDigitalState;

        /// <summary>
        /// Keyed by the one-byte change counter, so keys range from 0 to 255. A request whose
        /// counter wraps to a key that is still pending replaces that entry.
        /// </summary>
        private readonly ConcurrentDictionary<int, DoutReqInfo> _unconfirmedRequests = new ConcurrentDictionary<int, DoutReqInfo>();

        /// <summary>
        ///     gets update of the IO lines states from PMU; it stores info about all requests made
        ///     by user to change state of the IO lines (files a todo-list), it clears out all requests
        ///     that have been confirmed by PMU and it sends info about IO lines state to all users
        ///     (the one who made the request, and all others)
        /// </summary>
        public DigitalIOStateManager(IPmuContext pmuCtx, ICommandDispatcher dispatcher,
            ResponseCommandDispatcher responseDispatcher, IDigitalIOStateInternal state)
        {
            Log = pmuCtx.CreateLogger (LogManager.GetLogger(typeof (DigitalIOStateManager)));

            _pmuContext = pmuCtx;
            _cmdDispatcher = dispatcher;
            _responseDispatcher = responseDispatcher;

            _state = state;
        }

        public void ConsumeItem(IRawPacket item)
        {
            if (!_pmuContext.Capabilities.SupportsDigitalIO)
            {
                return;
            }

            // Only real-time, valid packets with at least one data frame carry usable digitals.
            if (!item.IsRealTime() || !item.IsValid() || item.DataFrames.Length == 0)
            {
                return;
            }

            if (_lastPacketState == null
                || _lastPacketState.Count != item.DataFrames[0].Digitals.Count 
                || !_lastPacketState.ContainsSameItemsAs(item.DataFrames[0].Digitals))
            {
                _lastPacketState = item.DataFrames[0].Digitals.ToList();
                // Only the first channel is decoded: its low nibble gives the inputs and its high
                // nibble the outputs. For example, flags 0x35 set inputs 0 and 2 and outputs 0 and
                // 1 to On.
                var digi = _lastPacketState[0];
                var inputs = DigitalIOState.NibbleToStates((byte) (digi.Flags & 0x0F));
                var outputs = DigitalIOState.NibbleToStates((byte) ((digi.Flags >> 4) & 0x0F));
                // The change counter stays 0 here, and this state confirms no pending request.
                _lastDigitalState = new DigitalIOState()
                {
                    Inputs = inputs, Outputs = outputs
                };
                
                ConsumeItem(_lastDigitalState);
            }

            if (_unconfirmedRequests.Count == 0)
            {
                _timeSinceLastAckCheck.Reset();
            }
            else
            {
                // The sweep runs at most once per 10 seconds of packets. Because the timer is
                // reset whenever nothing is pending, the first sweep comes more than 10 seconds
                // after the last packet that saw an empty table.
                if (_timeSinceLastAckCheck.SecondsElapsed64 > 10)
                {
                    // Iterates a snapshot so that entries can be removed during the loop.
                    foreach (var kv in _unconfirmedRequests.ToList())
                    {
                        var reqCntr = kv.Key;
                        var request = kv.Value;

                        if (request.TimeSentUTC.SecondsElapsed() > 30)
                        {
                            Log.Warn("TIMEOUT: Digital output command (counter:{0}, cmd:{1}) queued at {2:yyyy-MM-dd HH:mm:ss} was not acknowledged".FormatWith(reqCntr, request.Command.ToString(), request.TimeSentUTC));
                            _unconfirmedRequests.TryRemove(reqCntr);
                        }
                    }
                    _timeSinceLastAckCheck.Reset();
                }
            }
            // Sends a no-change DOUT as a ping only when the setting is on, the PMU is online, no
            // IO state has arrived for over a minute, and the last request is older than the
            // configured ping interval. The ping expects no acknowledgement.
            if (Obtarel.Core.SettingsHelper<Settings>.Current.Misc.ShouldPingDigitalsUsingDoutCommand
                && _pmuContext.CurrentMode.IsOnlineObtarelPmu() 
                && _timeSinceLastIORefresh.MinutesElapsed() > 1.0 
                && _timeSinceLastIORequest.SecondsElapsed > _pmuContext.GetTimeoutSettings().DigitalIoPingIntervalInSec)
            {
                SendRequest(DigitalOutputChangeCommand.NoChange, null, false);
            }
        }

        public void ConsumeItem(IDigitalIOState item)
        {
            Log.Debug("IO state info received: ", item);
            _timeSinceLastIORefresh.Reset();
            _state.Inputs = item.Inputs.AsIndexable();
            _state.Outputs = item.Outputs.AsIndexable();
            DoutReqInfo request;
            // The packet-derived state carries counter 0, so it is excluded by reference; without
            // that check it would acknowledge a pending request whose counter byte is 0.
            if (!ReferenceEquals(item, _lastDigitalState)
                && _unconfirmedRequests.TryGetValue(item.ChangeCounter, out request))
            {
                Log.Info("Digital IO command acknowledged: ", item.ChangeCounter);
                _unconfirmedRequests.TryRemove(item.ChangeCounter);

                // The reply carries the requester's own counter, taken from DoutReqInfo, along
                // with the device id and the receive time in ticks.
                var dtoMsg = DigitalIOStatusDTO.CreateFrom(item.Inputs, item.Outputs);
                dtoMsg.CmdCounter = request.ExternalReqCounter;
                dtoMsg.DeviceId = _pmuContext.PmuId;
                dtoMsg.TimeReceivedUTC = TimeProvider.UtcNow.Ticks;
                _responseDispatcher.SendCommand(dtoMsg);
            }
        }

        public void ConsumeItem(DigitalOutputChangeUserCommand item)
        {
            if (!_pmuContext.Capabilities.SupportsDigitalIO)
            {
                Log.Warn("This PMU does not support digital IO");
                return;
            }

            // Only exactly four characters, each 1, 0 or X, are accepted. Anything else is logged
            // and dropped without sending.
            if (item.Outputs.IsNullOrEmpty() || item.Outputs.Length != 4 || item.Outputs.Any(c => c != '1' && c != '0' && c != 'X'))
            {
                Log.Warn("DigitalOutputChangeUserCommand.Outputs is invalid: ", item.Outputs ?? "null");
                return;
            }

            var switches = new SwitchState[4];

            // For example, 1X0X becomes On, Undefined, Off, Undefined.
            for (var i = 0; i < switches.Length; i++)
            {
                switches[i] = SwitchState.Undefined;
                if (item.Outputs[i] == '1')
                {
                    switches[i] = SwitchState.On;
                }
                else if (item.Outputs[i] == '0')
                {
                    switches[i] = SwitchState.Off;
                }
            }

            SendRequest(switches, item.CmdCounter, true);
        }

        /// <summary>
        ///     dispatches commend to change digital IO state to the PMU
        /// </summary>
        private void SendRequest(SwitchState[] states, long? requestCounter=null, bool mustAcknowledge = false)
        {
            // Resetting here also delays the next ping, because the ping check compares this timer
            // with the ping interval.
            _timeSinceLastIORequest.Reset();
            // The shared counter is truncated to one byte, so 257 becomes 1.
            var counter = (byte) _state.IncreaseChangeCounter();
            var command = new DigitalOutputChangeCommand(states, counter);
            if (mustAcknowledge)
            {
                Log.Info("Sending digital output request: ", command.ToString());
                // The request is recorded before the command is dispatched, so an early
                // acknowledgement still finds it. With mustAcknowledge true, a null requestCounter
                // makes Value throw InvalidOperationException.
                _unconfirmedRequests[counter] = new DoutReqInfo(command, requestCounter.Value);
            }
            _cmdDispatcher.SendRequest(command);
        }

        /// <summary>
        /// There is nothing to release, so stopping does nothing.
        /// </summary>
        public void Stop()
        {}
    }
}
