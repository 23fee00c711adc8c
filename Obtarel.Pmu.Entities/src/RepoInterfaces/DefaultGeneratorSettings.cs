/*
 * Fixed generator settings: per-unit voltage on, no PMUs listed and reference PMU 0.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public class DefaultGeneratorSettings : IBasicGeneratorSettings
    {
        public bool IsVoltagePerUnit => true;
        public IEnumerable<int> Pmus => Enumerable.Empty<int>();
        public int RefPmu => 0;
    }
}
