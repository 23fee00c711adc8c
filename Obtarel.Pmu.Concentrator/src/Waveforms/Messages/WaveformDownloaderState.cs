/*
 * Keeps the missing waveform blocks for each message counter in a single concurrent dictionary.
 * Callers reach that same instance through a plain IDictionary, so every caller reads and changes
 * one shared map.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Obtarel.Collections;

namespace Obtarel.Pmu.Concentrator.Waveforms.Messages
{
    /// <summary>
    /// Concurrent dictionary of missing waveform blocks, keyed by message counter.
    /// </summary>
    internal class WaveformDownloaderState : IWaveformDownloaderState
    {
        private readonly ConcurrentDictionary<uint, IRangeMap<WaveformRequestInfo>> _blocks =
            new ConcurrentDictionary<uint, IRangeMap<WaveformRequestInfo>>();

        /// <summary>
        /// Returns the live dictionary, not a copy, so entries added or removed through it change
        /// this state.
        /// </summary>
        public IDictionary<uint, IRangeMap<WaveformRequestInfo>> MissingBlocksByCounter
        {
            get { return _blocks; }
        }
    }
}
