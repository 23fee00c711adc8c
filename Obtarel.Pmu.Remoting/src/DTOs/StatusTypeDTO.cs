/*
 * Flags enum of statuses on separate bits, combinable with OR; Unknown (0) sets none.
 */
using System;
using ProtoBuf;


namespace Obtarel.Pmu.Remoting.DTOs
{
	[Flags]
	public enum StatusTypeDTO
	{
		Unknown     =	0x00,
		Connected	=	0x01,
		Disconnected =	0x02,
		NewItemReceived     = 0x10,
		OldItemReceived		= 0x20,
		WaitingOldItems		= 0x40,
		TooOldItemReceived = 0x100,
		BusyMessageReceived = 0x200
	}
}
