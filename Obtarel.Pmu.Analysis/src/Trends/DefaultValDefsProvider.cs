/*
 * Expands value definitions across the PMUs in the settings. Each definition is copied once per
 * PMU with that PMU's id and the per-unit voltage flag. A parent definition is re-targeted to the
 * reference PMU, or to the channel's own PMU when no reference is set or the parent is
 * interharmonic. Output is lazy and PMU-major: PMUs {1, 2} with definitions {A, B} yield A1, B1,
 * A2, B2.
 */
using System.Collections.Generic;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Analysis.Trends
{
    public class DefaultValDefsProvider : IValueDefsProvider
    {
        public static ValueDefinition GetValueDefForSettings(ValueDefinition baseDef, IBasicGeneratorSettings settings,
    int pmu)
        {
            var def = baseDef.ChangePmuId(pmu);
            if (settings.IsVoltagePerUnit)
                def.PerUnitVoltage = true;
            return def;
        }

        public IEnumerable<ValueDefinition> CreateValueDefs(IRepoFactory repoFactory, IBasicGeneratorSettings settings, IEnumerable<ValueDefinition> defs)
        {
            return DefaultCreateValueDefs(settings, defs);
        }

        public static IEnumerable<ValueDefinition> DefaultCreateValueDefs(IBasicGeneratorSettings settings, IEnumerable<ValueDefinition> defs)
        {
            foreach (var pmu in settings.Pmus)
            {
                foreach (var def in defs)
                {
                    var channelDef = GetValueDefForSettings(def, settings, pmu);

                    if (def.ParentValue != null)
                    {
                        int defPmu = settings.RefPmu;
                        // A RefPmu of 0 means no reference PMU is set, so the parent follows the
                        // channel's own PMU; interharmonic parents also always stay on their own
                        // PMU.
                        if (defPmu == 0 || def.ParentValue.Processing == AnalysisProcessing.Interharmonic)
                        {
                            defPmu = pmu;
                        }
                        channelDef.ParentValue = GetValueDefForSettings(def.ParentValue, settings, defPmu);
                    }

                    // Results are produced with yield, so nothing is computed until enumeration,
                    // and each enumeration builds new copies.
                    yield return channelDef;

                }
            }
        }
    }
}
