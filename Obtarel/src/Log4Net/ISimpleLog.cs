/*
 * Minimal logger with four levels and a flag that tells whether debug output is on.
 */
namespace Obtarel.Log4Net
{
  public interface ISimpleLog
  {
    bool IsDebugEnabled { get; }

    void Debug(object message);

    void Info(object message);

    void Warn(object message);

    void Error(object message);
  }
}
