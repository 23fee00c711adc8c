/*
 * Derives a zone's impedance reach and resistive limits from line data and zone settings, scaling
 * every reach by the zone factor, and logs the result.
 */
using Obtarel.Pmu.Entities;
using log4net;
using System;

namespace Obtarel.Pmu.Analysis.Distance
{
    public class ZoneLimits
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ZoneLimits));

        ///<summary>Część urojona Zsetup</summary>
        public double XD { get; set; }
        ///<summary>Część rzeczywista Zsetup</summary>
        public double RD { get; set; }
        ///<summary>RFPP / 2 </summary>
        public double RFPP { get; set; }
        ///<summary>RFPE</summary>
        public double RFPE { get; set; }
        ///<summary>ArgNegRe</summary>
        public double LeftAngleDeg { get; set; }
        /// <summary>
        /// Absolute value of ArgDirDeg, so negative and positive settings give the same bottom
        /// angle.
        /// </summary>
        public double BottomAngleDeg { get; set; }

        public static ZoneLimits From(C37powerLine line, DistanceZone zone)
        {
            var l = new ZoneLimits();

            // Example: factor 0.8, Xd 60 and RFPP 20 give XD 48 and RFPP 0.8·20/2 = 8; RFPP is
            // halved, while RFPE is not.
            l.XD = zone.Factor * line.Xd;
            l.RD = zone.Factor * line.Rd;
            l.RFPP = zone.Factor * zone.RFPP / 2;
            l.RFPE = zone.Factor * zone.RFPE;
            l.LeftAngleDeg = zone.ArgNegResDeg;
            l.BottomAngleDeg = Math.Abs(zone.ArgDirDeg);

            Log.Info($@"Initializing limits for {line}, zone {
                zone.ZoneId}:
- zone.factor={zone.Factor:0.0};
- zone.RFPP={zone.RFPP:0.0}; zone.RFPE={zone.RFPE:0.0}
- limits.RFPP={l.RFPP:0.0},limits.RFPE={l.RFPE:0.0}
)");

            return l;
        }
    }
}
