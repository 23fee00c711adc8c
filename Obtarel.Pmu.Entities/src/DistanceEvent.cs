/*
 * Records one fault-distance event on a line between two PMUs: timing, fault classification,
 * estimated distance, arc impedance and fault current, serialized by protobuf-net through the
 * numbered members. GetFaultInfo gathers the classification fields into a DistanceFault, and
 * IsSymmetrical separates three-phase faults from the rest.
 */
using System;
using ProtoBuf;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// The protobuf tags define the wire format, not the order of declaration: Phase2 has tag 15
    /// and Phase3 tag 13, so tags must keep their numbers once data is stored.
    /// </summary>
    [ProtoContract]
    [Serializable]
    public class DistanceEvent
    {
        [ProtoMember(1)]
        public long Id { get; protected set; }
        [ProtoMember(2)]
        public long LineId { get; set; }
        [ProtoMember(3)]
        public int LeftPmuId { get; set; }
        [ProtoMember(4)]
        public int RightPmuId { get; set; }
        [ProtoMember(5)]
        public long TimeStarted { get; set; }
        [ProtoMember(7)]
        public long TimeOfDistanceCalc { get; set; }
        [ProtoMember(8)]
        public long TimeDetected { get; set; }
        [ProtoMember(9)]
        public long Duration { get; set; }


        [ProtoMember(10)]
        public DistanceEventCriteria Criteria { get; set; }
        [ProtoMember(11)]
        public DistanceFaultType FaultType { get; set; }
        [ProtoMember(12)]
        public byte Phase1 { get; set; }
        /// <summary>
        /// Phase2 and Phase3 are nullable, unlike Phase1, so an event can name one, two or three
        /// phases.
        /// </summary>
        [ProtoMember(15)]
        public byte? Phase2 { get; set; }
        [ProtoMember(13)]
        public byte? Phase3 { get; set; }
        [ProtoMember(14)]
        public bool IsExternal { get; set; }

        [ProtoMember(20)]
        public double EstimatedDistance { get; set; }
        
        [ProtoMember(22)]
        public double ArcImpedanceRe { get; set; }
        [ProtoMember(23)]
        public double ArcImpedanceIm { get; set; }
        
        [ProtoMember(24)]
        public double FaultCurrent { get; set; }

        [ProtoMember(40)]
        public bool Hide { get; set; }
        [ProtoMember(41)]
        public bool NotificationSent { get; set; }

        /// <summary>
        /// Computed, not serialized; TimeStarted and Duration are added as they are, so both must
        /// use the same unit.
        /// </summary>
        public long TimeEnded => TimeStarted + Duration;

        #region Overrides of Object

        public override string ToString()
        {
            // The start time is formatted by AsDTString, and distance and current are shown with
            // two decimals.
            return $"DistanceEvent Line#{LineId} ({LeftPmuId}-{RightPmuId}) at {TimeStarted.AsDTString()}, m={EstimatedDistance:0.00}, If={FaultCurrent:0.00}A";
        }

        #endregion

        public DistanceFault GetFaultInfo()
        {
            return new DistanceFault(Criteria, FaultType, Phase1, Phase2, Phase3);
        }
    }

    public static class DistanceFaultTypeExt
    {
        /// <summary>
        /// Only ThreePhase counts as symmetrical.
        /// </summary>
        public static bool IsSymmetrical(this DistanceFaultType type)
        {
            return type == DistanceFaultType.ThreePhase;
        }
    }
}
