/*
 * Orders ValueDefinition objects by quantity first, then property, then vector type. Each part
 * maps to a small rank, and the ranks are packed into one number. Compare returns the difference
 * of the two packed numbers, so a negative result puts x first.
 */
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities.Comparers
{
    public class QuantityPriorityComparer : IComparer<ValueDefinition>
    {
        public static readonly QuantityPriorityComparer Instance = new QuantityPriorityComparer();

        public int Compare(ValueDefinition x, ValueDefinition y)
        {
            var xPrior = GetPriority(x);
            var yPrior = GetPriority(y);

            // The subtraction cannot overflow, because every priority lies between 0 and 90504.
            return xPrior - yPrior;
        }

        private int GetPriority(ValueDefinition valDef)
        {
            // The weights keep the parts apart because each lower rank stays under 100. Voltage
            // Magnitude PosSym gives 0*10000+0*100+1 = 1, and Current Angle Phase gives
            // 1*10000+1*100+0 = 10100, so every voltage sorts ahead of every current.
            return GetQtyPriority(valDef.Quantity) * 10000 + GetPropPriority(valDef.Property) * 100 + GetVectPriority(valDef.VectorType);
        }

        private int GetVectPriority(AnalysisVectorType vectorType)
        {
            switch (vectorType)
            {
                case AnalysisVectorType.Phase:
                    return 00;
                case AnalysisVectorType.PosSym:
                    return 01;
                case AnalysisVectorType.NegSym:
                    return 02;
                case AnalysisVectorType.ZeroSym:
                    return 03;
                // Any vector type not listed sorts after the three symmetric components.
                default:
                    //other
                    return 04;
            }
        }

        private int GetPropPriority(AnalysisProperty property)
        {
            switch (property)
            {
                case AnalysisProperty.Magnitude:
                    return 00;
                case AnalysisProperty.Angle:
                    return 01;
                case AnalysisProperty.Frequency:
                    return 02;
                case AnalysisProperty.Real:
                    return 03;
                case AnalysisProperty.Imaginary:
                    return 04;
                default:
                    //other
                    return 05;
            }
        }

        private int GetQtyPriority(QuantityType quantity)
        {
            switch (quantity)
            {
                case QuantityType.Voltage:
                    return 0;
                case QuantityType.Current:
                    return 1;
                case QuantityType.Impedance:
                    return 02;
                case QuantityType.MeasuredFrequency:
                    return 03;
                case QuantityType.ActivePower:
                    return 04;
                case QuantityType.ReactivePower:
                    return 05;
                case QuantityType.LoopImpedancePhaseToEarth:
                    return 06;
                case QuantityType.LoopImpedancePhaseToPhase:
                    return 07;
                // Unlisted quantities take 9, leaving 8 unused, so they sort after all listed
                // quantities.
                default:
                    //other
                    return 09;

            }
        }
    }
}
