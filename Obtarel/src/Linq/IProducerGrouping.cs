/*
 * A producer of the elements that share one key.
 */
namespace Obtarel.Linq
{
  public interface IProducerGrouping<TKey, TElement> : IDataProducer<TElement>
  {
    TKey Key { get; }
  }
}
