/*
 * Hands items to a consumer one at a time on a background thread. Items come from a producer, or
 * through ConsumeItem when no producer is given. The queueing is done by a QueueWorkDispatcher
 * whose batches are split back into single items. Stop flushes the queue unless
 * FlushAllItemsWhenStopping is false, in which case what is still queued is dropped. The static
 * WorkDispatcher.From(producer).To(consumer) picks the dispatcher by the consumer type.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Threading
{
  public class WorkDispatcher<T> : IWorkDispatcher, IConsumer<T>
  {
    private readonly NullProcessor<T> _source = new NullProcessor<T>();
    private readonly QueueWorkDispatcher<T> _queue;
    private volatile bool _dropping;

    public event ExceptionHandler Exception = (a, b) => { };

    public WorkDispatcher(IConsumer<T> consumer)
      : this(null, consumer)
    {
    }

    public WorkDispatcher(IProducer<T> producer, IConsumer<T> consumer)
    {
      FlushAllItemsWhenStopping = true;
      _queue = new QueueWorkDispatcher<T>(producer ?? _source, DelegateConsumer.From<IList<T>>(items =>
      {
        foreach (var item in items)
        {
          if (_dropping)
            return;
          try
          {
            consumer.ConsumeItem(item);
          }
          catch (Exception ex)
          {
            Exception(this, ex);
          }
        }
      }));
    }

    public bool FlushAllItemsWhenStopping { get; set; }

    public int ItemsProducedTimeout
    {
      get { return _queue.ItemsProducedTimeout; }
      set { _queue.ItemsProducedTimeout = value; }
    }

    public void ConsumeItem(T item)
    {
      _source.ConsumeItem(item);
    }

    public void Start()
    {
      _dropping = false;
      _queue.Start();
    }

    public void Stop()
    {
      _dropping = !FlushAllItemsWhenStopping;
      _queue.Stop();
    }
  }

  public static class WorkDispatcher
  {
    public static ProducerSource<T> From<T>(IProducer<T> producer)
    {
      return new ProducerSource<T>(producer);
    }

    public class ProducerSource<T>
    {
      private readonly IProducer<T> _producer;

      public ProducerSource(IProducer<T> producer)
      {
        _producer = producer;
      }

      public WorkDispatcher<T> To(IConsumer<T> consumer)
      {
        return new WorkDispatcher<T>(_producer, consumer);
      }

      public QueueWorkDispatcher<T> To(IConsumer<IList<T>> consumer)
      {
        return new QueueWorkDispatcher<T>(_producer, consumer);
      }

      /// <summary>
      /// A consumer of both single items and lists gets the batches.
      /// </summary>
      public QueueWorkDispatcher<T> To(IQueueConsumer<T> consumer)
      {
        return new QueueWorkDispatcher<T>(_producer, consumer);
      }
    }
  }
}
