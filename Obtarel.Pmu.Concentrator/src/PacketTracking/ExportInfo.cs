/*
 * Holds one device-level export request. Its ids, PMU, frame rate, time range, priority and flags
 * are fixed at construction, while status, cancellation, the download tracker and the analyzer
 * task can change afterwards. Status and IsCanceled work together so that cancellation always
 * shows in the reported status. Equality and hashing rest only on the device request id, so
 * instances can key sets and dictionaries by that id.
 */
using System;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.C37_118;
namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    /// <summary>
	/// Represents an export request preserved in the concentrator.
	/// </summary>
	public class ExportInfo : IEquatable<ExportInfo>
    {
        private readonly long _compositeRequestId;
        private readonly long _deviceRequestId;
        private readonly int _pmuId;
        private readonly byte _fps;  
        private RequestStatus _status;
        private readonly Range<long> _timeRange;
        private readonly DateTime _timeRequested;
        private readonly RequestPriority _priority;
        private readonly ExportAdminColumns _exportFlags;  
		
		 public long CompositeRequestId         { get { return _compositeRequestId; } }
        public long DeviceRequestId             { get { return _deviceRequestId; } }
        public int PmuId                        { get { return _pmuId; } }
        public byte Fps                         { get { return _fps; } }

		public Range<long> TimeRange            { get { return _timeRange; } }     
        public DateTime TimeRequested           { get { return _timeRequested; } }

		/// <summary>
		/// The getter ORs in Canceled whenever IsCanceled is true, even if IsCanceled was set after
		/// the last assignment. The setter also stores Canceled in _status while canceled, so that
		/// flag stays in _status even if IsCanceled is later cleared.
		/// </summary>
		public RequestStatus Status {
			get { return IsCanceled ? _status | RequestStatus.Canceled : _status; }
			set { if (IsCanceled) value |= RequestStatus.Canceled; _status = value; }
		}
        public bool IsCanceled { get; set; }

        public RequestPriority Priority { get { return _priority; } }
        public ExportAdminColumns ExportFlags { get { return _exportFlags; } }

        public FullExportDownloadStatus DownloadStatus { get; set; }
        public System.Threading.Tasks.Task AnalyzerTask { get; set; }
        /// <param name="expId">CompositeRequestId: ID of the parent export request.</param>
        /// <param name="devId">DeviceRequestId:  Request ID sent to the device.</param>
        public ExportInfo(long expId, long devId, int pmuId, int fps, Range<long> range, DateTime timeRequested, RequestStatus status, RequestPriority priority, ExportAdminColumns exportFlags )
        {
            _compositeRequestId = expId;
            _deviceRequestId = devId;
            _pmuId = pmuId;
            // The frame rate is narrowed to a byte, so callers must pass a value from 0 to 255.
            _fps = (byte)fps;
            _timeRange = range;
            _priority = priority;
            _timeRequested = timeRequested;
            _exportFlags = exportFlags;
            // This goes through the setter, and IsCanceled is still false here, so the status is
            // stored as given.
            Status = status;

            DownloadStatus = null;
        }

        #region Equality

        public bool Equals(ExportInfo other)
        {
            // Only the device request id is compared, so two entries with the same device id but
            // different parent ids count as equal; null is never equal.
            return !ReferenceEquals(other, null) && _deviceRequestId == other._deviceRequestId;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ExportInfo);
        }

        public override int GetHashCode()
        {
            return _deviceRequestId.GetHashCode();
        }

        #endregion

        public override string ToString()
        {
            var id = DownloadStatus; var idStr = "(DL status: ";
            if (id != null)
            {
                idStr = "(DL status: ";
                if (id.DeviceDownloadStatus != null) idStr += " DEV: " + id.DeviceDownloadStatus.Status;
                if (id.DiskFileDownloadStatus != null) idStr += " SD: " + id.DiskFileDownloadStatus.Status;
            }
            else
            {
                // With no tracker attached, the text reads "(DL status: null)".
                idStr += "null";
            }
            idStr += ")";
            return "ExportInfo [DeviceRequest ID " + DeviceRequestId + 
                "(Parent ExportRequest ID " + CompositeRequestId + 
                "), PMU #" + PmuId + 
                ", time range " + TimeRange.Project(t => t.ToDateTimeUtc()) +
                ", " + (IsCanceled ? "CANCELED" : "active") + 
                    ", Overall Status " + Status + " " + idStr + "]";
        }
    }
}
