/*
 * Holds a frame rate in one byte, so it ranges from 0 to 255, with 0 meaning stopped and 1 offered
 * as the slowest running rate. Equality, hashing and ordering all use that byte.
 */
using System;

namespace Obtarel.Pmu.Entities
{
    public struct Fps : IEquatable<Fps>
    {
        private static readonly Fps _minimum = new Fps(1);

        private static readonly Fps _stopped = new Fps(0);

        private readonly byte _fps;

        public static Fps OnePerSecond {
            get { return _minimum; }
        }

        public static Fps Stopped {
            get { return _stopped; }
        }

        [System.Diagnostics.DebuggerStepThrough]
        public Fps(byte fps)
        {
            _fps = fps;
        }

        [System.Diagnostics.DebuggerStepThrough]
        public Fps(int fps)
        {
            if (fps < 0)
                throw new ArgumentOutOfRangeException("fps", "fps cannot be negative");

            // Values above 255 are clamped rather than rejected, so new Fps(300) holds 255. Only
            // negative input throws.
            if (fps > 255)
                fps = 255;

            _fps = (byte)fps;
        }

        public byte Value {
            get { return _fps; }
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Fps))
                return false;

            return Equals((Fps)obj);
        }

        public override int GetHashCode()
        {
            return _fps;
        }

        public bool Equals(Fps other)
        {
            return Value == other.Value;
        }

        public int CompareTo(Fps other)
        {
            // Returns the signed difference of the two bytes, so 10 fps against 25 fps gives -15.
            // The bytes widen to int before subtracting, so the result cannot wrap.
            return Value - other.Value;
        }

        public override string ToString()
        {
            return _fps + " fps";
        }

        public bool IsStopped()
        {
            return Value == 0;
        }
    }
}
