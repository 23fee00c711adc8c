/*
 * Tracks the device screen view: the current screen number, the last screen received and how long
 * ago each kind of request was sent.
 */
using Obtarel.Threading;
using Obtarel.Timers;

namespace Obtarel.Pmu.Concentrator.Remote
{
    /// <summary>
    /// This state is dealing with the device screen view
    /// </summary>
    public interface IScreenState
    {
        ushort CurrentScreenNo { get; }
        IScreenInfo LastScreenData { get; }
        IElapsedTimerView LastTimeScreenRequested { get; }
        IElapsedTimerView LastTimeScreenCodeRequested { get; }
    }

    /// <summary>
    /// Adds setters and timer resets, so owning code updates state while public readers only see
    /// elapsed-time views.
    /// </summary>
    internal interface IScreenStateInternal : IScreenState
    {
        new ushort CurrentScreenNo { get; set; }
        new IScreenInfo LastScreenData { get; set; }
        void ResetScreenRequestedTimer();
        void ResetScreenCodeRequestedTimer();
    }
}
