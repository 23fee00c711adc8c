/*
 * Reads export requests by status and moves them through status changes. Each change is applied to
 * the request and to all of its device requests inside one serializable transaction. RequestStatus
 * is used both as bit flags and as an ordered value: some queries mask bits, others compare
 * against Finished with less-than. A status change looks the request up by id, runs a side action
 * on it, applies the status and IsCanceled functions, then logs.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using System.Data;

namespace Obtarel.Pmu.Data.Repositories
{
	internal class ExportRequestRepo : BaseRepo<ExportRequest>, IExportRequestRepo
	{
		private readonly ILog Log = LogManager.GetLogger("ExportRequestRepository");

		public ExportRequestRepo(NhSessionWrapper nhRepo)
			: base(nhRepo)
		{
		}

		public IExportRequestRepo GetUserFilteredRepo(string userId)
			=> new PerUserExportRequestRepo(SessionWrapper, this, userId);


		/// <summary>
		/// Returns the first matching device request in whatever order the query yields, or null
		/// when none is below Finished.
		/// </summary>
		public DeviceRequest GetNextNonFinishedExportRequest(int deviceId)
			=> (from r in Session.Query<DeviceRequest>()
				where r.NetworkID == deviceId && r.Status < RequestStatus.Finished
				select r).FirstOrDefault();

		/// <summary>
		/// A request counts as non-finished until its Released bit is set, whatever other bits it
		/// carries.
		/// </summary>
		public IEnumerable<ExportRequest> GetAllNonFinishedRequests()
			=> from req in Session.Query<ExportRequest>()
			   where (req.Status & RequestStatus.Released) == 0
			   select req;

		/// <summary>
		/// Requests that create an archive count as finished only once ArchiveReady is set; all
		/// others count once Finished is set.
		/// </summary>
		public IEnumerable<ExportRequest> GetAllFinishedRequests()
			=> from req in Session.Query<ExportRequest>()
			   where (req.ShouldCreateArchive && (req.Status & RequestStatus.ArchiveReady) == RequestStatus.ArchiveReady)
					|| (!req.ShouldCreateArchive && (req.Status & RequestStatus.Finished) == RequestStatus.Finished)
			   select req;

		public IEnumerable<ExportRequest> GetAllNonExaminedRequests()
			=> from req in Session.Query<ExportRequest>()
			   where req.Status == RequestStatus.New
			   select req;

		public IEnumerable<ExportRequest> GetAllNonDownloadedRequests()
			=> from req in Session.Query<ExportRequest>()
			   where req.Status < RequestStatus.Finished
			   select req;

		public IEnumerable<ExportRequest> GetAllRequestsReadyForArchiving()
			=> from req in Session.Query<ExportRequest>()
			   where req.ShouldCreateArchive && (req.Status & (RequestStatus.Finished | RequestStatus.Canceled | RequestStatus.ArchiveReady | RequestStatus.Retired)) == RequestStatus.Finished
			   select req;

		public IEnumerable<ExportRequest> GetAllRequestsReadyForRetiring()
		{
			var oneWeekAgo = TimeProvider.UtcNow.Subtract(TimeSpan.FromDays(7));
			// Selects requests not yet retired that were either requested over a day ago without
			// an archive, or requested over seven days ago in any case.
			return from req in Session.Query<ExportRequest>()
				   where (req.Status & RequestStatus.Retired) == 0 && ((!req.ShouldCreateArchive && req.TimeRequested < TimeProvider.UtcNow.Subtract(TimeSpan.FromDays(1)))
					   || req.TimeRequested < oneWeekAgo)
				   select req;
		}

		public ExportRequest CancelRequest(long id)
			=> ChangeStatus(id, (_) => RequestStatus.Canceled, (_) => true, "canceled");

		public ExportRequest Retire(long id)
			=> ChangeStatus(id, (s) => s | RequestStatus.Retired, (b) => b, "retired");

		public ExportRequest Reset(long id)
		{
			var req = Find(id);
			if (req == null)
			{
				return null;
			}

			// Both branches clear IsCanceled and restamp TimeRequested. Unlike the shorter
			// overload, they leave ArchiveLocation untouched.
			if (req.ShouldCollect)
			{
				return ChangeStatus(id, (_) => RequestStatus.New, (_) => false,
					r => r.TimeRequested = TimeProvider.UtcNow, "status reset to 'requested'");
			}

			return ChangeStatus(id, (_) => RequestStatus.Finished, (_) => false,
				r => r.TimeRequested = TimeProvider.UtcNow, "status reset to 'all download finished' (ShouldCollect was 'false')");
		}

		public ExportRequest ChangeStatus(long id, Func<RequestStatus, RequestStatus> change, Func<bool, bool> isCanceledChange, string logMessage)
			=> ChangeStatus(id, change, isCanceledChange, r => r.ArchiveLocation = null, logMessage);

		public ExportRequest ChangeStatus(long id, Func<RequestStatus, RequestStatus> statusChange, Func<bool, bool> isCanceledChange, Action<ExportRequest> action, string logMessage)
		{
			var req = Find(id);
			if (req == null)
			{
				return null;
			}
			// The action runs before the status change, so its edits are saved by the Update
			// inside the transaction.
			action(req);
			ChangeStatus(req, statusChange, isCanceledChange);
			Log4NetExt.Info(Log, $"{req}", " ", logMessage);
			return req;
		}

		public void ChangeStatus(ExportRequest req, Func<RequestStatus, RequestStatus> statusChange, Func<bool, bool> isCanceledChange)
		{
			Session.WithinTransaction(IsolationLevel.Serializable, () =>
			{
				req.Status = statusChange(req.Status);
				req.IsCanceled = isCanceledChange(req.IsCanceled);
				foreach (var r in req.DeviceRequests)
				{
					r.Status = statusChange(r.Status);
					r.IsCanceled = isCanceledChange(r.IsCanceled);
					Session.Update(r);
				}

				Session.Update(req);
			});
		}
	}
}
