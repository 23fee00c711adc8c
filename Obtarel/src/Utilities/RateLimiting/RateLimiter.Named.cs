/*
 * Named limiters: one made with a name is listed with the shared ones, each counts the items it
 * turned away, and the summary reads and resets those counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Utilities.RateLimiting
{
  public partial class RateLimiter
  {
    private int _skipped;

    public RateLimiter(string name, int itemsAllowed, int intervalSec) : this(itemsAllowed, TimeSpan.FromSeconds(intervalSec))
    {
      Name = name;
      _byKey[name] = this;
    }

    public string Name { get; private set; }

    /// <summary>
    /// Items turned away by LimitExceeded since the last reset, at most ushort.MaxValue.
    /// </summary>
    public ushort NumberOfTimesSkipped => (ushort)Math.Min(_skipped, ushort.MaxValue);

    public void ResetSkippedCount() => _skipped = 0;

    /// <summary>
    /// Takes one item; true, and counted as skipped, when the quota of this interval is used up.
    /// </summary>
    public bool LimitExceeded()
    {
      if (IsAllowedToSend())
        return false;
      System.Threading.Interlocked.Increment(ref _skipped);
      return true;
    }

    public static IList<RateLimiter> GetAll()
    {
      foreach (var pair in _byKey)
        pair.Value.Name = pair.Value.Name ?? pair.Key;
      return _byKey.Values.ToList();
    }
  }
}
