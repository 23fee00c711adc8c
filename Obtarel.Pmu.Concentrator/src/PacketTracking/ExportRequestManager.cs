/*
 * Keeps an in-memory cache of unfinished device export requests, grouped by PMU id and then by
 * device request id, and keeps it in step with the database through
 * ExternalRequestSyncCacheWithDb. Each sync loads the non-finished device requests, copies cached
 * progress into them or drops cached entries that are gone or done, and caches requests it has not
 * seen yet. It then writes the changed rows and starts a background analyzer for the oldest
 * unanalyzed request of each PMU. The analyzer works out which frame counter ranges are missing
 * from the FrameInfo table and which of them the local SD card can supply, and leaves the rest for
 * the device. The two GetNextExportRequest methods only return requests whose analysis has
 * finished, so nothing is handed out until a sync has run and its analyzer task has completed.
 */
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Pmu.DiskData;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Diagnostics;
using Obtarel.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using log4net;
using AdminColumns = Obtarel.Pmu.Entities.ExportAdminColumns;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    /// <summary>
    /// Several threads touch the same ExportInfo objects: the sync call mutates the cache, analyzer
    /// tasks set DownloadStatus from the thread pool, and consumers read entries through the
    /// GetNext methods. Hence the concurrent dictionaries.
    /// </summary>
    public class ExportRequestManager : IExportRequestManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ExportRequestManager));
        private static readonly IProfiler Profile = Profiler.GetProfiler(typeof(ExportRequestManager));

        private readonly IRepoFactory _repoFactory;
        private readonly ILocalCardManager _localCardManager;

        /// <summary>
        /// The outer key is the PMU id (DeviceRequest.NetworkID) and the inner key is the device
        /// request id. An entry is removed on the next sync once it is canceled or all of its
        /// status bits are set.
        /// </summary>
        private readonly ConcurrentDictionary<int, ConcurrentDictionary<long, ExportInfo>> _requestsByPmuId = new ConcurrentDictionary<int, ConcurrentDictionary<long, ExportInfo>>();
        private ConcurrentDictionary<int, Task<FullExportDownloadStatus>> _workers = new ConcurrentDictionary<int, Task<FullExportDownloadStatus>>();

        public ExportRequestManager(
            IRepoFactory repoFactory,
            ILocalCardManager localCardManager)
        {
            _repoFactory = repoFactory;
            _localCardManager = localCardManager; 
        }

        /// <summary>
        /// Picks from this PMU's requests only and hands back the device-side half of the download
        /// status, which holds the ranges still to fetch from the live PMU.
        /// </summary>
        public ExportDownloadStatus GetNextExportRequestForLivePmu(int deviceId)
        {
            return GetNextRequestWithMissingDBRanges(deviceId).Coalesce(r => r.DeviceDownloadStatus);
        }

        /// <summary>
        /// Searches across every PMU, not just one, and hands back the SD card or disk half of the
        /// download status.
        /// </summary>
        public ExportDownloadStatus GetNextExportRequestForFileImport()
        {
            return GetNextRequestWithMissingDiskRanges().Coalesce(r => r.DiskFileDownloadStatus);
        }

        /// <summary>
        /// for testing only
        /// </summary>
        public int GetNumberOfPendingRequests(int pmuId)
        {
            // This check must stay ahead of the lookup, because GetRequestsForPmu would otherwise
            // add an empty entry for an unknown PMU as a side effect.
            if (!_requestsByPmuId.ContainsKey(pmuId))
                return 0;

            var requests = GetRequestsForPmu(pmuId);
            return requests.Count;
        }
        
        /// <summary>
        /// The phases run in this order inside one session: refresh or drop cached entries, cache
        /// newly found requests, write all batched changes, then start analyzers. The analyzers
        /// only see what the earlier phases left in the cache.
        /// </summary>
        public void ExternalRequestSyncCacheWithDb()
        {
            using (Profile.Step("ExternalRequestSyncCacheWithDb"))
            {
                Log.Debug("Synchronizing cache...");

                // get all non-finished requests from db
                using (var session = _repoFactory.OpenSession())
                {
                    var devRepo = session.GetRepo<IDeviceRequestRepo>();
                    var expRepo = session.GetRepo<IExportRequestRepo>();
                    // Indexing by device request id lets cached entries be matched directly. The
                    // same map is iterated later to find requests the cache does not hold yet.
                    var devs = new Dictionary<long, DeviceRequest>();

                    using (Profile.Step("repo-GetAllNonFinishedRequests"))
                        foreach (var deviceRequest in devRepo.GetAllNonFinishedRequests())
                            devs[deviceRequest.Id] = deviceRequest;

                    Log4NetExt.Debug(Log, " Found ", devs.Count, " non-finished reqs in db");

                    var updatedDevs = new HashSet<DeviceRequest>();
                    var updatedExports = new HashSet<ExportRequest>();

                    // UPDATE current cached requests with any new statuses
                    using (Profile.Step("update-existing-statuses"))
                    {
                        // ToList and ToArray take snapshots, so entries can be removed with
                        // TryRemove inside the loop without disturbing the enumeration.
                        foreach (var expPerPmu in _requestsByPmuId.ToList().Select(kvp => kvp.Value))
                        {
                            foreach (var kvp in expPerPmu.ToArray())
                            {
                                var reqId = kvp.Key; // device request id
                                var expInfo = kvp.Value;

                                var dlReqStatus = expInfo.DownloadStatus;

                                var devReq = devs.GetOrDefault(reqId);

                                // device req not in database, it must have been cancelled
                                if (devReq == null || devReq.IsCanceled)
                                {
                                    Log4NetExt.Info(Log, "Cached device req ", reqId.ToString(),
                                        "  - not found in db (canceled?)");
                                    expInfo.IsCanceled = true;
                                    expInfo.Status |= RequestStatus.ExportCanceled;
                                }
                                else
                                {
                                    // The analysis has not produced a status yet, so there is
                                    // nothing to copy. This continue also skips the removal check
                                    // at the bottom of the loop.
                                    if (dlReqStatus == null)
                                        continue;

                                    var status = dlReqStatus.TotalStatus;
                                    var progress = dlReqStatus.TotalProgress;

                                    var totalFramesToCollect = dlReqStatus.TotalFramesToCollect;
                                    var totalFramesCollected = dlReqStatus.FramesCollectedSoFar;
                                    // The remaining time is clamped to 0..864000 seconds (ten
                                    // days) before the int cast, so a negative or huge TimeSpan
                                    // cannot produce a nonsense or overflowing value.
                                    var estimatedRemainingSec =
                                        (int)
                                        dlReqStatus.DeviceDownloadStatus.TimeRemaining.TotalSeconds.LimitTo(0, 864000);

                                    Log4NetExt.Debug(Log, " Status: ", status.ToString());

                                    // All status bits set means every phase is done.
                                    // MarkAsFinishedAndCheckParentReq writes the row straight away
                                    // through the session instead of adding it to updatedDevs.
                                    if ((status & RequestStatus.AllBits) == RequestStatus.AllBits)
                                    {
                                        Log.Info(" Marking as finished");
                                        MarkAsFinishedAndCheckParentReq(session, devReq);
                                    }
                                    else
                                    {
                                        // A row is only added to the batch when status or progress
                                        // changed. The frame counts and time estimate are
                                        // refreshed along with it but never trigger a write on
                                        // their own.
                                        if (devReq.Status != status || devReq.Progress != progress)
                                        {
                                            // update device importStatus in db
                                            Log.Info(" Updating db status");
                                            devReq.Status = status;
                                            devReq.Progress = progress;
                                            devReq.FramesToCollect = totalFramesToCollect;
                                            devReq.FramesCollected = totalFramesCollected;
                                            // Example: progress 100 stores 0 seconds remaining
                                            // whatever the estimate says, while progress 40 with
                                            // an estimate of 3600 seconds stores 3600.
                                            devReq.EstimatedTimeRemainingSec = progress < 100
                                                ? estimatedRemainingSec
                                                : 0;
                                            updatedDevs.Add(devReq);
                                        }

                                        // if device failed or canceled, mark parent (export) as failed/canceled too
                                        if ((status & RequestStatus.AnyStop) == RequestStatus.Failed &&
                                            (devReq.ParentRequest.Status & RequestStatus.AnyStop) == 0)
                                        {
                                            Log.Info(" Updating parent request status");
                                            devReq.ParentRequest.Status |= RequestStatus.Failed;
                                            updatedExports.Add(devReq.ParentRequest);
                                        }
                                    }
                                }

                                // remove cancelled/finished request from extraction cache
                                if (expInfo.IsCanceled || (expInfo.Status & RequestStatus.AllBits) == RequestStatus.AllBits)
                                {
                                    expPerPmu.TryRemove(reqId, out expInfo);
                                }
                            }
                        }
                    }

                    // ADD to cache any new/unknown requests (outstanding on db only, not cached)
                    using (Profile.Step("get-new-statuses"))
                    {
                        foreach (var devReq in devs.Values)
                        {
                            // skip any finished
                            if (devReq.IsCanceled || devReq.Status.IsAllDataInDatabase()) continue;

                            // device req not cached, is ongoing (important), add to cache
                            var regPerPmu = GetRequestsForPmu(devReq.NetworkID);
                            // Only requests missing from the cache get here. They get
                            // ExportCompletedInDatabase set on the device row and, once, on the
                            // parent, unless the parent is canceled.
                            if (regPerPmu.GetOrDefault(devReq.Id) == null)
                            {
                                devReq.Status |= RequestStatus.ExportCompletedInDatabase;
                                updatedDevs.Add(devReq);

                                if ((devReq.ParentRequest.Status & RequestStatus.ExportCompletedInDatabase) == 0
                                    && !devReq.ParentRequest.IsCanceled)
                                {
                                    devReq.ParentRequest.Status |= RequestStatus.ExportCompletedInDatabase;
                                    updatedExports.Add(devReq.ParentRequest);
                                }

                                // The time window comes from the parent export, so every device
                                // request of one export is analyzed over the same start and end
                                // ticks.
                                var devRange = new Range<long>(devReq.ParentRequest.StartTicks,
                                    devReq.ParentRequest.EndTicks);

                                var expInfo = new ExportInfo(
                                    expId: devReq.ParentRequest.Id,
                                    devId: devReq.Id,
                                    pmuId: devReq.NetworkID,
                                    fps: devReq.ParentRequest.Fps,
                                    range: devRange,
                                    timeRequested: devReq.ParentRequest.TimeRequested,
                                    status: devReq.Status,
                                    priority: devReq.ParentRequest.ShouldCreateArchive ? RequestPriority.AutomaticDataRequest : RequestPriority.ManualDataRequest,
                                    exportFlags: devReq.ParentRequest.AdminColumns);

                                regPerPmu[expInfo.DeviceRequestId] = expInfo;
                            }
                        }
                    }

                    // update the database
                    using (Profile.Step("repo-update"))
                    {
                        // This writes the batched changes from both phases above. Finished
                        // requests were already written one by one through
                        // MarkAsFinishedAndCheckParentReq.
                        devRepo.UpdateMultiple(updatedDevs);
                        expRepo.UpdateMultiple(updatedExports);
                    }

                    // background analyzer task (happens once for a new request, then analysis is kept in status)
                    foreach (var kvp in _requestsByPmuId)
                    {
                        var expPmuId = kvp.Key;
                        var expInfos = kvp.Value.ToList();

                        if (expInfos.Count == 0)
                            continue;

                        var expInfo = expInfos.Select(v => v.Value).MinBy(r => r.TimeRequested);

                        if (expInfo.DownloadStatus == null && expInfo.AnalyzerTask == null)
                        {
                            new PmuLog(expPmuId, Log).Info("Starting background analyzer task for export request ", expInfo);
                            // AnalyzerTask is assigned before Start, so a sync that overlaps the
                            // run sees it as busy. The task clears the field itself once
                            // DownloadStatus is set.
                            var analyzerTask = new Task(() =>
                            {
                                expInfo.DownloadStatus = CreateMissingRangesIfNotCanceled(expInfo);
                                expInfo.AnalyzerTask = null;
                            });
                            expInfo.AnalyzerTask = analyzerTask;
                            analyzerTask.Start();

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first match in dictionary enumeration order, which ConcurrentDictionary does
        /// not guarantee. The choice is therefore not sorted by request time.
        /// </summary>
        private IFullExportDownloadStatus GetNextRequestWithMissingDBRanges(int pmuId)
        {
            using (Profile.Step("GetNextRequestWithMissingDBRanges"))
            {
                Log4NetExt.Debug(Log, "Searching for next request with missing DB ranges for ", PmuLog.GetPmuName(pmuId));

                var reqs = GetRequestsForPmu(pmuId);
                // A request qualifies when its analysis is done, its device part is not Finished,
                // it is not canceled, and its status does not yet report all remote data in the
                // database.
                var firstReqWithRange = reqs.Values.FirstOrDefault(r =>
                    r.DownloadStatus != null && r.DownloadStatus.DeviceDownloadStatus.Status != ExportDownloadStatusType.Finished &&
                    !r.IsCanceled && !r.Status.IsAllRemoteDataInDatabase());

                return firstReqWithRange.Coalesce(r => r.DownloadStatus);
            }
        }

        private IFullExportDownloadStatus GetNextRequestWithMissingDiskRanges()
        {
            using (Profile.Step("GetNextRequestWithMissingDiskRanges"))
            {
                // Takes a snapshot of the per-PMU dictionaries and flattens them into one sequence
                // of requests covering all PMUs.
                var flatList = _requestsByPmuId.Values.ToList().SelectMany(r => r.Values);

                var firstReqWithRange = flatList.FirstOrDefault(r =>
                    r.DownloadStatus != null && r.DownloadStatus.DiskFileDownloadStatus.Status != ExportDownloadStatusType.Finished &&
                    !r.IsCanceled && !r.Status.IsAllSdDataInDatabase());

                return firstReqWithRange.Coalesce(r => r.DownloadStatus);
            }
        }

        /// <summary>
        /// GetOrAdd never returns null, but it permanently adds an empty dictionary for any PMU id
        /// that is asked about.
        /// </summary>
        private ConcurrentDictionary<long, ExportInfo> GetRequestsForPmu(int pmuId)
        {
            return _requestsByPmuId.GetOrAdd(pmuId, _ => new ConcurrentDictionary<long, ExportInfo>());
        }

        /// <summary>
        /// An existing DownloadStatus is returned unchanged, so repeated calls do not analyze
        /// twice. The analysis runs even for canceled requests; the cancel flag only decides how
        /// its result is marked afterwards.
        /// </summary>
        private FullExportDownloadStatus CreateMissingRangesIfNotCanceled(ExportInfo expInfo)
        {
            var resultStatus = expInfo.DownloadStatus;

            if (resultStatus != null)
                return resultStatus;

            new PmuLog(expInfo.PmuId, Log).Debug("Creating missing ranges for device ", expInfo.ToString());

            resultStatus = CreateMissingFrameListForDeviceRequest(expInfo);
            expInfo.DownloadStatus = resultStatus;

            if (!expInfo.IsCanceled)
            {
                // there were no frames eligible for download from the device?
                if (resultStatus.DeviceDownloadStatus.RangesToRequest.Length == 0)
                {
                    resultStatus.DeviceDownloadStatus.Status = ExportDownloadStatusType.Finished;
                    expInfo.Status |= RequestStatus.ExportCompletedOnDevice;
                }

                // there were no frames eligible for download from storage?
                if (resultStatus.DiskFileDownloadStatus.RangesToRequest.Length == 0)
                {
                    resultStatus.DiskFileDownloadStatus.Status = ExportDownloadStatusType.Finished;
                    expInfo.Status |= RequestStatus.ExportCompletedFromStorage;
                }
            }
            else
            {
                expInfo.Status |= RequestStatus.ExportCanceled;
                resultStatus.DeviceDownloadStatus.Status = ExportDownloadStatusType.Canceled;
                resultStatus.DiskFileDownloadStatus.Status = ExportDownloadStatusType.Canceled;
            }

            return resultStatus;
        }

        /// <summary>
        /// Forces the row into a finished state: the full-completion bit is set, progress becomes
        /// 100, collected frames equal frames to collect, and no time remains. The row is saved
        /// before the parent is checked.
        /// </summary>
        private void MarkAsFinishedAndCheckParentReq(IRepoSession session, DeviceRequest deviceRequest)
        {
            var log = new PmuLog(deviceRequest.NetworkID, Log);
            log.Info("Updating DB status... ");

            deviceRequest.Status |= RequestStatus.ExportCompletedFully;
            deviceRequest.Progress = 100f;
            deviceRequest.FramesCollected = deviceRequest.FramesToCollect;
            deviceRequest.EstimatedTimeRemainingSec = 0;

            session.GetRepo<IDeviceRequestRepo>().Update(deviceRequest);

            var parentReq = deviceRequest.ParentRequest;

            log.Info("Device request finished: ", deviceRequest.ToString(), ", checking if parent request finished: ", parentReq.ToString());

            FinishRequestIfAllDevicesAreDone(session, parentReq);
        }

        private void FinishRequestIfAllDevicesAreDone(IRepoSession session, ExportRequest exportRequest)
        {
            // Check if all device requests of this export are done.
            Log.Info("Checking if individual device reqs are done...");

            // The check sees the in-memory status just set on the finishing device request. An
            // export with an empty DeviceRequests list counts as finished, because All returns
            // true for no elements.
            var allDevRequestsFinished = exportRequest.DeviceRequests.All(d => d.Status.IsAllDataInDatabase());

            if (allDevRequestsFinished)
            {
                Log4NetExt.Info(Log, "ALL DEVICE REQUESTS FINISHED. Closing parent request ", exportRequest.ToString());

                exportRequest.Status |= RequestStatus.ExportFinished;
                exportRequest.TimeFinished = TimeProvider.UtcNow;

                session.GetRepo<IExportRequestRepo>().Update(exportRequest);
            }
            else
            {
                Log.Info("All devices not yet finished.");
            }
        }

        /// <summary>
        /// Two lookups run concurrently as futures: ranges missing from the FrameInfo table, and
        /// ranges present on the local card. Reading Value waits for each to finish, and then the
        /// two results are merged.
        /// </summary>
        private FullExportDownloadStatus CreateMissingFrameListForDeviceRequest(ExportInfo info)
        {
            using (Profile.Step("CreateMissingFrameListForDeviceRequest"))
            {
                var pmuId = info.PmuId;
                var range = info.TimeRange;
                var fps = info.Fps;

                var pmuLog = new PmuLog(pmuId, Log);
                pmuLog.Debug("Creating missing frame list for ", info.ToString());

                // The local card is queried by DateTime, while the FrameInfo query further down
                // uses the raw tick values of the same range.
                var timeRange = range.Project(r => r.ToDateTimeUtc());

                // Whether frames can be collected is decided from the device's last measurement
                // group. If they cannot, both range lists are returned empty.
                if (!PmuState.Capabilities.ForDevice(_repoFactory.GetSelfManagedRepo<ICachedMeasurementGroupRepo>().GetLastMeasurementGroupForDevice(pmuId)).SupportsFrameCollecting)
                {
                    pmuLog.Info("    --> this device does not support collecting frames".FormatWith(info.CompositeRequestId, info.DeviceRequestId));
                    return new FullExportDownloadStatus(info, new List<Range<uint>>(), new List<Range<uint>>());
                }

                {
                    Future<List<Range<uint>>> extractionRangesTask = Future.Create(() =>
                    {
                        pmuLog.Info("  --> Checking FrameInfo table");

                        using (var session = _repoFactory.OpenSession())
                        {
                            var repo = session.GetRepo<IFrameInfoRepo>();
                            // The callback lets the FrameInfo query check for cancellation while
                            // it runs. The SourceAllBufferedData admin flag is passed through to
                            // decide how missing ranges are computed.
                            var resultingCounters = repo.GetMissingRanges(pmuId, fps, range.Start, range.End, () => info.IsCanceled, info.ExportFlags.IsFlagSet(AdminColumns.SourceAllBufferedData));
                            if (resultingCounters != null)
                                pmuLog.Info("    --> Found ", resultingCounters.Count.ToString(), " MISSING ranges in FrameInfo");
                                else
                                pmuLog.Info("    --> Unable to find missing ranges in FrameInfo for exp.req {0}/dev.req {1}! Is this request outside valid FrameInfo range?".FormatWith(info.CompositeRequestId, info.DeviceRequestId));

                            // The result can be null, which is logged as a possible out-of-range
                            // request and handled by the caller below.
                            return resultingCounters;
                        }
                    });

                    Future<List<FrameRange>> sdAvailableRangesTask = Future.Create(() =>
                    {
                        pmuLog.Debug("  --> Checking disk data (SD)");

                        var frameTimeRanges = _localCardManager.GetLocalCardSingletonForPmu(pmuId).GetAvailableRangesByTime(timeRange).ToList();
                        pmuLog.Debug("    --> Found ", frameTimeRanges.Count.ToString(), " SD EXISTING ranges");
                        return frameTimeRanges;
                    });

                    var diskFileAvailableRanges = sdAvailableRangesTask.Value;
                    var counterList = extractionRangesTask.Value;

                    // If the missing ranges are unknown, the device gets nothing and every
                    // available SD range is imported as found, without being intersected.
                    if (counterList == null)
                            return new FullExportDownloadStatus(info, new List<Range<uint>>(), diskFileAvailableRanges.Select(fr => fr.Counter).ToList());


                    // If there is nothing on the SD card, every missing range goes to the device.
                    if (diskFileAvailableRanges.Count == 0)
                    {
                        pmuLog.Debug("    - nothing to import from SD, only from the device");
                        return new FullExportDownloadStatus(info, counterList, new List<Range<uint>>());
                    }

                    pmuLog.Debug("  --> counterList contents (all ranges currently missing from the db):");
                    foreach (var range1 in counterList)
                    {
                        pmuLog.Debug("      - ", range1.ToString());
                    }

                    var sdRanges = new List<FrameRange>();

                    pmuLog.Debug("  --> Intersecting counterList with diskFileAvailableRanges");
                    pmuLog.Debug("    --> diskFileAvailableRanges (SD) before intersection:");

                    foreach (var r in diskFileAvailableRanges)
                    {
                        pmuLog.Debug("      - ", r.ToString());
                    }

                    // Each missing counter range is wrapped in a FrameRange with a placeholder
                    // time range, because only message counters are compared. Each SD range is
                    // then clipped to it. Example: missing 100–200 against an SD range of 150–300
                    // yields the SD range clipped to the 150–200 overlap.
                    foreach (var r1 in counterList)
                    {
                        pmuLog.Debug("    --> now intersecting ", r1.ToString(), " from counterList (which is missing from the db)");

                        sdRanges.AddRange(diskFileAvailableRanges.GetIntersection(
                            new FrameRange(r1, Range.Create(DateTime.MinValue, DateTime.MinValue)),
                            (a, b) => a.MessageCounter - b.MessageCounter,
                            (f, start, end) => f.IntersectWithCounterRange(new Range<uint>((uint)start.MessageCounter, (uint)end.MessageCounter))
                        ));

                        pmuLog.Debug("    --> sdRanges is now:");

                        foreach (var range1 in sdRanges)
                        {
                            pmuLog.Debug("      - ", range1.ToString());
                        }
                    }

                    // From here on, only the SD parts that fill gaps in the database are imported,
                    // not everything the card holds.
                    diskFileAvailableRanges = sdRanges;

                    pmuLog.Debug("  --> Removing sd ranges from db missing ranges");

                    // for each frame range found locally, remove coresponding ranges from missing ranges
                    foreach (var frameRange in diskFileAvailableRanges)
                    {
                        pmuLog.Debug("   Removing SD range: ", frameRange.ToString());
                        // Counters the card can supply are taken out of the device list.
                        // Continuing the example, removing 150–200 from 100–200 leaves only the
                        // lower part to be fetched from the device.
                        counterList.RemovePartial(frameRange.Counter);
                    }

                    pmuLog.Debug("- AFTER MERGING:");
                    {
                        // The summary lists at most 15 ranges per source and appends "(etc.)" when
                        // there are more, which keeps the log entry bounded.
                        var sb = new StringBuilder();

                        if (counterList.Count > 0)
                        {
                            sb.AppendLine("- After merging, ranges to collect from device are: ");
                            foreach (var counterRange in counterList.Take(15))
                                sb.AppendLine(counterRange.ToString());

                            if (counterList.Count > 15)
                                sb.AppendLine("(etc.)");
                        }
                        else
                        {
                            sb.AppendLine("- Nothing to collect from the device");
                        }

                        if (diskFileAvailableRanges.Count > 0)
                        {
                            sb.AppendLine("- After merging, SD card ranges to import are: ");
                            foreach (var sdRange in diskFileAvailableRanges.Take(15))
                                sb.AppendLine(sdRange.ToString());

                            if (diskFileAvailableRanges.Count > 15)
                                sb.AppendLine("(etc.)");
                        }
                        else
                        {
                            sb.AppendLine("- Nothing to import from the SD card");
                        }

                        pmuLog.Debug(sb.ToString());
                    }

                    // The device half receives the reduced missing list, and the disk half
                    // receives the counter ranges of the clipped SD ranges.
                    return new FullExportDownloadStatus(info, counterList, diskFileAvailableRanges.Select(f => f.Counter).ToList());
                }
            }
        }

        /// <summary>
        /// Called when user interaction updated the request - change status to cancelled.
        /// </summary>
        public void UpdateExportRequestStatus(ExportDownloadStatus request)
        {
            // Only the canceled case is acted on; any other state leaves the download status
            // unchanged.
            if (request.Parent.ExportInfo.IsCanceled)
            {
                request.Status = ExportDownloadStatusType.Canceled;
            }
        }
    }
}
