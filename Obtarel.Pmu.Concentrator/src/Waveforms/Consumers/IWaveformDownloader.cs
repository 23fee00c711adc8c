using Obtarel.Pmu.Remoting.UserCommands;
using System.Collections.Generic;

namespace Obtarel.Pmu.Concentrator.Waveforms.Consumers
{
    /// <summary>
    /// Defines the api between the GUI and this service
    /// </summary>
    internal interface IWaveformDownloader
    {
        /// <summary>
        /// Adds requests to the queue; they are downloaded later and the call does not wait for the
        /// data.
        /// </summary>
        void AddWaveformRequests(IEnumerable<WaveformRangeRequestUserCommand> items);
        /// <summary>
        /// Used to fill NumberOfPendingWaveformRequests in the statistics.
        /// </summary>
        int NumberOfPendingRequests { get; }
    }
}
