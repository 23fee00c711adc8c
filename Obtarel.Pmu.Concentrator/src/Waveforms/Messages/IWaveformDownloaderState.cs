using Obtarel.Collections;
using System.Collections.Generic;

namespace Obtarel.Pmu.Concentrator.Waveforms.Messages
{
    /// <summary>
    /// Provides state info for the GUI
    /// </summary>
    internal interface IWaveformDownloaderState
    {
        /// <summary>
        /// Missing waveform blocks, keyed by waveform counter, with one range map for each counter.
        /// </summary>
        IDictionary<uint, IRangeMap<WaveformRequestInfo>> MissingBlocksByCounter { get; }
    }
}
