/*
 * A time tag counts seconds from a base date, given as the tick count of that date. Ticks wraps a
 * tick count taken from a DateTime.
 */
using System;
using System.Runtime.Serialization;

namespace Obtarel.Systems
{
  [Serializable]
  public struct Ticks
  {
    public Ticks(long value)
    {
      Value = value;
    }

    public Ticks(DateTime dateTime) : this(dateTime.Ticks) { }

    public long Value { get; }
  }

  [Serializable]
  public abstract class TimeTagBase : ISerializable
  {
    public const long NanosecondsPerSecond = 1000000000L;

    private readonly long _baseDateOffsetTicks;

    protected TimeTagBase(long baseDateOffsetTicks, double seconds)
    {
      _baseDateOffsetTicks = baseDateOffsetTicks;
      Value = seconds;
    }

    protected TimeTagBase(long baseDateOffsetTicks, Ticks timestamp)
      : this(baseDateOffsetTicks, (timestamp.Value - baseDateOffsetTicks) / (double)TimeSpan.TicksPerSecond) { }

    protected TimeTagBase(SerializationInfo info, StreamingContext context)
      : this(info.GetInt64("baseDateOffsetTicks"), info.GetDouble("seconds")) { }

    /// <summary>
    /// Seconds since the base date.
    /// </summary>
    public double Value { get; }

    public DateTime ToDateTime(DateTimeKind kind = DateTimeKind.Unspecified)
    {
      return new DateTime(_baseDateOffsetTicks + (long)Math.Round(Value * TimeSpan.TicksPerSecond), kind);
    }

    public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      info.AddValue("baseDateOffsetTicks", _baseDateOffsetTicks);
      info.AddValue("seconds", Value);
    }
  }
}
