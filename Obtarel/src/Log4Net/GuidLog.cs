/*
 * A log4net logger that tags each message with a short id of its own instance, so the lines of
 * several objects sharing one logger name can be told apart. The parts of a message are joined
 * with nothing between them; an exception given after other parts is logged as the exception.
 */
using System;
using System.Text;
using log4net;
using log4net.Core;

namespace Obtarel.Log4Net
{
  public class GuidLog : ISimpleLog
  {
    private readonly ILog _log;
    private readonly string _prefix = "[" + Guid.NewGuid().ToString("N").Substring(0, 8) + "] ";

    public GuidLog(string name) : this(LogManager.GetLogger(name)) { }

    public GuidLog(ILog log)
    {
      _log = log;
    }

    /// <summary>
    /// The eight hex digits that mark every line of this log.
    /// </summary>
    public string Id => _prefix.Substring(1, 8);

    public static GuidLog Create(string name) => new GuidLog(name);

    public static GuidLog Create(Type type) => new GuidLog(LogManager.GetLogger(type));

    public static GuidLog Create<T>() => Create(typeof(T));

    public bool IsDebugEnabled => _log.IsDebugEnabled;

    public void Debug(params object[] parts) => Write(Level.Debug, parts);

    public void Info(params object[] parts) => Write(Level.Info, parts);

    public void Warn(params object[] parts) => Write(Level.Warn, parts);

    public void Error(params object[] parts) => Write(Level.Error, parts);

    void ISimpleLog.Debug(object message) => Write(Level.Debug, new[] { message });

    void ISimpleLog.Info(object message) => Write(Level.Info, new[] { message });

    void ISimpleLog.Warn(object message) => Write(Level.Warn, new[] { message });

    void ISimpleLog.Error(object message) => Write(Level.Error, new[] { message });

    private void Write(Level level, object[] parts)
    {
      if (!_log.Logger.IsEnabledFor(level)) return;
      parts = parts ?? new object[] { null };
      var exception = parts.Length > 1 ? parts[parts.Length - 1] as Exception : null;
      var sb = new StringBuilder(_prefix);
      for (int i = 0; i < parts.Length - (exception == null ? 0 : 1); i++)
      {
        sb.Append(parts[i]);
      }
      _log.Logger.Log(typeof(GuidLog), level, sb.ToString(), exception);
    }
  }
}
