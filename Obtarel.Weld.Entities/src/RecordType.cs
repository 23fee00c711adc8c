/*
 * Record types have four distinct values: Undefined (0), IPRecord (1), WaveformSnapshot (2) and
 * Pulse (3). Every other name is an alias of one of these.
 */
namespace Obtarel.Weld.Entities {
    public enum RecordType {
        Undefined = 0,
        IPRecord,
        WaveformSnapshot,
        Pulse,
        /// <summary>
        /// Aliases compare equal to their target, so Weld, Data and RawData all equal IPRecord, and
        /// ToString may print any of those names.
        /// </summary>
        Weld = IPRecord,
        Grinding = WaveformSnapshot,
        Trimming = Pulse,
        IP1 = IPRecord,
        IP2 = Pulse,
        WF1 = WaveformSnapshot,
        Data = IPRecord,
        Data1 = Pulse,
        Waveforms = WaveformSnapshot,
        RawData = IPRecord,
        RawDataCatchUp = Pulse,
        Waveform = WaveformSnapshot
    }
}
