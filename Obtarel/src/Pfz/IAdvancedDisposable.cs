/*
 * Extends IDisposable with a flag reporting whether disposal has already happened.
 */
using System;

namespace Pfz
{
    public interface IAdvancedDisposable : IDisposable
    {
        bool WasDisposed { get; }
    }
}
