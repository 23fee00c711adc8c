/*
 * Holds two values as an immutable struct with value equality, and supplies Create overloads: the
 * two-argument one builds this struct, while the three- to five-argument ones build System.Tuple
 * instances. Equality, hashing and the == and != operators compare the components with their own
 * Equals and GetHashCode, so two pairs match when both components match in order.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace Obtarel.Pmu
{
    /// <summary>
    /// Immutable pair of values. It stands in namespace Obtarel.Pmu, so the analysis and the
    /// concentrator find it before System.Tuple; Item1 and Item2 keep System.Tuple's names.
    /// </summary>
    public struct Tuple<T1, T2> : IEquatable<Tuple<T1, T2>>
    {
        /// <summary>
        /// Readonly, so a pair never changes after construction; ChangeFirst and ChangeSecond
        /// return new pairs instead.
        /// </summary>
        private readonly T1 _first;
        private readonly T2 _second;

        public T1 First
        {
            [DebuggerStepThrough]
            get { return _first; }
        }

        public T2 Second
        {
            [DebuggerStepThrough]
            get { return _second; }
        }

        /// <summary>
        /// Item1 and Item2 return the same fields as First and Second.
        /// </summary>
        public T1 Item1 => _first;

        public T2 Item2 => _second;

        [DebuggerStepThrough]
        public Tuple(T1 first, T2 second)
        {
            _first = first;
            _second = second;
        }

        public bool Equals(Tuple<T1, T2> other)
        {
            return _first.Equals(other._first) && _second.Equals(other._second);
        }

        public override bool Equals(object obj)
        {
            // Only a boxed Tuple<T1, T2> with the same type arguments can be equal; any other
            // object, including null, gives false.
            return obj is Tuple<T1, T2> && Equals((Tuple<T1, T2>)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Each component is folded in turn, with the multiply before the XOR, so order
                // counts: (a, b) and (b, a) usually hash differently, matching Equals, which also
                // compares position by position.
                int hash = (int)2166136261;
                // These are FNV-style constants: the offset basis 2166136261 and the prime
                // 16777619. unchecked lets the multiplications wrap.
                hash = (hash * 16777619) ^ _first.GetHashCode();
                hash = (hash * 16777619) ^ _second.GetHashCode();
                return hash;
            }
        }

        public static bool operator ==(Tuple<T1, T2> x, Tuple<T1, T2> y)
        {
            return x._first.Equals(y._first) && x._second.Equals(y._second);
        }

        public static bool operator !=(Tuple<T1, T2> x, Tuple<T1, T2> y)
        {
            // The negation of ==, written out by De Morgan's law: the pairs differ when either
            // component differs.
            return !x._first.Equals(y._first) || !x._second.Equals(y._second);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0},{1})", _first, _second);
        }

        public Tuple<T1, T2> ChangeSecond(T2 second)
        {
            return new Tuple<T1, T2>(_first, second);
        }

        public Tuple<T1, T2> ChangeFirst(T1 first)
        {
            return new Tuple<T1, T2>(first, _second);
        }
    }

    /// <summary>
    /// Factory for tuples.
    /// </summary>
    public static class Tuple
    {
        [DebuggerStepThrough]
        public static Tuple<T1, T2> Create<T1, T2>(T1 first, T2 second)
        {
            return new Tuple<T1, T2>(first, second);
        }

        /// <summary>
        /// With three or more values this returns System.Tuple, a reference type, not the struct
        /// defined here.
        /// </summary>
        [DebuggerStepThrough]
        public static System.Tuple<T1, T2, T3> Create<T1, T2, T3>(T1 first, T2 second, T3 third)
        {
            return new System.Tuple<T1, T2, T3>(first, second, third);
        }

        [DebuggerStepThrough]
        public static System.Tuple<T1, T2, T3, T4> Create<T1, T2, T3, T4>(T1 first, T2 second, T3 third, T4 fourth)
        {
            return new System.Tuple<T1, T2, T3, T4>(first, second, third, fourth);
        }

        [DebuggerStepThrough]
        public static System.Tuple<T1, T2, T3, T4, T5> Create<T1, T2, T3, T4, T5>(T1 first, T2 second, T3 third, T4 fourth, T5 fifth)
        {
            return new System.Tuple<T1, T2, T3, T4, T5>(first, second, third, fourth, fifth);
        }
    }
}
