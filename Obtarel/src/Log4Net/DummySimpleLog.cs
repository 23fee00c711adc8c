/*
 * A log that writes nothing, handed out when a message must be dropped.
 */
namespace Obtarel.Log4Net
{
  public class DummySimpleLog : ISimpleLog
  {
    public static readonly DummySimpleLog Instance = new DummySimpleLog();

    public bool IsDebugEnabled => false;

    public void Debug(object message)
    {
    }

    public void Info(object message)
    {
    }

    public void Warn(object message)
    {
    }

    public void Error(object message)
    {
    }
  }
}
