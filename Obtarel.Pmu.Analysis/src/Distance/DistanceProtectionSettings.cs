/*
 * Turns a power line record and its distance zones into the numeric settings used by distance
 * protection. Per-unit starter thresholds become amps and volts, starter angles become radians,
 * and line impedances become complex values. Zones 1 and 2 are always present afterwards, together
 * with their computed limits. All of this happens in the constructor, so later reads reflect the
 * line as it was at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Distance
{
    public class DistanceProtectionSettings
    {
        public double StarterStageCurrentLowAmps { get; set; }
        public double StarterStageCurrentMidAmps { get; set; }
        public double StarterStageCurrentHighAmps { get; set; }
        public double StarterStageVoltageLowVolts { get; set; }
        public double StarterStageVoltageMidVolts { get; set; }
        public double StarterStageVoltageHighVolts { get; set; }
        public double StarterStageMinAngleRad { get; set; }
        public double StarterStageMaxAngleRad { get; set; }


        public double NominalPhaseVoltage { get; set; }
        public double NominalCurrent { get; set; }
        public double ItoUslope1 { get; set; }
        public double ItoUslope2 { get; set; }
        public double LowImpedanceThreshold { get; set; }
        public double HighCurrentThreshold { get; set; }
        public double LowCurrentThreshold { get; set; }

        public MathExt.Vector Zo { get; set; }
        public MathExt.Vector Zd { get; set; }
        public MathExt.Vector Zi => Zd;
        public MathExt.Vector ImpedanceFactor { get; set; }

        public List<DistanceZone> Zones { get; set; }
        /// <summary>
        /// After construction this holds exactly two entries, zone 1 at index 0 and zone 2 at index
        /// 1, built from the zones actually used, whether found or defaulted.
        /// </summary>
        public List<ZoneLimits> ZoneLimits = new List<ZoneLimits>();


        public DistanceProtectionSettings(C37powerLine powerline, List<DistanceZone> zones)
        {
            // Nominal voltage is divided by the square root of three to get a phase value, so
            // 400000 gives about 230940; the starter voltage thresholds below are multiples of it.
            NominalPhaseVoltage = powerline.NominalVoltage.ToDoubleMultiplied() / Math.Sqrt(3);
            NominalCurrent = powerline.NominalCurrent.ToDoubleMultiplied();

            StarterStageCurrentLowAmps = powerline.StarterStageCurrentLow * NominalCurrent;
            StarterStageCurrentMidAmps = powerline.StarterStageCurrentMid * NominalCurrent;
            StarterStageCurrentHighAmps = powerline.StarterStageCurrentHigh * NominalCurrent;

            StarterStageVoltageLowVolts = powerline.StarterStageVoltageLow * NominalPhaseVoltage;
            StarterStageVoltageMidVolts = powerline.StarterStageVoltageMid * NominalPhaseVoltage;
            StarterStageVoltageHighVolts = powerline.StarterStageVoltageHigh * NominalPhaseVoltage;

            StarterStageMinAngleRad = powerline.StarterStageMinAngleDeg * Math.PI / 180;
            StarterStageMaxAngleRad = powerline.StarterStageMaxAngleDeg * Math.PI / 180;

            // These are plain double divisions, so equal current thresholds give an infinite or
            // NaN slope rather than an exception.
            ItoUslope1 = (StarterStageVoltageMidVolts - StarterStageVoltageLowVolts) / (StarterStageCurrentMidAmps - StarterStageCurrentLowAmps);
            ItoUslope2 = (StarterStageVoltageHighVolts - StarterStageVoltageLowVolts) / (StarterStageCurrentHighAmps - StarterStageCurrentLowAmps);


            Zd = new MathExt.Vector(powerline.Rd, powerline.Xd);
            Zo = new MathExt.Vector(powerline.Ro, powerline.Xo);

            HighCurrentThreshold = 1.5;
            LowCurrentThreshold = 0.5;
            LowImpedanceThreshold = 0.5;

            ImpedanceFactor = (Zo - Zd) / 3 / Zd;

            // The passed list itself is kept, and any default zones are inserted into it, so the
            // caller's list changes too; a null list becomes a new empty one.
            zones = zones ?? new List<DistanceZone>();
            Zones = zones;

            var z1 = zones.FirstOrDefault(z => z.ZoneId == 1);
            if (z1 == null)
            {
                z1 = DistanceZone.Default(powerline, 1);
                // Inserting at index 0 and then at index 1 puts zones 1 and 2 ahead of any others;
                // a list holding only zone 3 ends as 1, 2, 3.
                Zones.Insert(0, z1);
            }

            ZoneLimits.Add(Analysis.Distance.ZoneLimits.From(powerline, z1));

            var z2 = zones.FirstOrDefault(z => z.ZoneId == 2);
            if (z2 == null)
            {
                z2 = DistanceZone.Default(powerline, 2);
                Zones.Insert(1, z2);
            }

            ZoneLimits.Add(Analysis.Distance.ZoneLimits.From(powerline, z2));
        }
    }
}
