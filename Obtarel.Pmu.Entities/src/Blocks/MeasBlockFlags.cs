/*
 * Bit flags for a stored measurement block, combined with OR; the invalid-GPS states for some data
 * and for all data are separate bits, 0x10 and 0x20.
 */
using System;

namespace Obtarel.Pmu.Entities.Blocks
{
	[Flags]
	public enum MeasBlockFlags
	{
		None						= 0,
		Empty						= 1,
		Compressed					= 2,
		ContainsBlanks				= 4,
		SparseData					= 8,
		SomeDataHasInvalidGps		= 0x10,
		AllDataHasInvalidGps		= 0x20
	}
}
