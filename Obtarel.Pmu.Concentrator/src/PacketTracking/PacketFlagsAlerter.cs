/*
 * Screens each raw PMU packet for local event-trigger flags and turns flagged frames into
 * follow-up download requests. System-status frames are only logged. The device capabilities used
 * are the live ones, except for non-real-time frames with reliable GPS time, where the measurement
 * group stored for that timestamp may supply them. For a flagged frame with locked GPS it builds
 * one log message, may queue a full-speed missing-range request for that frame's message counter
 * through the tracker made in the constructor, and may queue waveform requests through the shared
 * downloader.
 */
using Obtarel.Collections;
using Obtarel.Core;
using Obtarel.Pmu.Concentrator.FpsManagement;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Concentrator.PmuState.Messages;
using Obtarel.Pmu.Concentrator.Waveforms.Consumers;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Pmu.Messages;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;
using System;
using System.Linq;
using System.Text;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    /// <summary>
    /// Receives packets as an IConsumer; the packet map and waveform downloader are passed in, and
    /// the missing-range tracker is created and owned here.
    /// </summary>
    class PacketFlagsAlerter : IConsumer<IRawPacket>, IStoppable
    {
        private readonly IPmuContext _pmuContext;
        private readonly PmuLog Log;
        private readonly IMissingRangesTracker _missingRanges;
        /// <summary>
        /// Exposes the tracker that receives the full-speed requests, so other code can read or
        /// drive the ranges queued here.
        /// </summary>
        public IMissingRangesTracker MissingRanges { get { return _missingRanges; } }
        private readonly IRepoFactory _repoFactory;
        private readonly IPacketInfoMapInternal _packetMap;
        private readonly WaveformDownloader _wfDownloader;

        public PacketFlagsAlerter(
            IPmuContext ctx, 
            IRepoFactory repoFactory, 
            ISdMemoryStatusInternal memoryStatus,
            IMissingRangesSource missingRangesSource,
            ICurrentSpeedState speedSettings,
            IPacketInfoMapInternal packetMap,
            WaveformDownloader wfDownloader)
        {
            Log = new PmuLog(ctx.PmuId, "PacketFlagsMonitor");
            _pmuContext = ctx;

            _repoFactory = repoFactory;
            // The tracker is built per PMU at live priority, fed by the SD memory status and the
            // missing-range source passed in.
            _missingRanges = MissingRangesTracker
                .Create(ctx.PmuId, RequestPriority.Live, memoryStatus, missingRangesSource);

            _packetMap = packetMap;
            _wfDownloader = wfDownloader;
        }


        public void ConsumeItem(IRawPacket item)
        {
            // Probably an invalid packet. We output error message to the UI
            // and ignore the packet - don't analyse it
            PacketStatus sysBits = item.Status & SystemBitfields.SystemBits;
            // Any system bit set means the frame is not analysed at all, not even for event flags.
            if (sysBits != PacketStatus.None)
            {
                Log.Error("System frame received: ", sysBits.ToString(), " at ", item.Timestamp.ToString());
                return;
            }

            // Live capabilities are the default; they stay in use for real-time frames, for
            // unreliable GPS time, when the stored group matches the context, or when the lookup
            // throws.
            ICapabilities devCaps = _pmuContext.Capabilities;
            try
            {
                if (!item.IsRealTime())
                {
                    // For frames that are not real time, use the capabilities
                    // of the measurement group that was active at that time.
                    if (item.Timestamp.GpsStatus.IsReliable())
                    {
                        MeasurementGroup dgroup = _repoFactory
                            .GetSelfManagedRepo<ICachedMeasurementGroupRepo>()
                            .GetMeasurementGroupForTimestamp(
                                _pmuContext.PmuId, item.Timestamp.ReportedTicks);

                        // Capabilities are rebuilt only when the stored group's firmware,
                        // functions or properties differ from the current context; otherwise the
                        // live capabilities are kept.
                        if (dgroup.Fw.BuildRaw() != _pmuContext.FwVersion.BuildRaw() ||
                            dgroup.DeviceFunctions.ActiveFunctions != _pmuContext.Functions.ActiveFunctions ||
                            dgroup.PmuProperties != _pmuContext.Properties)
                        {
                            devCaps = Capabilities.ForDevice(
                                dgroup.PmuId, 
                                dgroup.Fw,
                                dgroup.DeviceFunctions,
                                dgroup.PmuProperties,
                                null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed group lookup is only logged, and analysis goes on with the live
                // capabilities.
                Log.Error(ex);
            }

            // Without local event triggering on the resolved capabilities, flags are ignored even
            // if present.
            if (!devCaps.SupportsLocalEventTriggering)
            {
                return;
            }

            // Offset for target frequency
            Fps frequency = new Fps(_pmuContext.GridFrequency);

            // Check if frame has event triggers. Do the analysis only if
            // this PMU has this feature enabled.
            LocalTriggerType eventFlags = item.FrameEvents;
            // Flags are acted on only with GPS locked and when the Hardkodirano check on the given
            // string passes.
            if (eventFlags != LocalTriggerType.None &&
                item.Timestamp.GpsStatus == GpsStatus.Locked &&
                MagicConstants.Hardkodirano("SAMPLE-CLIENT"))
            {
                // Some old devices don't support assigning the triggers,
                // so they will enable all triggers by default, which is
                // distracting and causes much output (dozens of frames).
                if (!devCaps.SupportsLocalEventConfiguration &&
                     _pmuContext.PmuId == 21)
                {
                    // For PMU 21 on a device that cannot configure its triggers, flagged frames
                    // end here with no log or request.
                    return;
                }

                // Build the message for UI
                StringBuilder sb = new StringBuilder();
                sb.Append("Event flags (");
                sb.Append(eventFlags.ToString());
                sb.Append(") received at ");
                sb.Append(item.Timestamp.ToString());

                // If the frame has measurements, then they are low speed,
                // so request data in high precision mode
                bool speedRequestAdded = false;
                // The counter is cast to uint once, for both the packet-map lookup and the
                // requested range.
                uint messageCounter = (uint)item.Timestamp.MessageCounter;
                // A frame carrying fewer data frames than the grid frequency value, such as 10 at
                // 50 Hz, may have been collected below full speed.
                if (item.DataFrames.Length < frequency.Value)
                {
                    // A null status means the counter is not in the map; no request is made and
                    // the message then reports full speed.
                    var packetStatus = _packetMap.PacketMap.GetStatus(messageCounter);
                    if (packetStatus != null)
                    {
                        // The request is made only when the recorded speed is below grid
                        // frequency; a packet already at full speed is not asked for again.
                        if (packetStatus.Status.Speed.Value < frequency.Value)
                        {
                            speedRequestAdded = true;
                            sb.AppendLine(", requesting full fps data");
                            sb.Append("Frame measurements: ");
                            if (item.DataFrames.Length > 0)
                            {
                                sb.Append(item.DataFrames[0].RenderMeasurements());
                            }
                            // The warning is written before the request is queued, so it is logged
                            // even if queuing throws.
                            Log.Warn(sb.ToString());

                            // A one-counter range asks for exactly this frame again at grid
                            // frequency or faster.
                            _missingRanges.AddMissingRange(
                                Range.Create(messageCounter, messageCounter),
                                new RangeRequestInfo(
                                    new Fps(_pmuContext.GridFrequency), SpeedPolicy.ExactOrFaster,
                                    "Local frame event flags",
                                    RequestPriority.Live));
                        }
                    }
                }

                // Either a warning or this info line is logged for each flagged frame, never both.
                if (!speedRequestAdded)
                {
                    sb.Append(", frame was already collected at full speed");
                    Log.Info(sb.ToString());
                }

                if (devCaps.SupportsWaveforms)
                {
                    int samples = item.Timestamp.NumberOfWaveformSamples;
                    if (samples > 0)
                    {
                        // At least 4500 samples are requested, or more if the header reports more.
                        int waveformSaveSamples = 4500;
                        if (waveformSaveSamples < samples)
                        {
                            waveformSaveSamples = samples;
                        }

                        // Request appropriate amount of samples
                        double packetSaveSize = 50d;
                        // Samples map to 50-sample blocks: 3000 samples stay at 4500, giving
                        // ceil(90) = 90 blocks and lastBlock 89; 6020 samples give ceil(120.4) =
                        // 121 blocks and lastBlock 120.
                        double packets = Math.Ceiling(waveformSaveSamples / packetSaveSize);
                        ushort lastBlock = (ushort)(packets - 1);

                        // Waveform requests depend on this user setting; with it off the sample
                        // count is computed but nothing is requested.
                        if (SettingsHelper<Settings>.Current.CommMonitor.AutoRequestWaveformIfFrameContainsEventFlag)
                        {
                            // When a speed request was added, the message was already logged, so
                            // it is not written a second time.
                            if (!speedRequestAdded)
                            {
                                sb.Append(", adding waveform request");
                                Log.Warn(sb.ToString());
                            }

                            // Three requests follow, for counters counter-1, counter and
                            // counter+1, each covering blocks 0 to lastBlock on channel mask 255.
                            Log.Info("Adding wf request for message counter ",
                                item.Timestamp.MessageCounter.ToString());

                            // We request a range in case the device restarts
                            // within the gap.
                            _wfDownloader.AddWaveformRequests(Range
                                .Create(item.Timestamp.MessageCounter - 1,
                                        item.Timestamp.MessageCounter + 1)
                                .Step(1)
                                .Select(cnt => new WaveformRangeRequestUserCommand()
                                {
                                    FromBlock = 0,
                                    ToBlock = lastBlock,
                                    MessageCounter = (uint)cnt,
                                    RequestedChannels = 255
                                }));
                        }
                    }
                    else
                    {
                        // Logged only when the device supports waveforms but the header gives a
                        // sample count of zero or below.
                        Log.Warn(
                            "Device supports waveforms, but frame header reports "
                            + "0 waveform samples");
                    }
                }
                else
                {
                    Log.Info("Device does not support waveforms");
                }
            }
        }

        /// <summary>
        /// Stopping needs no work here; the class holds nothing to release.
        /// </summary>
        public void Stop() { }
    }
}
