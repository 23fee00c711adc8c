/*
 * Drives one live PMU's detailed export: each consumed packet triggers a check of the current
 * export request, and when that request is no longer in progress the next one is fetched from the
 * export request manager and its frame ranges are loaded into an internal highest-priority
 * missing-ranges tracker. Progress is computed from how many packets that tracker still reports
 * missing and written back through the manager. The current request lives in the shared tracker
 * state object. The IMissingRangesTracker members delegate to the internal tracker under the same
 * lock used for status sync, so range consumers and packet processing do not interleave.
 */
using System;

using System.Linq;
using Obtarel.Collections;
using Obtarel.Core;
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Threading;
using Obtarel.Diagnostics;


namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    /// <summary>Consumes raw packets and tracks the missing ranges needed by the pending export requests.</summary>
    internal class DetailedExportPacketTracker : IConsumer<IRawPacket>, IMissingRangesTracker
    {
        private readonly PmuLog Log;

        static readonly IProfiler Profile = Profiler.GetProfiler(typeof(DetailedExportPacketTracker));

        private readonly int _pmuId;
        private readonly IExportRequestManager _exportRequestManager;
        private readonly ISdMemoryStatusInternal _memoryTracker;
        private readonly IMissingRangesTracker _missingRanges;
        private readonly IDetailedPacketTrackerState _state;

        /// <summary>
        /// Guards the internal tracker and request status updates; Monitor locks are reentrant, so
        /// LoadNextRequest can call SyncAndCheckRequestStatus while holding it.
        /// </summary>
        private readonly object _lock = new object();

        public DetailedExportPacketTracker(int pmuId, ISdMemoryStatusInternal memoryTracker, IMissingRangesSource missingRangesSrc, IExportRequestManager exportReqManager, IDetailedPacketTrackerState state)
        {
            _memoryTracker = memoryTracker;
            // The internal tracker is created for this PMU at HighestPriority over the given range
            // source and memory status.
            _missingRanges = MissingRangesTracker.Create(pmuId, RequestPriority.HighestPriority, memoryTracker, missingRangesSrc);
            _pmuId = pmuId;
            _state = state;
            _exportRequestManager = exportReqManager;
            Log = new PmuLog(pmuId, "DetailedExport");
        }

        // Look for requests only if we don't have info.
        private void GetNextRequestIfNecessary()
        {
            Log.Debug("GetNextRequestIfNecessary");

            using(Profile.Step("GetNextRequestIfNecessary"))
                if (SyncAndCheckRequestStatus() != ExportDownloadStatusType.InProgress)
                {
                    LoadNextRequest();
                }
        }

        // Load new request from the database.
        private void LoadNextRequest()
        {
            try
            {
                
                // Without a known memory status no request is fetched and the current one stays as
                // it is.
                if (!IsMemoryStatusKnown) return;

                _state.CurrentRequest = _exportRequestManager.GetNextExportRequestForLivePmu(_pmuId);

                lock (_lock)
                {
                    if (_state.CurrentRequest == null)
                    {
                        Log.Debug("No request available");

                        // With no pending request, leftover ranges are dropped so nothing is
                        // requested for an absent export.
                        _missingRanges.RemoveAllMissingRanges();
                    }
                    else
                    {
                        // Mark request [1] as InProgress.
                        _state.CurrentRequest.Status = ExportDownloadStatusType.InProgress;

                        var fps = new Fps(_state.CurrentRequest.Parent.ExportInfo.Fps);
                        // Ranges from the previous request are cleared before the new request's
                        // ranges are added.
                        _missingRanges.RemoveAllMissingRanges();

												var priority = _state.CurrentRequest.Parent.ExportInfo.Priority;
	                      // Casting End to long before subtracting keeps the uint arithmetic from
	                      // wrapping; ranges 0–499 and 1000–1499 give 500 + 500 = 1000 frames,
	                      // which exceeds 900 and lowers the priority.
	                      var totalFrames = _state.CurrentRequest.RangesToRequest.Sum(r => (long) r.End - r.Start + 1);

												if (totalFrames > 900)
												{
													Log.Info(totalFrames.ToString(), " frames to collect (more than 15 min.), lowering export priority");
													priority = RequestPriority.LowPriority;
												}

                        var info = new RangeRequestInfo(fps, SpeedPolicy.Normal, "DetailedExportPacketTracker", priority);

                        // Add [1] to missingPackets tracker
                      foreach (var range in _state.CurrentRequest.RangesToRequest)
                            _missingRanges.AddMissingRange(range, info);

                        Log.Debug("New request loaded: ", _state.CurrentRequest.ToString());

	                    Log.Debug("Packets missing: ", _state.CurrentRequest.ToString());
	                    foreach (var range in _state.CurrentRequest.RangesToRequest)
	                    {
		                    Log.Debug("  - ", range.ToString());
	                    }


                        // A request whose ranges already report no missing packets is marked
                        // finished by this call, so the next request is loaded recursively until
                        // one stays in progress or none is left.
                        if (SyncAndCheckRequestStatus() != ExportDownloadStatusType.InProgress)
                        {
                            LoadNextRequest();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so packet consumption continues and the
                // next consumed packet checks again.
                Log.Error("Exception in LoadNextRequest: ", ex);
            }
        }

        /// <summary>Updates missing packets left and checks if request has finished.</summary>
        /// <returns>Current status of the request.</returns>
        private ExportDownloadStatusType SyncAndCheckRequestStatus()
        {
            using (Profile.Step("SyncAndCheckRequestStatus"))
            {
                lock (_lock)
                {
                    try
                    {
                        if (_state.CurrentRequest == null)
                        {
                            Log.Debug("No export request loaded yet");
                            // Canceled makes the caller try to load a request.
                            return ExportDownloadStatusType.Canceled;
                        }

                        if (_state.CurrentRequest.Status == ExportDownloadStatusType.InProgress)
                        {
                            // [2] Update avance.
                            var frames = _missingRanges.NumberOfMissingPackets;
                            Log.Debug("Items missing: ", frames.ToString());

                            // [3] Mientras quede algo por pedir.
                            if (frames == 0)
                            {
                                // [4] Mark as finished
                                Log.Debug("Marking as finished");
                                // Zero missing packets means every requested range has arrived, so
                                // the request is finished at full progress.
                                _state.CurrentRequest.Status = ExportDownloadStatusType.Finished;
                                _state.CurrentRequest.Progress = 100;
                            }
                            else
                            {
                                // [5] Actualiza el avance (si es que ya lo conozco).
                                var totalFrames = _state.CurrentRequest.TotalFramesToCollect;

                                // Progress is left unchanged while the total is zero or less.
                                if (totalFrames > 0)
                                {
                                    var gotFrames = totalFrames - frames;
                                    // Clamping keeps progress within 0–100 even if more packets
                                    // are missing than the total; for example 1000 total and 250
                                    // missing give 750 collected and 75 percent.
                                    gotFrames = gotFrames.LimitTo(0, totalFrames);
                                    var progress = 100.0f*gotFrames/totalFrames;
                                    _state.CurrentRequest.FramesCollectedSoFar = (int)gotFrames;
                                    _state.CurrentRequest.Progress = progress;
                                }
                            }

                        }

                        Log.Debug("Current request status (before update): ", _state.CurrentRequest.Status.ToString());

                        // Status is persisted on every call, including for requests not in
                        // progress, and read back afterwards for the return value.
                        _exportRequestManager.UpdateExportRequestStatus(_state.CurrentRequest);
                      
                        var status = _state.CurrentRequest.Status;

                        Log.Debug("Current request status: ", status.ToString());

                        return status;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Exception in SyncAndCheckRequestStatus: ", ex);
                        // Returning InProgress on failure stops the caller from replacing the
                        // current request.
                        return ExportDownloadStatusType.InProgress;
                    }
                }

            }
        }

        // Checks the current export request and loads the next one when it is no longer in progress.
        public void ConsumeItem(IRawPacket item)
        {
            // The packet's contents are not used; its arrival only paces the request check.
            GetNextRequestIfNecessary();
        }

        public void Stop()
        {

        }

        #region MissingRanges controller.

        /// <summary>
        /// Reports HighestPriority constantly, even when the loaded ranges were added with
        /// LowPriority; the per-range priority is carried in each returned range's status.
        /// </summary>
        public RequestPriority Priority
        {
          get { return RequestPriority.HighestPriority; }
        }

        public IStatusRange<IRangeRequestInfo> GetNextMissingRange()
        {
            // Every tracker member below takes the same lock before delegating, so readers never
            // see the ranges half-replaced by LoadNextRequest.
            lock (_lock)
            {
                return _missingRanges.GetNextMissingRange();
            }
        }

        public long NumberOfMissingPackets
        {
            get
            {
                lock (_lock)
                {
                    return _missingRanges.NumberOfMissingPackets;
                }
            }
        }

        public void AddMissingRange(Range<uint> range, IRangeRequestInfo info)
        {
            lock (_lock)
            {
                _missingRanges.AddMissingRange(range, info);
            }
        }

        public void RemoveMissingRange(Range<uint> range, Fps fps)
        {
            lock (_lock)
            {
                _missingRanges.RemoveMissingRange(range, fps);
            }
        }

        public void RemoveAllMissingRanges()
        {
            lock (_lock)
            {
                _missingRanges.RemoveAllMissingRanges();
            }
        }

        public bool ContainsMissingItems
        {
            get
            {
                lock (_lock)
                {
                    return _missingRanges.ContainsMissingItems;
                }
            }
        }

        public bool IsMemoryStatusKnown
        {
            get
            {
                lock (_lock)
                {
                    return _missingRanges.IsMemoryStatusKnown;
                }
            }
        }
        #endregion

    }
}
