/*
 * Holds aggregate channels together with a cache-load percentage. Both are fixed at construction,
 * though callers can still change the contents of the returned list.
 */
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public class CachedResults
    {
        private readonly List<AggregateChannel> _channels;

        public List<AggregateChannel> Channels => _channels;

        private readonly float _percentLoadedFromCache;

        public float PercentLoadedFromCache => _percentLoadedFromCache;

        public CachedResults(List<AggregateChannel> channels, float percentFromCache)
        {
            _channels = channels;
            _percentLoadedFromCache = percentFromCache;
        }
    }
}
