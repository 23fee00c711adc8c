/*
 * Forwards a device's raw packets into a recent-packet cache, and lets user burst commands set
 * which packet ranges the cache watches. A BurstRequestUserCommand both updates the requested
 * ranges and receives the cache's current per-request status, so the command also serves as the
 * reply.
 */
using System.Linq;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.BurstRequests.UserCommands;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Pmu.Concentrator.PacketTracking;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Threading;
using log4net;

namespace Obtarel.Pmu.Concentrator.BurstRequests.Consumers
{
    internal class BurstRequestsManager : IConsumer<IRawPacket>, IConsumer<IBurstRequestUserCommand>
    {
        private readonly int _id;
        private readonly RecentPacketCache _packetCache;
        private UserRequestInfo _requestInfo = new UserRequestInfo(0, false, false);

        public BurstRequestsManager(int id, RecentPacketCache packetCache)
        {
            _id = id;
            _packetCache = packetCache;
        }

        public void ConsumeItem(IBurstRequestUserCommand item)
        {
            // Command types other than BurstRequestUserCommand are ignored.
            var r = item as BurstRequestUserCommand;
            if (r != null)
            {
                // A command with a null request reuses the previous request, so the cache keeps
                // its ranges and the call only reads back the status.
                _requestInfo = r.Request ?? _requestInfo;
                _packetCache.UpdateRequests(_requestInfo.Requests.Select(arg => arg.Range));
                r.RequestStatuses.AddRange(_packetCache.CurrentRequestStatus);
            }
        }

        public void ConsumeItem(IRawPacket item)
        {
            _packetCache.ConsumeItem(item);
        }

        public void Stop()
        {
            _packetCache.Stop();
        }
    }
}
