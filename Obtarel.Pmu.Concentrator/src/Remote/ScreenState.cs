/*
 * Holds the current screen number, the last received screen, and two elapsed timers for screen and
 * screen-code requests. The timers are exposed only as read-only views and restart through the
 * reset methods. A placeholder with a null bitmap and code 0 keeps IsSynchronized false until a
 * real bitmap is stored.
 */
using Obtarel.Timers;
using System;

namespace Obtarel.Pmu.Concentrator.Remote
{
  class ScreenState : IScreenStateInternal, IScreenState
  {
    public UInt16 CurrentScreenNo { get; set; }
    public IScreenInfo LastScreenData { get; set; }
    public IElapsedTimerView LastTimeScreenRequested { get { return _screenRequested; } }
    public IElapsedTimerView LastTimeScreenCodeRequested { get { return _screenCodeRequested; } }
    private readonly ElapsedTimer _screenRequested = ElapsedTimer.Create(false);
    private readonly ElapsedTimer _screenCodeRequested = ElapsedTimer.Create(false);

    public ScreenState()
    {
      LastScreenData = new ScreenInfo(null, 0, TimeProvider.UtcNow);
    }

    public void ResetScreenRequestedTimer()
    {
      _screenRequested.Reset();
    }
    public void ResetScreenCodeRequestedTimer()
    {
      _screenCodeRequested.Reset();
    }

  }
}
