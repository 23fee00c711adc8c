/*
 * Pairs one timestamp with an array of waveform peek channels. Both are fixed at construction,
 * though the array is handed out as is and its elements can still be changed.
 */
using Obtarel.Collections;
using Obtarel.Pmu.Entities;
using System;

namespace Obtarel.Pmu.Messages
{
    [CLSCompliant(false)]
    public class WfPeekBlock
    {
        private readonly long _timestamp;
        private readonly WfPeekChannel[] _channels;

        public long Timestamp
        {
            get { return _timestamp; }
        }

        public WfPeekChannel[] Channels
        {
            get { return _channels; }
        }

        public WfPeekBlock(long timestamp, WfPeekChannel[] channels)
        {
            _timestamp = timestamp;
            _channels = channels;
        }
    }
}
