/*
 * Describes a cached block of 60 one-second items, so one block covers one minute at 10,000,000
 * ticks per item.
 */
using System.IO.Compression;
using System.Runtime.Remoting.Messaging;
using Dapper;
using log4net;
using ProtoBuf;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Caching
{
	public class Cache60x1s : CachedBlock
	{
        /// <summary>
        /// These public mutable statics repeat the override values, but the overrides return
        /// literals, so reassigning these statics does not change the block.
        /// </summary>
        public static int ItemsPerBlock60x1 = 60;
        public static long TicksPerItem60x1 = 10000000L;
		
        public Cache60x1s()
		{
		}

		public Cache60x1s(AggregateQuantity qty, long timestamp) : base(qty, timestamp)
		{
		}

		public override int ItemsPerBlock
		{
			get
			{
				return 60;
			}
		}

		public override long TicksPerItem
		{
			get
			{
				return 10000000L;
			}
		}

		public override AggregateInterval ItemInterval
		{
			get
			{
				return AggregateInterval.Second;
			}
		}
	}
}
