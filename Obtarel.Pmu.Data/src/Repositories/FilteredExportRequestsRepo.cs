/*
 * Queries and changes export requests within a filtered set. The status queries test RequestStatus
 * bit combinations on the filtered entities. The cancel, retire and reset operations all go
 * through one ChangeStatus path. That path applies the same status and cancel-flag functions to
 * the request and to each of its device requests. It then updates them all through the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal abstract class FilteredExportRequestsRepo : FilteredRepo<ExportRequest>, IExportRequestRepo
    {
        /// <summary>
        /// Logger used to record each status change made through ChangeStatus.
        /// </summary>
        private readonly log4net.ILog Log = log4net.LogManager.GetLogger(nameof(FilteredExportRequestsRepo));

        public FilteredExportRequestsRepo(NhSessionWrapper sessionWrapper, IExportRequestRepo parent)
            : base(sessionWrapper, parent)
        {
        }

        public IExportRequestRepo GetUserFilteredRepo(string userId)
        {
            return new PerUserExportRequestRepo(SessionWrapper, this, userId);
        }

        public DeviceRequest GetNextNonFinishedExportRequest(int deviceId)
        {
            // This reads device requests straight from the session, so the repository's filter
            // does not limit the result; any request with Status below DecodingFinished counts as
            // not finished.
            return Session.Query<DeviceRequest>().Where(r => r.NetworkID == deviceId && r.Status < RequestStatus.DecodingFinished).FirstOrDefault();
        }

        public IEnumerable<ExportRequest> GetAllNonFinishedRequests()
        {
            // A request counts as unfinished while none of the Canceled, ArchiveCreationFinished
            // or Failed bits are set.
            return GetFilteredEntities().Where(req => (req.Status & (RequestStatus.Canceled | RequestStatus.ArchiveCreationFinished | RequestStatus.Failed)) == 0);
        }

        public IEnumerable<ExportRequest> GetAllFinishedRequests()
        {
            // Finished means the archive is done for requests that create one, or decoding is done
            // for those that do not.
            return GetFilteredEntities().Where(req => (req.ShouldCreateArchive && (req.Status & RequestStatus.ArchiveCreationFinished) == RequestStatus.ArchiveCreationFinished) ||
                                       (!req.ShouldCreateArchive && (req.Status & RequestStatus.DecodingFinished) == RequestStatus.DecodingFinished));
        }

        public IEnumerable<ExportRequest> GetAllNonExaminedRequests()
        {
            return GetFilteredEntities().Where(req => req.Status == RequestStatus.None);
        }

        public IEnumerable<ExportRequest> GetAllNonDownloadedRequests()
        {
            return GetFilteredEntities().Where(req => req.Status < RequestStatus.DecodingFinished);
        }

        public IEnumerable<ExportRequest> GetAllRequestsReadyForArchiving()
        {
            // Ready only when DecodingFinished is the sole bit set among the four tested; e.g.
            // DecodingFinished plus Retired is excluded.
            return GetFilteredEntities().Where(req => req.ShouldCreateArchive && (req.Status & (RequestStatus.Retired | RequestStatus.Canceled | RequestStatus.ArchiveCreationFinished | RequestStatus.DecodingFinished)) == RequestStatus.DecodingFinished);
        }

        public IEnumerable<ExportRequest> GetAllRequestsReadyForRetiring()
        {
            // Not-yet-retired requests qualify after one day if they make no archive, or after
            // seven days in any case.
            return GetFilteredEntities().Where(req => (req.Status & RequestStatus.Retired) == 0 && ((!req.ShouldCreateArchive && req.TimeRequested < TimeProvider.UtcNow.Subtract(TimeSpan.FromDays(1))) ||
                                       req.TimeRequested < TimeProvider.UtcNow.Subtract(TimeSpan.FromDays(7))));
        }

        public ExportRequest CancelRequest(long id)
        {
            // Cancel replaces the whole status with Canceled and forces IsCanceled true; the
            // four-argument overload also clears ArchiveLocation.
            return ChangeStatus(id, s => RequestStatus.Canceled, b => true, "canceled");
        }

        public ExportRequest Retire(long id)
        {
            // Retire adds the Retired bit, keeps the existing flags and leaves IsCanceled as it
            // was.
            return ChangeStatus(id, s => s | RequestStatus.Retired, b => b, "retired");
        }

        public ExportRequest Reset(long id)
        {
            // Find is done here only to read ShouldCollect; a missing id returns null before any
            // change is made.
            var req = Find(id);
            if (req == null)
            {
                return null;
            }

            if (req.ShouldCollect)
            {
                // Reset uses the five-argument overload, so ArchiveLocation is kept and
                // TimeRequested is moved to now; IsCanceled is cleared.
                return ChangeStatus(id, s => RequestStatus.None, b => false, r => r.TimeRequested = TimeProvider.UtcNow, "status reset to 'requested'");
            }
            else
            {
                // Without collection, the request restarts at DecodingFinished rather than None.
                return ChangeStatus(id, s => RequestStatus.DecodingFinished, b => false, r => r.TimeRequested = TimeProvider.UtcNow, "status reset to 'all download finished' (ShouldCollect was 'false')");
            }
        }

        public ExportRequest ChangeStatus(long id, Func<RequestStatus, RequestStatus> change, Func<bool, bool> isCanceledChange, string logMessage)
        {
            // Default side effect: clears ArchiveLocation before the status changes.
            return ChangeStatus(id, change, isCanceledChange, r => r.ArchiveLocation = null, logMessage);
        }
        
        public ExportRequest ChangeStatus(long id, Func<RequestStatus, RequestStatus> statusChange, Func<bool, bool> isCanceledChange, Action<ExportRequest> action, string logMessage)
        {
            var req = Find(id);
            if (req == null)
            {
                return null;
            }

            // The extra action runs before the status change, on the request only and not on its
            // device requests.
            action(req);

            ChangeStatus(req, statusChange, isCanceledChange);

            Log.Info(req.ToString(), " ", logMessage);

            return req;
        }

        /// <summary>
        /// The same functions are applied to the parent request and to each device request, so they
        /// all end in a consistent state; each object is passed to Session.Update.
        /// </summary>
        public void ChangeStatus(ExportRequest req, Func<RequestStatus, RequestStatus> statusChange, Func<bool, bool> isCanceledChange)
        {
            req.Status = statusChange(req.Status);
            req.IsCanceled = isCanceledChange(req.IsCanceled);
            foreach (var devReq in req.DeviceRequests)
            {
                devReq.Status = statusChange(devReq.Status);
                devReq.IsCanceled = isCanceledChange(devReq.IsCanceled);
                Session.Update(devReq);
            }
            Session.Update(req);
        }
    }
}
