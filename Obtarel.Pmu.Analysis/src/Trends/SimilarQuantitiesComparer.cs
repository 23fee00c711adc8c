/*
 * Treats two value definitions as equal when they reduce to the same integer id, which also serves
 * as the hash code. The id is the sum of three parts. The processing part is non-zero only for
 * Prony processing, and it is in steps of a million. The quantity part is in hundreds for the
 * listed quantities. The property part runs from 1 to 6. For Prony definitions, quantity and
 * property come from the parent value, so Prony results group with the signal they were computed
 * from.
 */
using System.Collections.Generic;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Trends
{
    /// <summary>
    ///     Poredi ValueDefinition iste kolicine <c>ali razlicite Processing</c> vrednosti.
    /// </summary>
    internal class SimilarQuantitiesComparer : IEqualityComparer<ValueDefinition>
    {
        /// <summary>
        /// All non-Prony processings score 0, so definitions differing only in such processing
        /// compare equal. ProneEnvelope maps to Prone so both share one id.
        /// </summary>
        private static int GetProcessingId(ValueDefinition valueDef)
        {
            if (!AnalysisQuantityExt.IsProny(valueDef.Processing)) {
                return 0;
            }

            int id = (int)valueDef.Processing;
            if (valueDef.Processing == AnalysisProcessing.ProneEnvelope) {
                id = (int)AnalysisProcessing.Prone;
            }

            return id * 1000000;
        }

        private static int GetQuantityId(ValueDefinition valueDef)
        {
            QuantityType qType = valueDef.Quantity;
            if (AnalysisQuantityExt.IsProny(valueDef.Processing) && valueDef.ParentValue != null) {
                qType = valueDef.ParentValue.Quantity;
            }

            switch (qType) {
                case QuantityType.V: return 100;
                case QuantityType.I: return 200;
                case QuantityType.Vpn: return 300;
                case QuantityType.Vpp:
                // Vpp and Vss share an id and therefore compare as the same quantity.
                case QuantityType.Vss: return 400;
                case QuantityType.Vph: return 500;
                case QuantityType.F: return 600;
                // Unlisted quantities are offset by 10000 to keep them apart from the fixed ids
                // 100 to 600, as long as their enum values stay small; the step of 10 keeps the
                // property id (1 to 6) from reaching the next quantity.
                default: return (int)qType * 10 + 10000;
            }
        }

        private static int GetPropertyId(ValueDefinition valueDef)
        {
            AnalysisProperty prop = valueDef.Property;
            if (AnalysisQuantityExt.IsProny(valueDef.Processing) && valueDef.ParentValue != null) {
                prop = valueDef.ParentValue.Property;
            }

            switch (prop) {
                case AnalysisProperty.Magnitude: return 1;
                case AnalysisProperty.Real: return 2;
                case AnalysisProperty.Imag: return 3;
                case AnalysisProperty.Phase: return 4;
                case AnalysisProperty.Freq: return 5;
                default: return 6;
            }
        }

        private int GetId(ValueDefinition x)
        {
            return GetProcessingId(x) + GetQuantityId(x) + GetPropertyId(x);
        }

        public bool Equals(ValueDefinition x, ValueDefinition y)
        {
            return GetId(x) == GetId(y);
        }

        public int GetHashCode(ValueDefinition obj)
        {
            return GetId(obj);
        }
    }
}
