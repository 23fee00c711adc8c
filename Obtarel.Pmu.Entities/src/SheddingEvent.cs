/*
 * Records a load-shedding event for one PMU: measured currents and powers, per-element status
 * flags, calculation time, station list, timing, the shedding decision, and hide and notification
 * flags.
 */
using System;
using Type = System.Type;

namespace Obtarel.Pmu.Entities
{
    public class SheddingEvent
    {
        public long? Id { get; protected set; }

        public int PmuId { get; set; }

        public float MatuljiCurrent { get; set; }
        public float BujeCurrent { get; set; }
        public float GenPower { get; set; }
        public float DV220kVPower1 { get; set; }
        public float DV220kVPower2 { get; set; }
        
        public int CalculationTime { get; set; }
        public string ListOfStations { get; set; }

        public long TimeStarted { get; set; }
        public long? Duration { get; set; }

        /// <summary>
        /// Start plus duration once Duration is set, e.g. 500 plus 40 gives 540; null before that.
        /// </summary>
        public long? TimeEnded
        {
            get
            {
                if (Duration != null)
                    return TimeStarted + Duration.Value;

                return null;
            }
        }

        public bool MatuljiStatus { get; set; }
        public bool BujeStatus { get; set; }
        public bool GenStatus { get; set; }
        public bool DV220kVStatus1 { get; set; }
        public bool DV220kVStatus2 { get; set; }

        public bool ShouldApplyShedding { get; set; }

        public bool Hide { get; set; }
        public bool NotificationSent { get; set; }

        // This is the ValueDefinition all of the internally tracked values use.
        public ValueDefinition GetValueDef()
        {
            // The same for every instance: Current, PosSym vector, Magnitude, phase 0, whatever
            // the event's own fields hold.
            return new ValueDefinition(QuantityType.Current, AnalysisVectorType.PosSym, AnalysisProperty.Magnitude, 0);
        }
    }
}
