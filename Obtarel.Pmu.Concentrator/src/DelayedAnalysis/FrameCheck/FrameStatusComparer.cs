/*
 * Detects status changes between consecutive frames of each PMU over a time range and reports each
 * one through IssueFound as a text block marked Critical or Unhandled. Analyze picks the devices
 * to check, loads their frame statuses in parallel, then walks each device's frames in order and
 * compares every frame with the one before it. The last status seen per device is kept in
 * _statuses between calls, so the first frame of the next range is compared with the last frame of
 * this one. GetCounterFromTime reads those kept statuses to turn a tick time into a frame counter.
 * CompareWithPrevious writes into one shared StringBuilder, so its calls must not overlap.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Obtarel.Collections;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Pmu.Analysis;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Threading;
using log4net;

namespace Obtarel.Pmu.Concentrator.DelayedAnalysis.FrameCheck
{
    class FrameStatusComparer : IOfflineAnalyzer, IStoppable
    {
        private static readonly IProfiler Profile =
            Profiler.GetProfiler(typeof(FrameStatusComparer));

        private readonly IDataStoreFactory _dataStoreFactory;
        /// <summary>
        /// Last DeviceStatus per PMU id. It is written only after a device's packets are walked,
        /// and it is read both as the comparison baseline for the next Analyze call and by
        /// GetCounterFromTime.
        /// </summary>
        private readonly Dictionary<int, DeviceStatus> _statuses = new Dictionary<int, DeviceStatus>();
        /// <summary>
        /// Reused message buffer. CompareWithPrevious clears it on entry, so its contents are only
        /// valid within a single call.
        /// </summary>
        private readonly StringBuilder sb = new StringBuilder();

        /// <summary>
        /// Starts as a no-op handler so it can be raised without a null check.
        /// </summary>
        public event Action<IssueType, string> IssueFound = (a, b) => { };

        public FrameStatusComparer(IDataStoreFactory dataStoreFactory)
        {
            _dataStoreFactory = dataStoreFactory;
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(FrameStatusComparer));

        public void Analyze(IRepoFactory repoFactory, Range<long> timeRange)
        {
            using (Profile.Step("Analyze"))
            {
                var packetsByPmu = new ConcurrentBag<Tuple<int, List<SimplePhasorStatus>>>();
                using (Profile.Step("repo-GetPacketsForAllDevices"))
                {
                    var pmus = new List<int>();
                    foreach (var device in _dataStoreFactory.GetAllStores())
                    {
                        var pmuId = device.PmuContext.PmuId;
                        if (!device.PmuContext.IsOnline())
                        {
                            // do not analyse disconnected devices that were disconnected before our timerange
                            if (device.Statistics.TimeLastDisconnected.Ticks <= timeRange.Start) { continue; }
                        }
                        pmus.Add(pmuId);
                    }
                    // Each device's query runs in its own session. The results go into a
                    // ConcurrentBag because several threads add to it, so the order of devices
                    // afterwards is not defined. Each device's own packet list keeps the order the
                    // repo returned.
                    Parallel.ForEach(pmus, pmuId =>
                    {
                        var packets = repoFactory.WithinSession<IMeasurementPacketRepo, List<SimplePhasorStatus>>
                            (r => r.GetPhasorStatuses(pmuId, timeRange, FrameExportOptions.WithPmuTime | FrameExportOptions.WithGpsTime | FrameExportOptions.WithGpsPmuTime)
                                        .ToList());
                        // A device with no packets in the range is left out, so its stored status
                        // from an earlier call stays unchanged.
                        if (packets.Count > 0) { packetsByPmu.Add(Tuple.Create(pmuId, packets)); }
                    });
                }


                using (Profile.Step("analyze-packets"))
                {
                    // This loop is sequential, so _statuses and the shared StringBuilder are only
                    // touched from this thread.
                    foreach (var pmuPacketsInfo in packetsByPmu)
                    {
                        var pmuId = pmuPacketsInfo.First;
                        // This is null the first time a device is seen; its first packet then only
                        // becomes the baseline and raises nothing.
                        var prevDevStatus = _statuses.GetOrDefault(pmuId);

                        foreach (var packet in pmuPacketsInfo.Second)
                        {
                            var currentStatus = DeviceStatus.CreateFrom(packet);
                            if (prevDevStatus != null)
                            {
                                CompareWithPrevious(pmuId, currentStatus, prevDevStatus);
                            }
                            prevDevStatus = currentStatus;
                        }
                        // Stores the status of the device's last packet as the baseline for the
                        // next call.
                        _statuses[pmuId] = prevDevStatus;
                    }
                }
            }
        }

        /// <summary>
        /// Runs four independent checks: error flags on the current frame, a GPS status change, a
        /// storage source change, and a counter-to-time offset change. Each check that hits appends
        /// detail lines and an event name. If any hit, a header is built and placed in front, and
        /// IssueFound is raised once. Example: only a GPS change to an unreliable status gives
        /// Unhandled, while the same change plus an offset change gives Critical.
        /// </summary>
        internal void CompareWithPrevious(int deviceId, DeviceStatus currentStatus, DeviceStatus previousStatus)
        {
            sb.Length = 0;
            bool hasChangeEvent = false;
            bool isCriticalChange = false;
            List<string> eventNames = new List<string>();
            // Only the current frame is tested here, so a device whose frames keep carrying these
            // flags reports on every frame, not only when the flags first appear.
            if ((currentStatus.PacketStatus & (PacketStatus.PmuSwError | PacketStatus.PmuHwError | PacketStatus.NoWriteAccess | PacketStatus.NoMeasurements | PacketStatus.SwAdcSynch)) > 0)
            {
                hasChangeEvent = true;
                isCriticalChange = true; // hw/sw problems were present
                sb.AppendLine("  WARNING! System frame found at counter {0}: {1}"
                                  .FormatWith(currentStatus.Counter, currentStatus.PacketStatus & (PacketStatus.PmuSwError | PacketStatus.PmuHwError | PacketStatus.NoWriteAccess | PacketStatus.NoMeasurements | PacketStatus.SwAdcSynch)));
                eventNames.Add("System frame");
            }
            if (currentStatus.GpsStatus != previousStatus.GpsStatus)
            {
                hasChangeEvent = true;
                if (currentStatus.GpsStatus.IsReliable())
                {
                    isCriticalChange = true; // critical only if GPS became reliable
                }

                sb.AppendLine("  Gps status changed at counter {0}".FormatWith(currentStatus.Counter));
                sb.AppendLine("     CURRENT  GPS: 0x{0:X2} {1}".FormatWith((int)currentStatus.GpsStatus, currentStatus.GpsStatus.ToString()));
                sb.AppendLine("     PREVIOUS GPS: 0x{0:X2} {1}".FormatWith((int)previousStatus.GpsStatus, previousStatus.GpsStatus.ToString()));
                eventNames.Add("Gps changed to 0x{0:X2}".FormatWith((int)currentStatus.GpsStatus));
            }
            // Both source flags are compared, but the report lines call anything that is not SD
            // "FLASH", even when neither flag is set.
            if (currentStatus.IsSourceFlash != previousStatus.IsSourceFlash || currentStatus.IsSourceSdCard != previousStatus.IsSourceSdCard)
            {
                hasChangeEvent = true;
                sb.AppendLine("  Frame source changed in counter {0}".FormatWith(currentStatus.Counter));
                sb.Append("     CURRENT  received from ");
                sb.AppendLine(currentStatus.IsSourceSdCard ? "SD" : "FLASH");
                sb.Append("     PREVIOUS received from ");
                sb.AppendLine(previousStatus.IsSourceSdCard ? "SD" : "FLASH");
                if (!currentStatus.IsSourceSdCard) { isCriticalChange = true; }// we are not going back to reading data from SD
                eventNames.Add("Source changed to " + (currentStatus.IsSourceSdCard ? "SD" : "FLASH"));
            }
            // Example: a frame at 1000 s with counter 400 has offset 600, and the next at 1001 s
            // with counter 401 still has 600. If the counter resets to 0 at 1002 s the offset
            // becomes 1002, so this reports INCREASED.
            if (currentStatus.CounterToTimeOffset != previousStatus.CounterToTimeOffset)
            {
                hasChangeEvent = true;
                sb.AppendLine("  Time to counter offset changed in counter {0}".FormatWith(currentStatus.Counter));
                sb.AppendLine("     CURRENT  time-to-counter offset: {0} (c:{1}, time:{2:dd.MM.yy. HH:mm:ss})"
                                  .FormatWith(currentStatus.CounterToTimeOffset, currentStatus.Counter, currentStatus.ReportedUtcTime));
                sb.AppendLine("     PREVIOUS time-to-counter offset: {0} (c:{1}, time:{2:dd.MM.yy. HH:mm:ss})"
                                  .FormatWith(previousStatus.CounterToTimeOffset, previousStatus.Counter, previousStatus.ReportedUtcTime));
                isCriticalChange = true; // offsets change when counters are reset or gps sync lost; so it's allways bad
                eventNames.Add("Time-counter offset " + ((currentStatus.CounterToTimeOffset > previousStatus.CounterToTimeOffset) ? "INCREASED" : "DECREASED"));
            }
            if (hasChangeEvent)
            {
                // The header is built after the checks so that eventNames is complete. The body is
                // taken out first because the same buffer is then cleared and reused for the
                // header.
                var msg = sb.ToString();
                sb.Length = 0;
                sb.AppendLine("[Pmu{0:00}] STATUS EVENT ({1})".FormatWith(deviceId, eventNames.StringJoin(", ")));
                sb.Append("  Frame info: ");
                sb.Append(" Pmu #{0:00}, ".FormatWith(deviceId));
                sb.AppendLine(currentStatus.ToString());
                msg = sb + msg;
                IssueFound(isCriticalChange ? IssueType.Critical : IssueType.Unhandled, msg);
            }
        }

        /// <summary>
        /// Converts a tick time to a counter using the device's last known offset. Example: offset
        /// 600 and a time of 1000 s give 400. Division is by whole seconds, times before the offset
        /// clamp to 0, and null means no status has been stored for that device yet.
        /// </summary>
        public UInt32? GetCounterFromTime(int pmuDevice, Int64 time)
        {
            DeviceStatus ds;
            if (!_statuses.TryGetValue(pmuDevice, out ds))
            {
                return null; // do not have status info
            }
            var tm = (time / TimeSpan.TicksPerSecond) - ds.CounterToTimeOffset;
            if (tm < 0) { return 0; }
            return (UInt32)tm;
        }

        public void Stop()
        {
        }

        /// <summary>
        /// A snapshot of one frame's status fields, used as the unit of comparison between
        /// consecutive frames.
        /// </summary>
        internal class DeviceStatus
        {
            public long CounterToTimeOffset { get; set; }
            public bool IsSourceSdCard { get; set; }
            public bool IsSourceFlash { get; set; }
            public PacketStatus PacketStatus { get; set; }
            public GpsStatus GpsStatus { get; set; }
            public UInt32 Counter { get; set; }
            public DateTime ReportedUtcTime { get; set; }

            public static DeviceStatus CreateFrom(SimplePhasorStatus packet)
            {
                // Whole seconds of the reported time minus the message counter. It stays constant
                // while the counter and the reported seconds advance together, so any change marks
                // a counter jump or a time jump.
                var cti = (packet.ReportedTicks / TimeSpan.TicksPerSecond) - packet.MessageCounter;
                return new DeviceStatus()
                {
                    Counter = (uint)packet.MessageCounter,
                    ReportedUtcTime = packet.ReportedTimeUtc,
                    CounterToTimeOffset = cti,
                    IsSourceSdCard = (packet.Status & PacketStatus.SourceSDCard) > 0,
                    IsSourceFlash = (packet.Status & PacketStatus.SourceStorage) > 0,
                    PacketStatus = packet.Status,
                    GpsStatus = packet.GpsStatus
                };
            }

            public override string ToString()
            {
                // If both source flags are set, SD takes precedence; if neither is set, the source
                // is shown as Memory.
                return "Counter:{0:000000000}, Time:{1:dd.MM.yy. HH:mm:ss}, Gps:0x{2:X2}, Src:{3}".FormatWith(Counter, ReportedUtcTime, (int)GpsStatus, IsSourceSdCard ? "SD" : (IsSourceFlash ? "Flash" : "Memory"));
            }
        }
    }
}
