/*
 * Holds the settings of one distance protection zone on a line: direction, two angle limits, a
 * reach factor, RFPP and RFPE values and a time delay. Default builds zone settings from the
 * line's Xd. Equality compares the settings, while the hash uses only the line id and the zone id.
 */
using System;

namespace Obtarel.Pmu.Entities
{
    public class DistanceZone : IEquatable<DistanceZone>
    {
        /// <summary>
        /// Every property keeps its default value, including both angles at 0, unlike the other
        /// constructor.
        /// </summary>
        [Obsolete("for serialization/persistence only")]
        public DistanceZone()
        {
            
        }

        public DistanceZone(long lineId, int zoneId)
        {
            this.LineId = lineId;
            this.ZoneId = zoneId;
            // Both angle limits get fixed values here, and Default relies on them because it sets
            // neither.
            this.ArgDirDeg = 15;
            this.ArgNegResDeg = 115;
        }

        public long Id { get; set; }
        public long LineId { get; set; }
        public int ZoneId { get; set; }
        public bool Enabled { get; set; }

        public DistanceZoneDirection Direction { get; set; }
        public double ArgNegResDeg { get; set; }
        public double ArgDirDeg { get; set; }
        public double Factor { get; set; }
        public double RFPP { get; set; }
        public double RFPE { get; set; }
        public double TimeDelay { get; set; }

        /// <summary>
        /// Id and Enabled are not compared, so two zones that differ only in those still count as
        /// equal.
        /// </summary>
        public bool Equals(DistanceZone other)
        {
            if (other == null)
            {
                return false;
            }

            return this.LineId == other.LineId &&
                   this.ZoneId == other.ZoneId &&
                   this.Direction == other.Direction &&
                   this.ArgNegResDeg == other.ArgNegResDeg &&
                   this.ArgDirDeg == other.ArgDirDeg &&
                   this.Factor == other.Factor &&
                   this.RFPP == other.RFPP &&
                   this.RFPE == other.RFPE &&
                   this.TimeDelay == other.TimeDelay;
        }

        /// <summary>
        /// Only LineId and ZoneId are hashed; Equals compares both of them too, so equal zones
        /// always hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 16769023;

                hash = hash * 1367 + LineId.GetHashCode();
                hash = hash * 5393 + ZoneId;

                return hash;
            }
        }

        /// <summary>
        /// Zone 2 gets factor 1.85, a delay of 3.5, Undirected direction and RFPE 1.2·Xd. Zone 1,
        /// and any zone id other than 2, keeps factor 0.85, no delay, Forward direction and RFPE
        /// 1.5·Xd. RFPP is Xd in every case, so for Xd 10 zone 2 yields RFPE 12 and RFPP 10.
        /// Enabled is not set and stays false.
        /// </summary>
        public static DistanceZone Default(C37powerLine line, int zoneId)
        {
            var factor = 0.85;
            var delay = 0f;
            var pos = DistanceZoneDirection.Forward;
            var rfpe = 1.5*line.Xd;
            var rfpp = line.Xd;

            if (zoneId == 1)
            {
                //the 0.85 defaults are good
            }
            else if (zoneId == 2)
            {
                factor = 1.85;
                delay = 3.5f;
                rfpe = 1.2 * line.Xd;
                pos = DistanceZoneDirection.Undirected;
            }

            return new DistanceZone(line.Id, zoneId)
            {
                Direction = pos,
                TimeDelay = delay,
                Factor = factor,
                RFPE = rfpe,
                RFPP = rfpp
            };
        }
       
    }
}
