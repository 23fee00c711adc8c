/*
 * Holds input and output switch states plus a change counter, and the default constructor starts
 * with four Off lines each. The counter is incremented atomically to number outgoing output
 * commands. NibbleToStates turns a four-bit flag field into line states when packets are decoded.
 */
using System;
using System.Threading;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.Digitals.Messages
{
    internal class DigitalIOState : IDigitalIOStateInternal
    {
        private int _changeCounter;
        public int ChangeCounter => _changeCounter;

        private IIndexable<SwitchState> _inputs;
        private IIndexable<SwitchState> _outputs;
        public IIndexable<SwitchState> Inputs
        {
            get => _inputs;
            set => _inputs = value;
        }

        public IIndexable<SwitchState> Outputs
        {
            get => _outputs;
            set => _outputs = value;
        }

        public DigitalIOState()
        {
            _inputs = InitDefault();
            _outputs = InitDefault();
        }

        /// <summary>
        /// Interlocked gives concurrent callers distinct new values, and the first call on a fresh
        /// instance returns 1.
        /// </summary>
        public int IncreaseChangeCounter()
        {
            return Interlocked.Increment(ref _changeCounter);
        }

        public void SetChangeCounter(int newValue)
        {
            _changeCounter = newValue;
        }

        private static SwitchState[] InitDefaultArray()
        {
            return new[] {SwitchState.Off, SwitchState.Off, SwitchState.Off, SwitchState.Off};
        }

        private static IIndexable<SwitchState> InitDefault()
        {
            return InitDefaultArray().AsIndexable();
        }

        public DigitalIOState(SwitchState[] inputs, SwitchState[] outputs, int counter)
            : this(inputs.AsIndexable(), outputs.AsIndexable(), counter)
        {}

        /// <summary>
        /// Stores the given indexables as they are; the counter defaults to 0.
        /// </summary>
        public DigitalIOState(IIndexable<SwitchState> inputs, IIndexable<SwitchState> outputs, int counter=0)
        {
            _inputs = inputs;
            _outputs = outputs;
            _changeCounter = counter;
        }

        public override string ToString()
        {
            using ( var buffer = StringBuilderPool.GetPooledObject("DigitalIOState.ToString", 64))
            {
                var sb = buffer.Object;
                sb.Append("DigitalIOState:[Counter:");
                sb.Append(_changeCounter);
                sb.Append(",I:");
                foreach (var s in Inputs)
                {
                    // Any state other than Off prints as 1, so Off, On, Off, Off gives 0100.
                    sb.Append((s == SwitchState.Off)  ? '0' : '1');
                }
                sb.Append(",O:");
                foreach (var s in Outputs)
                {
                    sb.Append((s == SwitchState.Off) ? '0' : '1');
                }
                sb.Append("]");
                return sb.ToString();                
            }

        }

        /// <summary>
        /// Bit i of the low nibble sets line i to On and higher bits are ignored, so 0x5 gives On,
        /// Off, On, Off.
        /// </summary>
        internal static IIndexable<SwitchState> NibbleToStates(byte flags)
        {
            var states = InitDefaultArray();
            for (var i = 0; i < 4; i++)
            {
                if ((flags & (1 << i)) != 0) states[i] = SwitchState.On;
            }
            return states.AsIndexable();
        }
    }
}
