/*
 * A weld record that carries settable series and waveform properties on top of the shared header
 * and properties.
 */
using ProtoBuf;

namespace Obtarel.Weld.Entities {
    public interface IWaveformRecord : IObtarelWeldRecord {
        ISeries[] Series { get; set; }
        // ReSharper disable once InconsistentNaming
        WaveformProperties WfProperties { get; set; }
    }
}
