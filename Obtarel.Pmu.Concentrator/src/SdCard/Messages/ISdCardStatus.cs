/*
 * SD card status: the last error, the oldest card frame, the optional capacity and memory used,
 * the storage status, the error count and whether hardware exists.
 */
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.SdCard.Messages
{
    public interface ISdCardStatus
    {
        string LastError { get; }
        long OldestReportedCardFrame { get; }
        long? CardCapacity { get; }             // Available on Concentrator r2.36 or higher
        long? MemoryUsed { get; }              // Available on Concentrator r2.36 or higher
        StorageStatus StorageStatus { get; }
        uint TotalNumberOfErrors { get; }
        bool SdHardwareExists { get; }
    }

    /// <summary>
    /// The internal variant makes each status field settable, so the code that parses status
    /// messages can fill them in.
    /// </summary>
    internal interface ISdCardStatusInternal : ISdCardStatus
    {
        new string LastError { get; set; }
        new long OldestReportedCardFrame { get; set; }
        new long? CardCapacity { get; set; }
        new long? MemoryUsed { get; set; }
        new StorageStatus StorageStatus { get; set; }
        new uint TotalNumberOfErrors { get; set; }
        new bool SdHardwareExists { get; set; }
    }
}
