/*
 * Maps an analysis property to the matching vector component, with angles in degrees; any other
 * property throws InvalidOperationException.
 */
using System;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
	static class VectorPropertyHelper
	{
		public static double GetValue(this Obtarel.MathExt.Vector vect, AnalysisProperty prop)
		{
			switch (prop)
			{
				case AnalysisProperty.Angle: return vect.AngleDegrees;
				case AnalysisProperty.Abs: return vect.Abs;
				case AnalysisProperty.Real: return vect.Real;
				case AnalysisProperty.Imaginary: return vect.Imag;
				default: throw new InvalidOperationException($"cannot get {prop} from vector");
			}
		}
	}
}
