/*
 * Waveform error flags. The six frame error bits (1 to 32) are PacketStatus's frame error bits
 * shifted right by 8; for example, FrameCrcError is 2 here and 0x0200 there. Ok equals None (0),
 * and IllegalBlockNumber equals InvalidBlockNumber (512), while IllegalBlockNumber2 has its own
 * bit, 8192.
 */
using System;

namespace Obtarel.Pmu.Entities
{
	[Flags]
	public enum WaveformErrorCode
	{
		None						= 0,

		FrameMessageCounterInvalid	= 1,
		FrameCrcError				= 2,
		FrameMessageCounterOld		= 4,
		FramePmuIdMismatch			= 8,
		FrameDataFlashError			= 16,
		FrameSdCardError			= 32,

		CrcError					= 256,
		InvalidBlockNumber			= 512,

		Ok							= None,
		IllegalBlockNumber			= InvalidBlockNumber,
		NoDataReadError				= 1024,
		BlockMissingInSet			= 2048,
		DataRequestOutsideRange		= 4096,
		IllegalBlockNumber2			= 8192,
		SdInitializationFailed		= 16384,
		Unknown38					= 32768,
		Unknown12					= 65536
	}
}
