/*
 * Watches the timestamps of consecutive C37.118 data frames from one PMU and only logs anomalies.
 * It remembers the previous frame and its rounded UTC timestamp, and ignores exact duplicates. It
 * reports frames older than the previous one and gaps of over a second. It also warns,
 * rate-limited, when a frame arrives more than 4 seconds after its own timestamp.
 */
using System;
using Obtarel.Pmu.C37_118.Messages;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Entities;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.C37_118.Consumers
{
    class C37118DataStreamMonitor : IConsumer<DataFrame>, IStoppable
    {
        private readonly PmuLog Log;
        private readonly IPmuContext _pmuContext;
        private readonly Settings.PmuConnection _pmuSettings;
        private DataFrame _previousFrame;
        private DateTime _previousTimestamp;

        public C37118DataStreamMonitor(IPmuContext ctx, Settings.PmuConnection pmuSettings)
        {
            Log = ctx.CreateLogger(typeof(C37118DataStreamMonitor));
            _pmuContext = ctx;
            _pmuSettings = pmuSettings;
        }

        public void ConsumeItem(DataFrame frame)
        {
            var timestamp = frame.Timestamp.DateTimeRoundedUTC;
            // The first frame only sets the baseline; no checks or delay warnings run for it.
            if (_previousFrame != null)
            {
                if (_previousTimestamp == timestamp)
                {
                    // not an error - PMU surely sends duplicates
                    return;
                }

                if (timestamp < _previousTimestamp)
                {
                    //error
                    Log.Error($"C37.118 Current timestamp ({GetFrameTimestampInfo(frame)}) is older than previous timestamp ({GetFrameTimestampInfo(_previousFrame)})");
                }
                else
                {
                    // Example: a previous timestamp of 10:00:00.0 and a current one of 10:00:02.5
                    // give a diff of 2.5, which is logged as skipped frames; a 0.02 s step is not.
                    var diff = (timestamp - _previousTimestamp).TotalSeconds;
                    if (diff > 1)
                    {
                        var msg = $"C37.118 Frames skipped: {diff}s between previous timestamp ({GetFrameTimestampInfo(_previousFrame)}) and current timestamp ({GetFrameTimestampInfo(frame)})";
                        // NoWarningsForDelayedDataFrames lowers the gap message to Info and,
                        // below, turns the receive delay check off entirely.
                        if (_pmuSettings.NoWarningsForDelayedDataFrames)
                            Log.Info(msg);
                        else
                            Log.Warn(msg);
                    }
                }

                if (!_pmuSettings.NoWarningsForDelayedDataFrames)
                {
                    var receiveDelay = (frame.TimeReceived.ToDateTime() - timestamp).TotalSeconds;
                    if (receiveDelay > 4 &&
                        PmuLogLimiter.IsAllowed(frame.SourceId, "C37StreamDelayWarn", 2, 120))
                    {
                        Log.Warn($"C37.118 Receive delay {receiveDelay}s: frame timestamp {GetFrameTimestampInfo(frame)}");
                    }
                }
            }

            // Stored even after an out-of-order error, so the next frame is compared against this
            // older one.
            _previousFrame = frame;
            _previousTimestamp = timestamp;
        }

        private string GetFrameTimestampInfo(DataFrame frame)
        {
            return $"{frame.Timestamp}, received at {frame.TimeReceived}";
        }

        public void Stop()
        {
        }
    }
}
