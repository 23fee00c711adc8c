/*
 * DebugStopwatch constructors that report to a log4net logger at debug level.
 */
using log4net;

namespace Obtarel.Diagnostics
{
  public partial class DebugStopwatch
  {
    public DebugStopwatch(string desc) : this(Log, desc) { }

    /// <summary>
    /// Reports nothing when the logger's debug level is off.
    /// </summary>
    public DebugStopwatch(ILog log, string desc) : this(log.IsDebugEnabled ? log.Debug : (System.Action<string>)null, desc) { }

    public DebugStopwatch(ILog log, System.Action<double> elapsedMsAction, string desc) : this(log.IsDebugEnabled ? log.Debug : (System.Action<string>)null, elapsedMsAction, desc) { }
  }
}
