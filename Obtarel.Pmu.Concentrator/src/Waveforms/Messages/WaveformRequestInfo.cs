/*
 * Immutable value that pairs a waveform request's message counter with its channel flags, both
 * fixed when the constructor runs.
 */
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.Waveforms.Messages
{
    internal struct WaveformRequestInfo
    {
        public readonly ushort ChannelFlags;
        public readonly uint MessageCounter;

        public WaveformRequestInfo(uint messageCounter, ushort channels)
        {
            MessageCounter = messageCounter;
            ChannelFlags = channels;
        }
    }
}
