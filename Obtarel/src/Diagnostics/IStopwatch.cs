/*
 * Start-stop timer that reports the total elapsed time.
 */
using System;

namespace Obtarel.Diagnostics
{
  public interface IStopwatch
  {
    void Start();

    void Stop();

    TimeSpan Elapsed { get; }
  }
}
