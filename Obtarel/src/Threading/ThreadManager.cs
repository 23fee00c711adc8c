/*
 * Creates named threads and keeps a registry of them, so a program can list which of its own
 * threads are still running (for instance at exit or in a diagnostics dump). Each entry records
 * the thread, when and from where it was created. Finished threads leave the registry the next
 * time it is listed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Obtarel.Threading
{
  public static class ThreadManager
  {
    private static readonly List<ThreadInfo> Threads = new List<ThreadInfo>();

    /// <summary>
    /// Creates a registered thread without starting it.
    /// </summary>
    public static Thread CreateNew(ThreadStart start, string name = null)
    {
      var thread = new Thread(start) { Name = name ?? start.Method.DeclaringType?.Name + "." + start.Method.Name };
      lock (Threads)
        Threads.Add(new ThreadInfo(thread, ThreadInfo.GetMethodInfo(new StackTrace(), 1, 4)));
      return thread;
    }

    public static Thread CreateAndStart(ThreadStart start, string name = null)
    {
      var thread = CreateNew(start, name);
      thread.Start();
      return thread;
    }

    /// <summary>
    /// Lists the registered threads that are running; background threads are left out unless
    /// includeBackground is true.
    /// </summary>
    public static ThreadInfo[] GetAllActiveThreads(bool includeBackground)
    {
      lock (Threads)
      {
        Threads.RemoveAll(t => (t.Thread.ThreadState & (System.Threading.ThreadState.Stopped | System.Threading.ThreadState.Aborted)) != 0);
        return Threads.Where(t => t.Thread.IsAlive && (includeBackground || !t.Thread.IsBackground)).ToArray();
      }
    }

    public class ThreadInfo
    {
      public ThreadInfo(Thread thread, string createdBy)
      {
        Thread = thread;
        CreatedBy = createdBy;
        Created = TimeProvider.UtcNow;
      }

      public Thread Thread { get; }

      public string CreatedBy { get; }

      public DateTime Created { get; }

      /// <summary>
      /// Names up to count methods of the stack trace after skipping the first skip frames,
      /// innermost first, e.g. "Repo.Load &lt;- Form.OnLoad".
      /// </summary>
      public static string GetMethodInfo(StackTrace stackTrace, int skip, int count)
      {
        return string.Join(" <- ", stackTrace.GetFrames()?.Skip(skip).Take(count)
          .Select(f => f.GetMethod()).Where(m => m != null)
          .Select(m => m.DeclaringType?.Name + "." + m.Name) ?? Enumerable.Empty<string>());
      }

      public override string ToString()
      {
        return $"{Thread.Name} (id {Thread.ManagedThreadId}, {Thread.ThreadState}, created {Created:u} by {CreatedBy})";
      }
    }
  }
}
