/*
 * Event arguments that carry one value of any type.
 */
using System;

namespace Obtarel
{
  public class EventArgs<T> : EventArgs
  {
    public EventArgs(T value)
    {
      Value = value;
    }

    public T Value { get; }
  }
}
