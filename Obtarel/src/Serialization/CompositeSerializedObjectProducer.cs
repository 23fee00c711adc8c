/*
 * Merges the events of many producers into one stream of SerializedObject items. Raw items are
 * wrapped in a new SerializedObject, which serializes them; items that already are
 * SerializedObject pass through unchanged. After Stop, the handlers stay attached but forward
 * nothing.
 */
using System;
using Obtarel.Threading;

namespace Obtarel.Serialization
{
  public class CompositeSerializedObjectProducer : IProducer<SerializedObject>, IStoppable
  {
    private volatile bool _ending;

    public void AddProducer<T>(IProducer<T> producer)
    {
      producer.ItemProduced += (sender, args) =>
      {
        if (_ending)
          return;

        var item = args.Item as SerializedObject ?? new SerializedObject(args.Item);

        ItemProduced(this, new ProducedItemEventArgs<SerializedObject>(item));
      };
    }

    public void Stop()
    {
      _ending = true;
    }

    /// <summary>
    /// Notify an item has been produced.
    /// </summary>
    public event EventHandler<ProducedItemEventArgs<SerializedObject>> ItemProduced = delegate { };
  }
}
