/*
 * Creates value definitions from settings and existing definitions, using repositories obtained
 * from the given factory.
 */
using System.Collections.Generic;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Analysis.Trends
{
    public interface IValueDefsProvider
    {
        IEnumerable<ValueDefinition> CreateValueDefs(IRepoFactory repoFactory, IBasicGeneratorSettings settings,
            IEnumerable<ValueDefinition> defs);
    }
}
