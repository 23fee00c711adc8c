/*
 * Adds resetting to the elapsed-timer view, plus a flag telling whether a reset has occurred.
 */
namespace Obtarel.Timers
{
    public interface IElapsedTimer : IElapsedTimerView
    {
        void Reset();

        bool WasResetAtLeastOnce { get; }
    }
}
