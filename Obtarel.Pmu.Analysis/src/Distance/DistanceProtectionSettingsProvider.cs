/*
 * Supplies factories that map a value definition to DistanceProtectionSettings. Create loads the
 * power line containing the definition's PMU, plus that line's zones, from the repository.
 * CreateDummy builds settings from a fixed in-memory line with no stored zones.
 */
using System;
using System.Collections.Generic;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Analysis.Distance
{
    static class DistanceProtectionSettingsProvider
    {
        public static Func<ValueDefinition, DistanceProtectionSettings> Create(IRepoFactory repofactory)
        {
            // Each call opens and disposes its own session, so the returned function can be called
            // repeatedly and nothing is cached between calls.
            return (valdef) =>
            {
                var pmu = valdef.PmuId;
                using (var sess = repofactory.OpenSession())
                {
                    var powerlineRepo = sess.GetRepo<IC37powerLineRepo>();
                    var powerline = powerlineRepo.GetByAnyPmu(pmu);
                    // A PMU with no matching line surfaces as an exception to the caller, not as a
                    // null result.
                    if (powerline == null) throw new InvalidOperationException($"cannot find matching powerline for PMU#{pmu}");

                    var zonesRepo = sess.GetRepo<IDistanceZoneRepo>();
                    var zones = zonesRepo.GetAllForPowerline(powerline.Id);

                    return new DistanceProtectionSettings(powerline, zones);
                }
            };
        }

        public static Func<ValueDefinition, DistanceProtectionSettings> CreateDummy()
        {
            return (valdef) =>
            {
                return new DistanceProtectionSettings(new C37powerLine()
                    {
                        LeftPmuId = valdef.PmuId,
                        RightPmuDisabled = true,
                        LengthKm = 100,
                        Rd = 5,
                        Xd = 60,
                        Ro = 50,
                        Xo = 100,
                        NominalCurrent = 1000,
                        NominalVoltage = 400000M,
                    },
                    new List<DistanceZone>());
            };
        }
    }
}
