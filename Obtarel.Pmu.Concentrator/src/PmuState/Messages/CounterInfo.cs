/*
 * Gives counters value equality, so equal counters compare and hash alike in collections.
 */
using System;

namespace Obtarel.Pmu.Concentrator.PmuState.Messages
{
  /// <summary>
  /// Represents Inside Info of a PMU Concentrator (like Counters)
  /// </summary>
  public class CounterInfo : IEquatable<CounterInfo>
  {
    public int Id { get; set; }
    public string Name { get; set; }
    public ushort Count { get; set; }
    
    public bool Equals(CounterInfo other)
    {
      if (other == null)
        return false;

      return this.Id == other.Id && this.Name == other.Name && this.Count == other.Count;
    }

    public override bool Equals(object obj)
    {
      // An object that is not a CounterInfo becomes null through the cast, so it compares unequal.
      return this.Equals(obj as CounterInfo);
    }

    public override int GetHashCode()
    {
      // Name is left out, so counters differing only by name share a hash but stay unequal; Id 2,
      // Count 3 gives 2*31 + 3*17 = 113.
      return this.Id.GetHashCode()*31 + this.Count.GetHashCode()*17;
    }
  }
}
