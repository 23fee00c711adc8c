/*
 * Wraps one channel's short sample array; the array passed in is stored and returned as is, not
 * copied.
 */
using Obtarel.Collections;
using Obtarel.Pmu.Entities;
using System;

namespace Obtarel.Pmu.Messages
{
    [CLSCompliant(false)]
    public class WfPeekChannel
    {
        private readonly short[] _data;

        public short[] Data
        {
            get { return _data; }
        }

        public WfPeekChannel(short[] data)
        {
            _data = data;
        }
    }
}
