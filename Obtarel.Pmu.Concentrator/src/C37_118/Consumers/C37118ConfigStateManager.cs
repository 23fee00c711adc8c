/*
 * Decides when to ask a C37.118 source for a new configuration frame by raising
 * MustRequestConfigFrame through SendConfigRequest. Requests come from Start, from a timer check
 * of config age, data-frame gaps and config validity, and from PMU service error flags in incoming
 * data frames. A received configuration frame is stored in the shared C37118State and clears the
 * dirty flag; until then the timer keeps requesting. Every request passes a throttle on the time
 * since the last one sent.
 */
using System;
using System.Linq;
using log4net;
using Obtarel.Collections;
using Obtarel.Pmu.C37_118.Messages;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Threading;
using Obtarel.Timers;

namespace Obtarel.Pmu.Concentrator.C37_118.Consumers
{
    class C37118ConfigStateManager : IConsumer<DataFrame>, IStoppable, IConsumer<ConfigurationFrame>
    {
        private readonly C37118State _state;
        /// <summary>
        /// Whether the previous data frame had any cell with PmuServiceError; compared with each
        /// new frame to spot changes.
        /// </summary>
        private volatile bool _previousFrameDirtyFlag;

        private readonly Timer _cfgRequestTimer = new Timer("C37118ConfigStateManager_cfgRequest", TimeSpan.FromSeconds(10d), ConcurrencyMode.Balanced);
        private readonly ElapsedTimer _timeSinceLastCfgRequestSent = ElapsedTimer.Create(false);
        private readonly ElapsedTimer _timeSinceLastCfgMessageReceived = ElapsedTimer.Create(false);
        private readonly ElapsedTimer _timeSinceLastDataFrameReceived = ElapsedTimer.Create(false);

        private static readonly ILog Log = LogManager.GetLogger(typeof(C37118ConfigStateManager));

        public C37118ConfigStateManager(C37118State state)
        {
            _state = state;
        }

        private void CfgRequestTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            using (var pooled = StringBuilderPool.GetPooledObject256())
            {
                var sb = pooled.Object;
                // Marks dirty when no config frame arrived for over 24 hours or no data frame
                // arrived for over 10 seconds; the same reason text is appended for both cases.
                if (_timeSinceLastCfgMessageReceived.HoursElapsed() > 24d ||
                    _timeSinceLastDataFrameReceived.SecondsElapsed64 > 10)
                {
                    _configurationDirty = true;
                    sb.Append("Config older than 24 hour; ");
                }

                if (_state.InputConfig == null || _state.InputConfig.IsInvalid())
                {
                    _configurationDirty = true;
                    sb.Append("Config dirty");
                }

                if (_configurationDirty)
                {
                    SendConfigRequest(sb.ToString());
                }
            }
        }

        /// <summary>
        /// Starts true and is cleared only by a received configuration frame or by Stop.
        /// </summary>
        private volatile bool _configurationDirty = true;
        private void SendConfigRequest(string reason)
        {
            // Requests are dropped unless more than 5 seconds (as counted by SecondsElapsed64)
            // have passed since the last one. A stream of dirty data frames therefore yields at
            // most one request per throttle window.
            if (_timeSinceLastCfgRequestSent.SecondsElapsed64 > 5)
            {
                Log.Info("Requesting config frame, reason: ", reason);
                OnMustRequestConfigFrame();
                _timeSinceLastCfgRequestSent.Reset();
            }
        }

        /// <summary>
        /// Raised to send config request
        /// </summary>
        public event Action<C37118ConfigStateManager> MustRequestConfigFrame;
        private void OnMustRequestConfigFrame()
        {
            MustRequestConfigFrame?.Invoke(this);
        }

        public void ConsumeItem(ConfigurationFrame item)
        {
            // Frames whose type is Command are ignored and leave both state and flag unchanged.
            if (item.VersionedFrameType.Type == FrameType.Command)
                return;

            _state.InputConfig = item;
            _timeSinceLastCfgMessageReceived.Reset();
            _configurationDirty = false;
        }

        public void ConsumeItem(DataFrame item)
        {
            var dirty = false;
            if (item.DataCells.Any(cell => cell.GeneralStatus.HasFlag(DataFrameGeneralStatus.PmuServiceError)))
            {
                dirty = true;
            }

            // Example: a clean frame after a dirty one flips the flag and requests at once. A
            // frame that stays dirty requests again only while a config frame arrived under 15
            // seconds ago. A clean frame requests only when the data gap was at least a minute and
            // a config frame arrived under 5 seconds ago.
            if (dirty != _previousFrameDirtyFlag)
            {
                _configurationDirty = true;
                SendConfigRequest("Data frame dirty flag changed to " + dirty);
            }
            else if (dirty && _timeSinceLastCfgMessageReceived.SecondsElapsed64 < 15)
            {
                _configurationDirty = true;
                SendConfigRequest("Data frame is still dirty, requesting cfg frame");
            }
            else if (_timeSinceLastDataFrameReceived.MinutesElapsed() >= 1 && _timeSinceLastCfgMessageReceived.SecondsElapsed64 < 5)
            {
                _configurationDirty = true;
                SendConfigRequest("More than one minute since last valid data frame");
            }

            _previousFrameDirtyFlag = dirty;
            // Reset last, so the one-minute gap check above measures the time before this frame.
            _timeSinceLastDataFrameReceived.Reset();
        }

        public void Start()
        {
            _configurationDirty = true;
            _cfgRequestTimer.Elapsed += CfgRequestTimer_Elapsed;
            _cfgRequestTimer.Start();

            // immediately send cfg request
            SendConfigRequest("First startup");
        }

        public void Stop()
        {
            _configurationDirty = false;
            // Unsubscribed before the timer is stopped and disposed, so no further tick runs the
            // check.
            _cfgRequestTimer.Elapsed -= CfgRequestTimer_Elapsed;
            _cfgRequestTimer.Stop();
            _cfgRequestTimer.Dispose();
        }
    }
}
