/*
 * Records a difference event between two PMUs: its start and duration, start and peak values, the
 * quantity, vector and phase it tracks, and hide and notification flags.
 */
namespace Obtarel.Pmu.Entities
{
    public class DiffEvent
    {
        public long? Id { get; protected set; }

        public int LeftPmuId { get; set; }
        public int RightPmuId { get; set; }
        public long TimeStarted { get; set; }
        public long? Duration { get; set; }

        /// <summary>
        /// Null while Duration is unset; otherwise start plus duration, e.g. TimeStarted 1000 and
        /// Duration 250 give 1250.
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

        /// <summary>
        /// This property contains the timestamp for PeakValue.
        /// </summary>
        public long PeakValueTime { get; set; }

        public double PeakValue { get; set; }
        public double StartValue { get; set; }
        public double StartRestrainValue { get; set; }

        public QuantityType Quantity { get; set; }
        public AnalysisVectorType Vector { get; set; }
        public int PhaseNumber { get; set; }

        public bool Hide { get; set; }
        public bool NotificationSent { get; set; }

        // This is the ValueDefinition all of the internally tracked values use.
        public ValueDefinition GetValueDef()
        {
            // Always uses the Magnitude property; quantity, vector and phase come from this event.
            return new ValueDefinition(Quantity, Vector, AnalysisProperty.Magnitude, PhaseNumber);
        }
    }
}
