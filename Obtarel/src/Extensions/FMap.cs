/*
 * Holds one mapping rule pairing an integer bit pattern, From, with a value of T, To, which
 * FlagsMapper tests and combines; Create lets T be inferred from its arguments.
 */
using System;
using System.Diagnostics;

namespace Obtarel.Extensions
{
    [CLSCompliant(false)]
    public class FMap
    {
        public static FMap<T> Create<T>(int from, T to)
        {
            return new FMap<T>(from, to);
        }
    }

    [CLSCompliant(false)]
    public struct FMap<T>
    {
        readonly int _from;
        readonly T _to;

        public FMap(int from, T to)
        {
            _from = from;
            _to = to;
        }

        public int From { [DebuggerStepThrough] get => _from; }
        public T To { [DebuggerStepThrough] get => _to; }
    }

}
