/*
 * Declares the single read-only UtcNow property that time sources such as DefaultTimeProvider
 * implement.
 */
using System;

namespace Obtarel
{
    public interface ITimeProvider
    {
        DateTime UtcNow { get; }
    }
}
