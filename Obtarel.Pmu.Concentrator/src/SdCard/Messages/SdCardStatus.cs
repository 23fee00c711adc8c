/*
 * Mutable SD card status filled by the SDINFO parsers; CardCapacity and MemoryUsed are nullable
 * and can stay unset.
 */
namespace Obtarel.Pmu.Concentrator.SdCard.Messages
{
	using Obtarel.Pmu.Entities;

	public class SdCardStatus :
		ISdCardStatusInternal
	{
		public StorageStatus StorageStatus { get; set; }

		public long OldestReportedCardFrame { get; set; }

		public long? CardCapacity { get; set; }

		public long? MemoryUsed { get; set; }

		public string LastError { get; set; }

		public uint TotalNumberOfErrors { get; set; }

		public bool SdHardwareExists { get; set; }
	}
}
