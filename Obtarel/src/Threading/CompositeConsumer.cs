using System;
using System.Collections.Generic;
using Obtarel.Extensions;

namespace Obtarel.Threading
{
  /// <summary>
  /// Combines many consumers of different message types with each other so that message passing depends on message type (not compile-time)
  /// </summary>
  /// <typeparam name="Tmsg">Common base type for all messages consumed by this object</typeparam>
  public class CompositeConsumer<Tmsg>: IConsumer<Tmsg>, IStoppable, IQueueConsumer<Tmsg>, IConsumer<IList<Tmsg>>
  {
    private readonly Dictionary<Type, List<IConsumer<Tmsg>>> _consumers = new Dictionary<Type, List<IConsumer<Tmsg>>>();
    private volatile bool _ending;

    /// <summary>
    /// Add a strongly-typed consumer
    /// </summary>
    public CompositeConsumer<Tmsg> AddConsumer<T>(IConsumer<T> consumer) where T : Tmsg
    {
      GetConsumersByType(typeof(T)).Add(new ConsumerWrapper<T>(consumer));
      return this;
    }

    private List<IConsumer<Tmsg>> GetConsumersByType(Type type)
    {
      return _consumers.GetOrCreate(type, () => new List<IConsumer<Tmsg>>());
    }

    public void ConsumeItem(Tmsg item)
    {
      if (_ending)
        return;

      Type type = item.GetType(); //there's no easy way to do this via templates, no way to specify polymorphic generic

      //find consumers of this type
      foreach (var consumer in GetConsumersByType(type))
        consumer.ConsumeItem(item);
    }


    public void ConsumeItem(IList<Tmsg> items)
    {
      foreach (var item in items)
        ConsumeItem(item);
    }

    public void Stop()
    {
      _ending = true;
    }

    private class ConsumerWrapper<T> : IConsumer<Tmsg>, IStoppable where T : Tmsg
    {
      private readonly IConsumer<T> _impl;

      public ConsumerWrapper(IConsumer<T> impl)
      {
        _impl = impl;
      }

      public void ConsumeItem(Tmsg item)
      {
        _impl.ConsumeItem((T) item);
      }

      public void Stop() { }
    }
  }
}
