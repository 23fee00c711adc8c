/*
 * Lock-free read-modify-write helpers for shared fields. Each method reads the current value, then
 * computes or checks a replacement. It publishes that value with Interlocked.CompareExchange only
 * if no other thread changed the field in between. After a lost race it backs off with SpinWait
 * and retries from a fresh read, so callbacks may run several times in one call. The Update
 * overloads apply a transform, optionally gated by a predicate, while the ExchangeIf methods keep
 * a running maximum or minimum.
 */
using System;
using System.Threading;

namespace Obtarel.Threading
{
    public static class InterlockedExt
    {
        /// <summary>
        /// Loops until the transform of a freshly read value is swapped in; updateFunction is
        /// called once per attempt, so it runs again after every lost race.
        /// </summary>
        public static void Update<T>(ref T field, Func<T, T> updateFunction) where T : class
        {
            var spinWait = new SpinWait();

            while (true)
            {
                var currentValue = Volatile.Read(ref field);
                var desiredValue = updateFunction(currentValue);
                var originalValue = Interlocked.CompareExchange(ref field, desiredValue, currentValue);

                // This is a reference comparison, since T is only constrained to class: success
                // means the field still held the very object the transform was computed from.
                if (currentValue == originalValue)
                {
                    break;
                }

                spinWait.SpinOnce();
            }
        }

        /// <param name="field">The variable to set to the specified value.</param>
        /// <param name="predicate">A the condition to check before updating.</param>
        /// <param name="updateFunction">The function used to determine the new value for <paramref name="field"/> based on the current value.</param>
        /// <returns>True if the value was updated (<paramref name="predicate"/> results in true) otherwise false.</returns>
        public static bool Update<T>(ref T field, Func<T, bool> predicate, Func<T, T> updateFunction) where T : class
        {
            var spinWait = new SpinWait();

            while (true)
            {
                var currentValue = Volatile.Read(ref field);
                // The predicate is rechecked on every retry, so a change by another thread can
                // turn a pending update into a false result with nothing written.
                if (predicate(currentValue) == false)
                {
                    return false;
                }
                var desiredValue = updateFunction(currentValue);
                var originalValue = Interlocked.CompareExchange(ref field, desiredValue, currentValue);

                if (currentValue == originalValue)
                {
                    break;
                }

                spinWait.SpinOnce();
            }
            return true;
        }

        public static bool Update(ref long field, Func<long, bool> predicate, Func<long, long> updateFunction)
        {
            var spinWait = new SpinWait();

            while (true)
            {
                // Interlocked.Read keeps the 64-bit read atomic even in a 32-bit process, where a
                // plain read could see half of a concurrent write.
                var currentValue = Interlocked.Read(ref field);
                if (predicate(currentValue) == false)
                {
                    return false;
                }
                var desiredValue = updateFunction(currentValue);
                var originalValue = Interlocked.CompareExchange(ref field, desiredValue, currentValue);

                if (currentValue == originalValue)
                {
                    break;
                }

                spinWait.SpinOnce();
            }
            return true;
        }

        /// <summary>
        /// Raises location to newValue only if it is strictly greater, and returns the value held
        /// afterwards: with 5 stored, newValue 3 or 5 returns 5 untouched, while newValue 8 stores
        /// and returns 8.
        /// </summary>
        public static long ExchangeIfGreaterThan(this ref long location, long newValue)
        {
            var spinWait = new SpinWait();
            while (true)
            {
                var initialValue = Volatile.Read(ref location);
                if (newValue <= initialValue)
                {
                    return initialValue;
                }
                // A mismatch means another thread wrote first; the loop rereads, and if that write
                // already reached newValue or more, it returns that value without storing.
                if (Interlocked.CompareExchange(ref location, newValue, initialValue) == initialValue)
                {
                    return newValue;
                }
                spinWait.SpinOnce();
            }
        }

        public static int ExchangeIfGreaterThan(ref int location, int newValue)
        {
            var spinWait = new SpinWait();
            while (true)
            {
                var initialValue = Volatile.Read(ref location);
                if (newValue <= initialValue)
                {
                    return initialValue;
                }
                if (Interlocked.CompareExchange(ref location, newValue, initialValue) == initialValue)
                {
                    return newValue;
                }
                spinWait.SpinOnce();
            }
        }

        /// <summary>
        /// Mirror of ExchangeIfGreaterThan that keeps a minimum: with 5 stored, newValue 7 returns
        /// 5, while newValue 2 stores and returns 2.
        /// </summary>
        public static long ExchangeIfLowerThan(this ref long location, long newValue)
        {
            var spinWait = new SpinWait();
            while (true)
            {
                var initialValue = Volatile.Read(ref location);
                if (newValue >= initialValue)
                {
                    return initialValue;
                }
                if (Interlocked.CompareExchange(ref location, newValue, initialValue) == initialValue)
                {
                    return newValue;
                }
                spinWait.SpinOnce();
            }
        }

        public static int ExchangeIfLowerThan(ref int location, int newValue)
        {
            var spinWait = new SpinWait();
            while (true)
            {
                var initialValue = Volatile.Read(ref location);
                if (newValue >= initialValue)
                {
                    return initialValue;
                }
                if (Interlocked.CompareExchange(ref location, newValue, initialValue) == initialValue)
                {
                    return newValue;
                }
                spinWait.SpinOnce();
            }
        }
    }
}
