/*
 * Carries one request for a PMU: its id, two flags fixed at construction, and a list of detailed
 * requests. The id and flags are read-only, but the list instance is exposed directly, so callers
 * can change its entries after construction.
 */
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities
{
    public class UserRequestInfo
    {
        private readonly List<DetailedRequestInfo> _list = new List<DetailedRequestInfo>();

        private readonly int _pmuId;
        private readonly bool _fullSpeed;
        private readonly bool _sendDetailedMeasurements;

        public int PmuId
        {
            get { return _pmuId; }
        }

        public bool ForceMaxSpeed
        {
            get { return _fullSpeed; }
        }

        public bool SendDetailedMeasurements
        {
            get { return _sendDetailedMeasurements; }
        }

        public List<DetailedRequestInfo> Requests
        {
            get { return _list; }
        }

        public UserRequestInfo(int pmuId, bool fullSpeed, bool sendDetailedPackets, IEnumerable<DetailedRequestInfo> requests)
            : this(pmuId, fullSpeed, sendDetailedPackets)
        {
            // Runs after the chained constructor has set the id and flags; a null sequence makes
            // AddRange throw ArgumentNullException.
            _list.AddRange(requests);
        }

        public UserRequestInfo(int pmuId, bool forceMaxSpeed, bool sendDetailedPackets)
        {
            _pmuId = pmuId;
            _fullSpeed = forceMaxSpeed;
            _sendDetailedMeasurements = sendDetailedPackets;
        }
    }
}
