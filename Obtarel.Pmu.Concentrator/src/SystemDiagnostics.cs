/*
 * Runs daily checks on data export requests and logs what it finds. Requests still not downloaded
 * an hour after being requested are listed in one Error entry. Requests from today that took more
 * than 30 minutes are listed in another. A check that finds nothing logs an Info line instead.
 * Both checks share one repository session opened by RunAllTests.
 */
using System;
using System.Linq;
using System.Text;
using Obtarel.Pmu.Entities;
using log4net;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Concentrator
{
    internal class SystemDiagnostics
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (SystemDiagnostics));
        readonly IRepoFactory _repoFactory;

        public SystemDiagnostics(IRepoFactory repoFactory)
        {
            _repoFactory = repoFactory;
        }

        public void RunAllTests()
        {
            Log4NetExt.Info(Log, "Daily diagnostics started on {0:HH:mm:ss}", (TimeProvider.UtcNow).ToLocalTime());

            try
            {
                using (var session = _repoFactory.OpenSession())
                {
                    CheckIfUnfinishedExportRequestsExist(session);
                    CheckIfExportRequestsTookTooLong(session);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one while opening the session, is logged and ends the
                // run. If the first check throws, the second does not run.
                Log.Error("Error while running diagnostics", ex);
            }
        }

        private void CheckIfExportRequestsTookTooLong(IRepoSession session)
        {
            DateTime thisDay = TimeProvider.UtcNow.Date;
            TimeSpan timeLimit = TimeSpan.FromMinutes(30);
            // Today means since midnight of the current UTC date. A request made at 08:00 and
            // finished at 08:45 took 45 minutes and is listed. One finished at exactly 08:30 is
            // not, since the limit must be exceeded.
            var exts = 
                _repoFactory.GetRepo<IExportRequestRepo>(session)
                .GetAllFinishedRequests().Where(r => r.TimeRequested >= thisDay && r.TimeFinished != null && r.TimeFinished - r.TimeRequested > timeLimit).ToArray();
                

            if (exts.Length > 0)
            {
                var sb = new StringBuilder();
                sb.AppendLine("Warning! Found {0} export request(s) which took more than 30 min to finish".FormatWith(exts.Length));

                for (int i = 0; i < exts.Length; i++)
                {
                    sb.Append(" ");
                    // Entries are numbered from 0.
                    sb.Append(i);
                    sb.Append(". ");
                    sb.AppendLine(exts[i].ToString());
                }
                Log.Error(sb.ToString());
            }
            else
            {
                Log.Info("Slow exports: none");
            }
        }
        private void CheckIfUnfinishedExportRequestsExist(IRepoSession session)
        {
            // Only requests older than one hour count; one requested 59 minutes ago is not
            // reported yet.
            DateTime timeLimit = TimeProvider.UtcNow.Subtract(TimeSpan.FromHours(1));
            var exports = _repoFactory.GetRepo<IExportRequestRepo>(session).GetAllNonDownloadedRequests().Where(r => r.TimeRequested < timeLimit).ToArray();

            if (exports.Length > 0)
            {
                var sb = new StringBuilder();
                sb.AppendLine("Warning! Found {0} unfinished export request(s), older than 1 hour".FormatWith(exports.Length));

                for (int i = 0; i < exports.Length; i++)
                {
                    sb.Append(" ");
                    sb.Append(i);
                    sb.Append(". ");
                    sb.AppendLine(exports[i].ToString());
                }
                Log.Error(sb.ToString());
            }
            else
            {
                Log.Info("Unfinished requests: none");
            }
        }
    }
}
