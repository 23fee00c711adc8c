/*
 * Scores a frequency against a band so that any in-band frequency ranks above any out-of-band one.
 * The one-argument Create spans half to one and a half times the center.
 */
using System;
using System.Linq;

namespace Obtarel.Pmu.Analysis.Prony
{
    public struct ModeBand
    {
        public readonly double Start;
        public readonly double End;
        public readonly double Center;
        public readonly double Scale;

        public double GetBandProbability(double freq)
        {
            if (freq < Start || freq > End)
                return ModeTracker.MaxFreq - Math.Abs(freq - Center);

            // Scale is one over the half-width, so delta runs from 0 at Center to 1 at an edge;
            // for Create(1.0), 1.25 gives 0.5 and a score of MaxFreq + 50.
            var delta = Math.Abs(freq - Center) * Scale;
            return (1 - delta) * 100 + ModeTracker.MaxFreq;
        }

        public ModeBand(double from, double to)
        {
            Start = from;
            End = to;
            Center = (Start + End) / 2;
            Scale = 1.0 / (End - Center);
        }

        public static ModeBand Create(double center)
        {
            return new ModeBand(center * 0.5, center * 1.5);
        }

        public static ModeBand Create(double from, double to)
        {
            return new ModeBand(from, to);
        }
    }
}
