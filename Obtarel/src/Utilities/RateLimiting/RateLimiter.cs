/*
 * Shared per-key quotas: at most a number of items per interval, counted in a window that starts
 * with the first item of each interval.
 */
using System;
using System.Collections.Concurrent;

namespace Obtarel.Utilities.RateLimiting
{
  public partial class RateLimiter
  {
    private static readonly ConcurrentDictionary<string, RateLimiter> _byKey = new ConcurrentDictionary<string, RateLimiter>();

    private readonly object _lock = new object();
    private readonly int _itemsAllowed;
    private readonly long _intervalMs;
    private long _windowStartMs = long.MinValue;
    private int _itemsInWindow;

    public RateLimiter(int itemsAllowed, TimeSpan interval)
    {
      _itemsAllowed = itemsAllowed;
      _intervalMs = (long)interval.TotalMilliseconds;
    }

    /// <summary>
    /// The one limiter of this key; the quota given with the first call stays.
    /// </summary>
    public static RateLimiter Get(string key, int itemsAllowed, int intervalSec) => Get(key, itemsAllowed, TimeSpan.FromSeconds(intervalSec));

    public static RateLimiter Get(string key, int itemsAllowed, TimeSpan interval) => _byKey.GetOrAdd(key, _ => new RateLimiter(itemsAllowed, interval));

    /// <summary>
    /// Counts one item and tells whether it is within the quota of the current interval.
    /// </summary>
    public bool IsAllowedToSend()
    {
      lock (_lock)
      {
        long now = TimeProvider.TickCount64;
        if (_windowStartMs == long.MinValue || now - _windowStartMs >= _intervalMs)
        {
          _windowStartMs = now;
          _itemsInWindow = 0;
        }
        if (_itemsInWindow >= _itemsAllowed)
          return false;
        _itemsInWindow++;
        return true;
      }
    }
  }
}
