/*
 * Describes a cached block of 60 one-minute items for an aggregate quantity, passing the quantity
 * and timestamp on to the base CachedBlock. A TicksPerItem of 600,000,000 is 60 s × 10,000,000
 * ticks per second, so one block covers one hour.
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
    public class Cache60x1m : CachedBlock
    {
        public Cache60x1m()
        {
        }

        public Cache60x1m(AggregateQuantity qty, long timestamp)
            : base(qty, timestamp)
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
                return 600000000L;
            } // 10000000 * 60 = 600000000
        }

        public override AggregateInterval ItemInterval
        {
            get { return AggregateInterval.Minute; }
        }
    }
}
