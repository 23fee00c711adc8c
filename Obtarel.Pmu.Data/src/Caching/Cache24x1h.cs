/*
 * Describes a cached block of 24 hourly items for an aggregate quantity, passing the quantity and
 * timestamp on to the base CachedBlock. At 100 ns per tick, a TicksPerItem of 36,000,000,000 is
 * one hour (3,600 s × 10,000,000), so one block spans one day.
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
    public class Cache24x1h : CachedBlock
    {
        public Cache24x1h()
        {
        }

        public Cache24x1h(AggregateQuantity qty, long timestamp)
            : base(qty, timestamp)
        {
        }

        public override int ItemsPerBlock
        {
            get
            {
                return 24;
            }
        }

        public override long TicksPerItem
        {
            get
            {
                return 36000000000L;
            } // 600000000 * 60 = 36000000000
        }

        public override AggregateInterval ItemInterval
        {
            get { return AggregateInterval.Hour; }
        }
    }
}
