/*
 * Base of a worker that runs one step over and over on its own background thread, waiting
 * Timeout ms between steps. An exception in a step is reported through Exception and the loop
 * goes on. Stop ends the loop and waits for the running step to finish.
 */
using System;
using System.Threading;

namespace Obtarel.Threading
{
  public abstract class Worker : IWorker
  {
    private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
    private Thread _thread;

    public event ExceptionHandler Exception;

    /// <summary>
    /// Milliseconds to wait before the next step; read again after each step.
    /// </summary>
    protected abstract int Timeout { get; }

    protected abstract void DoSingleIteration();

    public void Start()
    {
      _stopEvent.Reset();
      _thread = ThreadManager.CreateNew(Loop, GetType().Name);
      _thread.IsBackground = true;
      _thread.Start();
    }

    public void Stop()
    {
      _stopEvent.Set();
      var thread = _thread;
      if (thread != null && thread != Thread.CurrentThread)
        thread.Join();
    }

    private void Loop()
    {
      while (!_stopEvent.WaitOne(Timeout))
      {
        try
        {
          DoSingleIteration();
        }
        catch (Exception ex)
        {
          var handler = Exception;
          if (handler != null)
            handler(this, ex);
        }
      }
    }
  }
}
