/*
 * Describes a detected distance fault: the criterion that flagged it, its fault type and up to
 * three phase numbers. The constructor sets the phases according to the type, and EnumeratePhases
 * lists them. The Append helpers write labels into a pooled StringBuilder for ToString,
 * GetFullTypeString and GetPhaseString. IsEqualTypeAs and GetTypeHash group faults by type and
 * phases and ignore the criterion.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Obtarel.Collections;

namespace Obtarel.Pmu.Entities
{
    public struct DistanceFault
    {
        public DistanceEventCriteria Criteria { get; set; }
        public DistanceFaultType Type { get; set; }
        public byte Phase1 { get; set; }
        public byte? Phase2 { get; set; }
        public byte? Phase3 { get; set; }

        /// <summary>
        /// A new value is built on each read, and the NoFault branch of the constructor sets all
        /// three phases to 0.
        /// </summary>
        public static DistanceFault None
        {
            get => new DistanceFault(DistanceEventCriteria.None, DistanceFaultType.NoFault, 0);
        }

        public DistanceFault
        (
            DistanceEventCriteria criteria,
            DistanceFaultType type,
            byte phase1,
            byte? phase2 = null,
            byte? phase3 = null
        )
        {
            Type = type;
            Criteria = criteria;

            // For NoFault the given phases are ignored and all three are stored as 0, so Phase2
            // and Phase3 hold 0 rather than null.
            if (type == DistanceFaultType.NoFault)
            {
                Phase1 = 0;
                Phase2 = 0;
                Phase3 = 0;
            }
            else
            {
                Phase1 = phase1;
                Phase2 = phase2;
                Phase3 = phase3;

                if (Type == DistanceFaultType.SinglePhase)
                {
                    // A single-phase fault must leave phase2 and phase3 null; for example,
                    // (criteria, SinglePhase, 1, 2) throws ArgumentException.
                    if (phase2 != null || phase3 != null)
                    {
                        throw new ArgumentException("Cannot have phase2/phase3 if 1-phase fault");
                    }
                }

                if (Type == DistanceFaultType.ThreePhase)
                {
                    if (!phase3.HasValue || !phase2.HasValue || !phase3.HasValue)
                    {
                        throw new ArgumentException("Must have 3 phases if 3-phase fault");
                    }
                }

                if (Type == DistanceFaultType.TwoPhase || Type == DistanceFaultType.TwoPhaseEarth)
                {
                    if (phase2 == null && phase2 == null)
                    {
                        throw new ArgumentException("Must have 3 phases if 3-phase fault");
                    }
                }
            }
        }

        /// <summary>
        /// Phase1 is yielded first. For SinglePhase the method stops there; for other types it adds
        /// Phase2 and Phase3 when they have values, so a TwoPhase fault on phases 1 and 3 yields 1
        /// and then 3.
        /// </summary>
        public IEnumerable<byte> EnumeratePhases()
        {
            yield return Phase1;

            if(this.Type == DistanceFaultType.SinglePhase)
            {
                yield break;
            }

            if (Phase2 != null)
            {
                yield return Phase2.Value;
            }

            if (Phase3 != null)
            {
                yield return Phase3.Value;
            }
        }

        public override string ToString()
        {
            // The pooled wrapper is disposed only when the method exits, after sb.ToString() has
            // produced the returned string.
            using var pooled = StringBuilderPool.GetPooledObject("ToString");
            var sb = pooled.Object;
            // The criterion text comes first, then a space, then the type text; for example,
            // Differential Line-to-line (L1-L2) ends with the trailing space that AppendType adds.
            // A criterion with no case here writes nothing, which leaves a leading space.
            AppendCriteria(sb, this);
            sb.Append(' ');
            AppendType(sb, this);
            return sb.ToString();
        }

        /// <summary>
        /// The switch reads this instance's Criteria, and the fault argument is not used; criteria
        /// outside the three cases append nothing.
        /// </summary>
        public void AppendCriteria(StringBuilder sb, DistanceFault fault)
        {
            switch (Criteria)
            {
                case DistanceEventCriteria.Quadrilateral:
                    {
                        sb.Append("Quadrilateral");
                        break;
                    }
                case DistanceEventCriteria.Differential:
                    {
                        sb.Append("Differential");
                        break;
                    }
                case DistanceEventCriteria.Overcurrent:
                    {
                        sb.Append("Overcurrent");
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// The switch reads this instance's Type but takes the phase numbers from the fault
        /// argument, so callers pass this, as ToString and GetFullTypeString do. The single-phase
        /// and two-phase labels end with a space, and the three-phase label always reads L1-L2-L3
        /// whatever phases are stored.
        /// </summary>
        public void AppendType(StringBuilder sb, DistanceFault fault)
        {
            switch (Type)
            {
                case DistanceFaultType.NoFault:
                    {
                        sb.Append("NONE");
                        break;
                    }
                case DistanceFaultType.SinglePhase:
                    {
                        sb.Append("Line-to-ground (L");
                        sb.Append(fault.Phase1);
                        sb.Append("-E) ");
                        break;
                    }
                case DistanceFaultType.TwoPhase:
                    {
                        sb.Append("Line-to-line (L");
                        sb.Append(fault.Phase1);
                        sb.Append("-L");
                        sb.Append(fault.Phase2);
                        sb.Append(") ");
                        break;
                    }
                case DistanceFaultType.TwoPhaseEarth:
                    {
                        sb.Append("Double line-to-gnd (L");
                        sb.Append(fault.Phase1);
                        sb.Append("-L");
                        sb.Append(fault.Phase2);
                        sb.Append("-E) ");
                        break;
                    }
                case DistanceFaultType.ThreePhase:
                    {
                        sb.Append("Three-phase (L1-L2-L3)");
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// Writes the short phase notation with no trailing space; for example, TwoPhaseEarth on
        /// phases 2 and 3 gives L2-L3-E. NoFault and types without a case append nothing, so
        /// GetPhaseString then returns no text.
        /// </summary>
        public void AppendPhaseString(StringBuilder sb, DistanceFault fault)
        {
            switch (Type)
            {
                case DistanceFaultType.SinglePhase:
                    {
                        sb.Append("L");
                        sb.Append(fault.Phase1);
                        sb.Append("-E");
                        break;
                    }
                case DistanceFaultType.TwoPhase:
                    {
                        sb.Append("L");
                        sb.Append(fault.Phase1);
                        sb.Append("-L");
                        sb.Append(fault.Phase2);
                        break;
                    }
                case DistanceFaultType.TwoPhaseEarth:
                    {
                        sb.Append("L");
                        sb.Append(fault.Phase1);
                        sb.Append("-L");
                        sb.Append(fault.Phase2);
                        sb.Append("-E");
                        break;
                    }
                case DistanceFaultType.ThreePhase:
                    {
                        sb.Append("L1-L2-L3");
                        break;
                    }
                default:
                    break;
            }
        }

        public string GetFullTypeString()
        {
            using var pooled = StringBuilderPool.GetPooledObject("GetFullTypeString");
            var sb = pooled.Object;
            AppendType(sb, this);
            return sb.ToString();
        }

        public string GetPhaseString()
        {
            using var pooled = StringBuilderPool.GetPooledObject("GetPhaseString");
            var sb = pooled.Object;
            AppendPhaseString(sb, this);
            return sb.ToString();
        }


        /// <summary>
        /// Returns one fixed label per type without phase numbers; NoFault and any value without a
        /// case map to NONE.
        /// </summary>
        public string GetTypeString()
        {
            switch (Type)
            {
                case DistanceFaultType.SinglePhase:
                    return "Line-to-Ground";
                case DistanceFaultType.TwoPhase:
                    return "Line-to-Line";
                case DistanceFaultType.TwoPhaseEarth:
                    return "Double Line-to-Ground";
                case DistanceFaultType.ThreePhase:
                    return "Three-phase";

                default:
                    return "NONE";
            }
        }

        /// <summary>
        /// Compares only type and phases, never Criteria. For the two-phase kinds the first two
        /// phases must match in either order, so L1-L2 equals L2-L1 but not L1-L3. Two NoFault
        /// values reach that same check and match, because both store 0 in every phase.
        /// </summary>
        public bool IsEqualTypeAs(DistanceFault other)
        {
            //type-alone should differ
            if (this.Type != other.Type)
            {
                return false;
            }

            //no faults should be equal
            //1-phase faults of same type are equal
            //3-phase faults always equal

            if (this.Type == DistanceFaultType.ThreePhase)
            {
                return true;
            }

            if (this.Type == DistanceFaultType.SinglePhase)
            {
                return this.Phase1 == other.Phase1;
            }

            if ((this.Phase1 == other.Phase1 && this.Phase2 == other.Phase2) ||
                (this.Phase1 == other.Phase2 && this.Phase2 == other.Phase1))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Type is mixed in first and the phases are then added as a plain sum, so swapped phases
        /// give the same hash, in line with IsEqualTypeAs; for example, TwoPhase on 1,2 and on 2,1
        /// both add 3. Criteria is left out.
        /// </summary>
        public int GetTypeHash()
        {
            unchecked
            {
                int hash = 5001539;
                hash = (hash*31) + (int) Type;

                //we want to catch in-between values as well (hence the one-prime trick)
                hash *= 97;

                hash += Phase1;

                if (Phase2 != null)
                {
                    hash += Phase2.Value;
                }

                if (Phase3 != null)
                {
                    hash += Phase3.Value;
                }

                return hash;
            }
        }
    }
}
