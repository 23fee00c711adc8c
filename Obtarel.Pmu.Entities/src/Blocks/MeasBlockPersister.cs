/*
 * Wraps an IRepoFactory given at construction; Store is the entry point that takes a list of
 * measurement packets.
 */
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities.Blocks
{
    public class MeasBlockPersister
    {
        private readonly IRepoFactory _repoFactory;

        public MeasBlockPersister(IRepoFactory repoFactory)
        {
            _repoFactory = repoFactory;
        }

        public void Store(IList<MeasurementPacket> packets)
        {
            
        }
    }
}
