using System;

namespace Obtarel.Threading
{
  /// <summary>
  /// Combines many producers, producting the same message type
  /// </summary>
  /// <typeparam name="Tmsg">Common base type for all messages consumed by this object</typeparam>
  public class CompositeProducer<Tmsg> : IProducer<Tmsg>, IStoppable
  {
    private volatile bool _ending;

    public CompositeProducer<Tmsg> AddProducer<T>(IProducer<T> producer) where T : Tmsg 
    {
      producer.ItemProduced += (sender, args) =>
      {
        if (_ending)
          return;

        OnItemProduced(new ProducedItemEventArgs<Tmsg>((Tmsg)args.Item));
      };
      return this;
    }

    /// <summary>
    /// Notify an item has been produced.
    /// </summary>
    public virtual void OnItemProduced(ProducedItemEventArgs<Tmsg> msg)
    {
      var ev = ItemProduced;
      if (ev != null)
        ev(this, msg);
    }

    /// <summary>
    /// Notify an item has been produced.
    /// </summary>
    public event EventHandler<ProducedItemEventArgs<Tmsg>> ItemProduced;

    public void Stop()
    {
      _ending = true;
    }
  }
}
