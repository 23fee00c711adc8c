/*
 * Checks that a Timer with a 50 ms interval never runs its handler twice at once. In Queue mode it
 * catches up on the ticks raised while the handler was blocked, and in SkipIfBusy mode it drops
 * them. It also checks TimedLock's timeout and reentrancy, and that a QueueWorkDispatcher consumes
 * again after Stop and Start.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Obtarel.Threading;
using Obtarel.Timers;
using Xunit;
using Timer = Obtarel.Timers.Timer;

namespace Obtarel.Tests
{
  public class ThreadingTests
  {
    /// <summary>
    /// Blocks the first Elapsed handler until the pool has run a work item queued after it (so
    /// every tick raised so far has been handled or dropped) and a few more intervals have passed,
    /// then counts the handler runs shortly after the release, and the most handlers at once.
    /// </summary>
    private static (int runs, int maxInside) RunBlockedTimer(ConcurrencyMode mode)
    {
      var gate = new ManualResetEventSlim(false);
      var entered = new ManualResetEventSlim(false);
      int runs = 0, inside = 0, maxInside = 0;
      // The mode comes from the caller. NoWarningForSkippedEvents is added to it so that skipped
      // ticks in SkipIfBusy mode raise no warning.
      using (var timer = new Timer("test", 50, mode | ConcurrencyMode.NoWarningForSkippedEvents))
      {
        timer.Elapsed += (s, e) =>
        {
          var now = Interlocked.Increment(ref inside);
          if (now > maxInside) maxInside = now;
          if (Interlocked.Increment(ref runs) == 1)
          {
            entered.Set();
            gate.Wait();
          }
          Interlocked.Decrement(ref inside);
        };
        timer.Start();
        Assert.True(entered.Wait(10000));
        // Each 300 ms wait covers about six 50 ms intervals during which the first handler is
        // still blocked.
        Thread.Sleep(300);
        var poolFree = new ManualResetEventSlim(false);
        ThreadPool.QueueUserWorkItem(_ => poolFree.Set());
        Assert.True(poolFree.Wait(10000));
        Thread.Sleep(300);
        gate.Set();
        // The 25 ms after the release are long enough for queued handlers to run but shorter than
        // one new interval.
        Thread.Sleep(25);
        var result = (Volatile.Read(ref runs), maxInside);
        timer.Stop();
        return result;
      }
    }

    [Fact]
    public void Timer_QueueRunsEveryTickOneAtATime_SkipDropsTicksWhileBusy()
    {
      var queued = RunBlockedTimer(ConcurrencyMode.Queue);
      Assert.Equal(1, queued.maxInside);
      // About 600 ms of blocked ticks are queued in one mode and dropped in the other, so the
      // bounds of 6 and 3 separate the two.
      Assert.True(queued.runs >= 6, "queued runs: " + queued.runs);

      var skipped = RunBlockedTimer(ConcurrencyMode.SkipIfBusy);
      Assert.Equal(1, skipped.maxInside);
      Assert.True(skipped.runs <= 3, "skipped runs: " + skipped.runs);
    }

    [Fact]
    public void TimedLock_TimesOutWhileAnotherThreadHoldsIt_AndIsReentrant()
    {
      var timedLock = new TimedLock("test");
      var held = new ManualResetEventSlim(false);
      var release = new ManualResetEventSlim(false);
      var holder = new Thread(() =>
      {
        using (timedLock.Acquire())
        {
          held.Set();
          release.Wait();
        }
      });
      holder.Start();
      held.Wait();

      // Another thread holds the lock, so a 100 ms acquire must throw. Once that thread is gone,
      // the same thread nests two acquires without waiting.
      Assert.Throws<LockTimeoutException>(() => timedLock.Acquire(100));

      release.Set();
      holder.Join();
      using (timedLock.Acquire(100))
      using (timedLock.Acquire(100))
      {
      }
    }

    [Fact]
    public void QueueWorkDispatcher_ConsumesAgainAfterStopAndStart()
    {
      var producer = new SimpleProducer<int>();
      var consumed = new BlockingCollection<int>();
      var dispatcher = new QueueWorkDispatcher<int>(producer, DelegateConsumer.From<IList<int>>(items => { foreach (var i in items) consumed.Add(i); }));
      dispatcher.Start();
      producer.Produce(1);
      Assert.True(consumed.TryTake(out _, 5000));
      dispatcher.Stop();

      // The second Start follows a Stop on the same dispatcher and producer; item 2 must still
      // reach the consumer.
      dispatcher.Start();
      producer.Produce(2);
      Assert.True(consumed.TryTake(out var item, 5000), "nothing consumed after the restart");
      Assert.Equal(2, item);
      dispatcher.Stop();
    }
  }
}
