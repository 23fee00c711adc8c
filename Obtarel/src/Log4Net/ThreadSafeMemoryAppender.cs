/*
 * A log4net memory appender whose gathered events are taken out in one locked step, so events
 * appended meanwhile are neither lost nor returned twice.
 */
using log4net.Appender;
using log4net.Core;

namespace Obtarel.Log4Net
{
  public class ThreadSafeMemoryAppender : MemoryAppender
  {
    /// <summary>
    /// Returns the events gathered since the last call and clears them.
    /// </summary>
    public LoggingEvent[] DequeueEvents() => PopAllEvents();
  }
}
