/*
 * Reads and writes links between pairs of measurement devices through the shared NHibernate
 * session, and picks for each line the link record in force at a given moment.
 */
using System.Collections.Generic;
using System.Linq;
using log4net;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

#pragma warning disable 1591

namespace Obtarel.Pmu.Data.Repositories
{
    using System;

    internal class CustomPmuLinkRepo : BaseRepo<CustomPmuLink>, ICustomPmuLinkRepo
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(CustomPmuLinkRepo));

        public CustomPmuLinkRepo(NhSessionWrapper sessionWrapper) : base(sessionWrapper)
        {
        }

        public IEnumerable<CustomPmuLink> GetLinesSorted(DateTime timestamp)
        {
            var allLines = Session.Query<CustomPmuLink>().ToList();
            var timeStarted = timestamp.Ticks;
            // A link is in force when TimeStarted <= ticks and either TimeEnded is null or ticks <
            // TimeEnded, so a link from 100 to 200 matches at 199 but not at 200. All rows are
            // loaded and filtered in memory. They are sorted newest start first before duplicates
            // by LineId are removed, then ordered by LineId.
            return allLines
                .Where(c => c.TimeStarted <= timeStarted && (c.TimeEnded != null && timeStarted < c.TimeEnded || c.TimeEnded == null))
                .OrderByDescending(c => c.TimeStarted)
                .Distinct(c => c.LineId)
                .OrderBy(c => c.LineId);
        }

        public IEnumerable<CustomPmuLink> GetActiveLinesSorted()
        {
            return GetLinesSorted(TimeProvider.UtcNow);
        }

        public IEnumerable<CustomPmuLink> GetByPmuPair(int left, int right)
        {
            return Session.Query<CustomPmuLink>().Where(c => c.StartPmuId == left && c.EndPmuId == right).ToList();
        }

        /// <summary>
        /// Commits its own transaction and, unlike BaseRepo.SaveOrUpdate, does not increment the
        /// table version.
        /// </summary>
        public override void SaveOrUpdate(CustomPmuLink cfg)
        {
            using (var tr = Session.NhSession.BeginTransaction())
            {
                Session.NhSession.SaveOrUpdate(cfg);
                tr.Commit();
            }
        }
    }
}
