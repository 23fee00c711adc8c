/*
 * Supplies the current UTC time for ITimeProvider by reading
 * WindowsHighResolutionTimer.UtcNowPrecise through an aggressively inlined getter.
 */
using System;
using System.Runtime.CompilerServices;

namespace Obtarel
{
    public sealed class DefaultTimeProvider : ITimeProvider
    {
        public DateTime UtcNow
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => WindowsHighResolutionTimer.UtcNowPrecise;
        }
    }
}
