/*
 * Disposable timer that raises Elapsed at an Interval while enabled, with separate events for
 * disposal and for handler exceptions.
 */
using System;

namespace Obtarel.Timers
{
  public interface ITimer : IDisposable
  {
    event EventHandler<ElapsedEventArgs> Elapsed;

    event EventHandler Disposed;

    event EventHandler<EventArgs<Exception>> ExceptionInHandler;

    double Interval { get; set; }

    bool Enabled { get; set; }

    bool IsDisposed { get; }

    void Start();

    void Stop();
  }
}
