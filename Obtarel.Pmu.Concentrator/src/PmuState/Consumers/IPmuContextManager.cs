using System;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.PmuState.Consumers
{
    /// <summary>
    /// This object is responsible for finding basic facts about the device we're connected to.  Then, ThreadsManager
    /// can use this knowledge to create correct worker threads for this particular Pmu.
    /// <para></para>
    /// After connecting to a particular PMU, this object is responsible for requesting Device-ID number, and
    /// reading basic information about the device.
    /// </summary>
    public interface IPmuContextManager : IStoppable
    {
        /// <summary>
        /// Filled in gradually as information about the device arrives.
        /// </summary>
        IPmuContext PmuContext { get; }
        /// <summary>
        /// Raised once the device has been identified from valid data.
        /// </summary>
        event EventHandler<ContextChangeEventArgs> ValidPmuDeviceConnected;
        /// <summary>
        /// Raised when the context mode changes.
        /// </summary>
        event EventHandler<ContextChangeEventArgs> ContextModeChanged;
    }
}
