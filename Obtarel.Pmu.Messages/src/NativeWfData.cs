using System;
using System.Collections.Generic;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Messages
{
    /// <summary>
    /// Waveform samples stored per channel, with one timestamp per sample index shared by all
    /// channels.
    /// </summary>
    [CLSCompliant(false)]
    public class NativeWfData
    {
        private readonly int _numChannels;
        private readonly int _numSamples;
        private readonly int[] _timestamps;
        private readonly short[][] _samples;
        private readonly List<ChannelInfo> _channelDefs = new List<ChannelInfo>();
        private readonly List<byte> _channelIds = new List<byte>();

        /// <summary>
        /// Every array is allocated up front; sizes are fixed, so a negative count throws on
        /// allocation.
        /// </summary>
        public NativeWfData(int numChannels, int numSamples)
        {
            _numChannels = numChannels;
            _numSamples = numSamples;
            // Uses NumSamples, already set on the previous line, so it equals numSamples.
            _timestamps = new int[NumSamples];
            // Indexed as Samples[channel][sample]; each channel row has numSamples entries.
            _samples = new short[numChannels][];
            for (int i = 0; i < numChannels; i++)
            {
                _samples[i] = new short[numSamples];
            }
        }

        /// <summary>
        /// Gets number of channels encoded in this data.
        /// </summary>
        public int NumChannels { get { return _numChannels; } }

        /// <summary>
        /// Gets number of samples (timestamps) encoded in this data.
        /// </summary>
        public int NumSamples { get { return _numSamples; } }

        /// <summary>
        /// Gets the channel definitions. Cannot be null.
        /// </summary>
        public List<ChannelInfo> ChannelDefs
        {
            get { return _channelDefs; }
        }

        /// <summary>
        /// Gets the channel Ids. Cannot be null.
        /// </summary>
        public List<byte> ChannelIds { get { return _channelIds; } }

        /// <summary>
        /// Range and exponent pairs for voltage and current scaling; they are stored here and not
        /// applied.
        /// </summary>
        public UInt16 URange { get; set; }
        public short UExp { get; set; }
        public UInt16 IRange { get; set; }
        public short IExp { get; set; }

        public int[] Timestamps { get { return _timestamps; } }

        public short[][] Samples { get { return _samples; } }
    }
}
