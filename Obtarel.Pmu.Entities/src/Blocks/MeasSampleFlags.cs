/*
 * Sample status flags: Valid is 0, meaning no bits are set, and Empty (3) equals NoGps |
 * InvalidData.
 */
using System;

namespace Obtarel.Pmu.Entities.Blocks
{
	[Flags]
	public enum MeasSampleFlags
	{
		Valid		= 0,
		NoGps		= 1,
		InvalidData	= 2,
		Empty		= 3
	}
}
