using System.Collections.Generic;
using Obtarel.Pmu.Remoting.UserCommands;

namespace Obtarel.Pmu.Concentrator.Waveforms.Consumers
{
    /// <summary>
    /// Downloader for devices without waveforms: requests are dropped, none is ever pending.
    /// </summary>
    internal class DummyWaveformDownloader : IWaveformDownloader
    {
        public static readonly DummyWaveformDownloader Instance = new DummyWaveformDownloader();

        public void AddWaveformRequests(IEnumerable<WaveformRangeRequestUserCommand> items)
        {
        }

        public int NumberOfPendingRequests { get { return 0; } }
    }
}
