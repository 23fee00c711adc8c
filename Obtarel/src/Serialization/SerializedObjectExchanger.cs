/*
 * Combines a composite producer and a composite consumer behind one object for many-to-many
 * message passing. Items given to ConsumeItem are dispatched to the typed consumers by runtime
 * type. Items raised by any added producer are re-raised from this object's own ItemProduced
 * event. AddProducer and AddConsumer return this, so registrations can be chained.
 */
using System;
using System.Collections.Generic;
using Obtarel.Threading;

namespace Obtarel.Serialization
{
  /// <summary>
  /// Combined producer-consumer for SerializedObjects which supports many-to-many message passing 
  /// switched by message type.
  /// </summary>
  public class SerializedObjectExchanger : IProducer<SerializedObject>, IStoppable, IConsumer<SerializedObject>,
    IQueueConsumer<SerializedObject>, IConsumer<IList<SerializedObject>>
  {
    private readonly CompositeSerializedObjectProducer _producer = new CompositeSerializedObjectProducer();
    private readonly CompositeSerializedObjectConsumer _consumer = new CompositeSerializedObjectConsumer();

    /// <summary>
    /// Notify an item has been produced.
    /// </summary>
    public event EventHandler<ProducedItemEventArgs<SerializedObject>> ItemProduced = delegate { };

    public SerializedObjectExchanger()
    {
      _producer = new CompositeSerializedObjectProducer();
      _consumer = new CompositeSerializedObjectConsumer();
      // Needed because outside subscribers attach to this object's event, not to the inner
      // producer's.
      AttachHandlers();
    }

    void AttachHandlers()
    {
      _producer.ItemProduced += delegate(object sender, ProducedItemEventArgs<SerializedObject> e)
      {
        // The sender is replaced by the exchanger, and the event arguments are passed on
        // unchanged.
        ItemProduced(this, e);
      };
    }

    public SerializedObjectExchanger AddProducer<T>(IProducer<T> producer)
    {
      _producer.AddProducer(producer);
      return this;
    }

    public SerializedObjectExchanger AddConsumer<T>(IConsumer<T> consumer)
    {
      _consumer.AddConsumer(consumer);
      return this;
    }

    public void ConsumeItem(SerializedObject item)
    {
      _consumer.ConsumeItem(item);
    }

    public void ConsumeItem(IList<SerializedObject> items)
    {
      _consumer.ConsumeItem(items);
    }

    public void Stop()
    {
    }
  }
}
