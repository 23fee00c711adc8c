/*
 * Routes incoming SerializedObject items to typed consumers, chosen by the runtime type of each
 * item's deserialized Value. AddConsumer files each consumer, wrapped as an object consumer, under
 * typeof(T), and ConsumeItem looks up the list for the item's type. Stop sets a shared flag, and
 * items arriving after it are dropped.
 */
using System;
using System.Collections.Generic;
using Obtarel.Extensions;
using Obtarel.Threading;

namespace Obtarel.Serialization
{
  public class CompositeSerializedObjectConsumer : IConsumer<SerializedObject>, IStoppable, IQueueConsumer<SerializedObject>,
    IConsumer<IList<SerializedObject>>
  {
    /// <summary>
    /// Keyed by the exact registration type, so an item reaches only the consumers registered for
    /// its own runtime type and not those for its base types or interfaces.
    /// </summary>
    private readonly Dictionary<Type, List<IConsumer<object>>> _consumers = new Dictionary<Type, List<IConsumer<object>>>();
    /// <summary>
    /// Volatile so that a Stop on one thread is seen by threads that are delivering items.
    /// </summary>
    private volatile bool _ending;

    public void AddConsumer<T>(IConsumer<T> consumer)
    {
      GetConsumersByType(typeof (T)).Add(new ConsumerWrapper<T>(consumer));
    }

    private List<IConsumer<object>> GetConsumersByType(Type type)
    {
      return _consumers.GetOrCreate(type, () => new List<IConsumer<object>>());
    }

    public void ConsumeItem(SerializedObject item)
    {
      if (_ending)
        return;

      // Reading the type goes through Value, which deserializes the bytes if no instance is cached
      // yet.
      var type = item.GetObjectType();

      foreach (var consumer in GetConsumersByType(type))
        consumer.ConsumeItem(item.Value);
    }

    public void ConsumeItem(IList<SerializedObject> items)
    {
      // Each item is checked against the stop flag separately, so a Stop partway through a batch
      // drops the rest of it.
      foreach (var item in items)
        ConsumeItem(item);
    }

    public void Stop()
    {
      _ending = true;
    }

    private class ConsumerWrapper<T> : IConsumer<object>, IStoppable
    {
      private readonly IConsumer<T> _impl;

      public ConsumerWrapper(IConsumer<T> impl)
      {
        _impl = impl;
      }

      public void ConsumeItem(object item)
      {
        // The cast holds because items are only routed here when their runtime type matches T.
        _impl.ConsumeItem((T)item);
      }

      public void Stop()
      {
        //do nothing
      }
    }
  }
}
