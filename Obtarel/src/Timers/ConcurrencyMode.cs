/*
 * Timer concurrency flags, each a separate bit, so NoWarningForSkippedEvents can be combined with
 * Skip.
 */
using System;

namespace Obtarel.Timers
{
  [Flags]
  public enum ConcurrencyMode
  {
    Undefined = 0,
    Queue = 1,
    Skip = 2,
    Fire = 4,

    /// <summary>
    /// <see cref="ConcurrencyMode"/> is skip and we don't want to warn about it.
    /// </summary>
    NoWarningForSkippedEvents = 8,

    Serialized = Queue,
    Serial = Queue,
    SingleThreaded = Queue,
    Synchronized = Queue,
    Balanced = Queue,
    SkipIfBusy = Skip,
    SkipIfRunning = Skip,
    SkipOverlapping = Skip,
    SingleExecution = Skip,
    Exclusive = Skip,
    Multithreaded = Fire,
    Asynchronous = Fire
  }
}
