/*
 * Storage card states: CardNotInserted is 0, so HasFlag on it is true for every value. Ready (4)
 * is also named AvailableAndValid and StorageOk.
 */
using System;

namespace Obtarel.Pmu.Entities
{
	[Flags]
	public enum StorageStatus
	{
		CardNotInserted		= 0,
		CardInitializing	= 1,
		InvalidCard			= 2,
		Ready				= 4,
		AvailableAndValid = Ready,
		StorageOk = Ready,
		Invalid = InvalidCard,
	}
}
