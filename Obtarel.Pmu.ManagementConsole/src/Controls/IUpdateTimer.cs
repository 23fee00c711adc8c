using System;

namespace Obtarel.Pmu.ManagementConsole.Controls
{
    /// <summary>
    /// A timer source with defined update interval.
    /// </summary>
    public interface IUpdateTimer
    {
        /// <summary>
        /// Interval elapsed.
        /// </summary>
        event EventHandler Tick;
    }
}
