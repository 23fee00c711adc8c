using System;

namespace Obtarel.Pmu.Entities
{
	/// <summary>
	/// These flags report storage errros so we can act accordingly:
	///  - if sd card is inserted and we have errors, show them in the status bar
	///	 - if frame flash is working and sd card is inserted, don't show the error because we're not using sd card anyway
	/// </summary>
	[Flags]
	public enum StorageError
	{
		/// <summary>
		/// Unknown is 0, so it means no error bits are set. HasFlag(Unknown) is always true and
		/// cannot be used to test for it.
		/// </summary>
		Unknown = 0,
		Error1 = 1,
		Error2 = 2,
		Error4 = 4,
		Error8 = 8
	}
}
