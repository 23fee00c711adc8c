/*
 * Declares a rule repository whose GetRepoForDevices returns the same interface, so a view
 * narrowed by device ids can be queried like the full one.
 */
using System.Collections.Generic;
using Obtarel.Core;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public interface IModeDetectionRuleRepo : IRepo<ModeDetectionRule>
    {
        IModeDetectionRuleRepo GetRepoForDevices(IEnumerable<int> pmus);
    }
}
