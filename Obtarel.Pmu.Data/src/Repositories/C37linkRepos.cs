using log4net;
using NHibernate;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Pmu.Data.Repositories
{
	internal class C37powerLineRepo : BaseRepo<C37powerLine>, IC37powerLineRepo
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(C37powerLineRepo));

		public C37powerLineRepo(NhSessionWrapper sessionWrapper) : base(sessionWrapper)
		{
		}

		/// <summary>
		/// Order matters: a line stored as (right, left) is not found by this query.
		/// </summary>
		public C37powerLine GetByPmuPair(int left, int right)
		{
			return Session.Query<C37powerLine>()
				.Where(c => (c.LeftPmuId == left && c.RightPmuId == right))
				.FirstOrDefault();
		}

		/// <summary>
		/// Returns an arbitrary match when the device appears in several lines.
		/// </summary>
		public C37powerLine GetByAnyPmu(int pmuId)
		{
			return Session.Query<C37powerLine>()
				.Where(c => (c.LeftPmuId == pmuId || c.RightPmuId == pmuId))
				.FirstOrDefault();
		}
	}

	internal class C37linkConfigRepo : BaseRepo<C37linkConfig>, IC37linkConfigRepo
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(C37linkConfigRepo));

		public C37linkConfigRepo(NhSessionWrapper sessionWrapper) : base(sessionWrapper)
		{
		}

		public IEnumerable<C37linkConfig> GetAllEnabledLinks()
		{
			return Session.Query<C37linkConfig>()
				.Where(c => c.IsEnabled)
				.ToList();
		}

		public C37linkConfig GetByAlvedexPmuId(int pmuId, bool enabledOnly = false)
		{
			var qry = Session.Query<C37linkConfig>();

			if (enabledOnly)
				qry = qry.Where(c => c.IsEnabled);

			return qry
				.Where(c => c.AlvedexPmuId == pmuId)
				.FirstOrDefault();
		}

		/// <summary>
		/// Replaces any existing config for this device with cfg inside one transaction, so readers
		/// never see both the old and the new row committed. Up to three attempts are made; a
		/// failure is logged, and after the third failure the last exception is rethrown to the
		/// caller.
		/// </summary>
		public void SetByAlvedexPmuId(int pmuId, C37linkConfig cfg)
		{
			var tryCount = 3;

			while (tryCount-- > 0)
			{
				try
				{
					using (var tx = Session.NhSession.BeginTransaction())
					{
						// Reads without the enabled filter, so a disabled config is replaced as
						// well.
						C37linkConfig old_cfg = GetByAlvedexPmuId(pmuId);

						if (old_cfg != null)
							Session.NhSession.Delete(old_cfg);

						Session.NhSession.Save(cfg);
						tx.Commit();
					}

					// Leaves the loop only after a successful commit; an exception skips this and
					// uses up one of the attempts.
					break;
				}
				catch (Exception e)
				{
					Log.Error(e);

					if (tryCount == 0)
						throw;
				}
			}
		}

		public C37linkConfig GetByStreamPmuId(int pmuId)
		{
			return Session.Query<C37linkConfig>()
				.Where(c => c.StreamPmuId == pmuId)
				.FirstOrDefault();
		}
	}
}
