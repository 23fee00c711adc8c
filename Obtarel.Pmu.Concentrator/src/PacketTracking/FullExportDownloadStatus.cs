/*
 * Combines the disk-file and device download trackers of one export request into a single view.
 * The constructor builds both child trackers, each given this object as its parent, and keeps them
 * in a fixed array that progress averaging and bulk status updates walk. Overall status is worked
 * out on each read from the parent request's cancellation and the two children's states. Frame
 * counts come from the device tracker alone. Equality and hashing defer to the parent ExportInfo,
 * so they follow its device request id.
 */
using System;
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    /// <summary>
    /// Tracks the "global" state of each download.  
    /// </summary>
    public class FullExportDownloadStatus : IFullExportDownloadStatus, IEquatable<FullExportDownloadStatus>
    {
        private readonly ExportDownloadStatus[] _allStatuses;
        private readonly ExportInfo _exportInfo;
        private readonly ExportDownloadStatus _fileStatus;
        private readonly ExportDownloadStatus _deviceStatus;

        public FullExportDownloadStatus(ExportInfo parentInfo, IEnumerable<Range<uint>> deviceRanges, IEnumerable<Range<uint>> diskFileRanges)
        {
            _exportInfo = parentInfo;
            _fileStatus = new ExportDownloadStatus(this, diskFileRanges);
            _deviceStatus = new ExportDownloadStatus(this, deviceRanges);
            // The array is built after both children exist so it never holds nulls, with the
            // disk-file tracker first.
            _allStatuses = new[] { DiskFileDownloadStatus, DeviceDownloadStatus };
        }

        public ExportInfo ExportInfo { get { return _exportInfo; } }

        /// <summary>Tracks progress of the disk file download.</summary>
        public ExportDownloadStatus DiskFileDownloadStatus { get { return _fileStatus; } }

        /// <summary>Tracks progress of the device download.</summary>	
        public ExportDownloadStatus DeviceDownloadStatus { get { return _deviceStatus; } }

        public float TotalProgress 
        {
            get 
            {
                var p = 0.0f;
                var numJobs = 0;
                foreach (var status in _allStatuses)
                {
                    // A download with no ranges to request is left out of the average instead of
                    // counting as zero progress.
                    if (status.InitialNumberOfRangesToRequest > 0)
                    {
                        p += status.Progress;  
                        ++numJobs;
                    }
                }
                // With no ranges in either download there is nothing to wait for, so 100 is
                // returned. Otherwise, for example, progress of 50 and 100 gives 75, and a
                // device-only job at 40 gives 40.
                if (numJobs == 0) return 100;
                return p / numJobs;  
            }
        }

        public int FramesCollectedSoFar { get { return _deviceStatus.FramesCollectedSoFar; } }

        public int TotalFramesToCollect { get { return _deviceStatus.TotalFramesToCollect; } }

        public RequestStatus TotalStatus
        {
            get
            {
                // Cancellation on the request wins over everything, then a canceled child, and
                // only after that are finished children turned into completion flags.
                if ( ExportInfo.IsCanceled ) 
                    return RequestStatus.Canceled;

                var diskStatus = _fileStatus.Status; var devStatus = _deviceStatus.Status;
                if (diskStatus == ExportDownloadStatusType.Canceled || devStatus == ExportDownloadStatusType.Canceled) return RequestStatus.Canceled;

                // Just take the logical OR of the two, since the total request is REALLY only complete when both are complete.
                // Also, since the RequestStatus enum is made of flag values, rather than any kind of order that would be misleading
                // (e.g., DeviceComplete would be "greater" than the value of Complete since its value is Complete | Device),
                // we have to explicitly check it and use the appropriate flags.
                var res = RequestStatus.Ok;
                if (diskStatus == ExportDownloadStatusType.Finished) res |= RequestStatus.DiskFileComplete;
                if (devStatus == ExportDownloadStatusType.Finished) res |= RequestStatus.DeviceComplete;
                return res;
            } 
        }

        public void UpdateAllStatuses(ExportDownloadStatusType type)
        {
            // Both children get the same state, disk file first, in the array's order.
            foreach (var status in _allStatuses)
                status.Status = type;
        }

        #region Equality
        public bool Equals(FullExportDownloadStatus other)
        {
            return !ReferenceEquals(other, null) && ExportInfo.Equals(other.ExportInfo); 
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as FullExportDownloadStatus);
        }

        public override int GetHashCode()
        {
            return ExportInfo.GetHashCode();
        }
        #endregion

        public override string ToString()
        {
            return "Request info: {0}, DeviceReqStatus: {1}, DiskFileStatus: {2}".FormatWith(ExportInfo, DeviceDownloadStatus, DiskFileDownloadStatus);
        }
    }
}
