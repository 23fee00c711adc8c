/*
 * Builds a diagnostic label for one database connection, recording its sequence number, a
 * random-suffixed id, the creating thread and the UTC creation time so that ToString can tell
 * connections apart in logs.
 */
using Obtarel.Extensions;
using System;
using System.Threading;

namespace Obtarel.Pmu.Data
{
    internal class DbConnectionTrackingInfo
    {
        private readonly int _count;
        private readonly string _id;
        private readonly DateTime _timeCreated;

        //thread that created this connection 
        private readonly int _threadId;

        public DbConnectionTrackingInfo(int count)
        {
            _count = count;
            _threadId = Thread.CurrentThread.ManagedThreadId;
            // The mask keeps the random value's upper 24 bits and ORs count into the low byte, so
            // count 5 with masked random 0x12345600 gives DBCN_12345605; counts above 255 spill
            // into the random bits.
            _id = "DBCN_" + (count | (int)(StaticRandom.Next() & 0xFFFFFF00)).ToString("X8");
            _timeCreated = TimeProvider.UtcNow;
        }

        public string Id {
            get { return _id; }
        }

        public override string ToString()
        {
            return "Connection no.{0} [{1}] Created by T{2} on {3:dd.MM. HH:mm:ss.fffff} UTC".FormatWith(_count, _id, _threadId, _timeCreated);
        }

        public DateTime TimeCreatedUTC {
            get { return _timeCreated; }
        }
    }
}
