/*
 * A producer that carries its source producer and the comparer that defines its order.
 */
using System.Collections.Generic;

namespace Obtarel.Linq
{
  public interface IOrderedDataProducer<T> : IDataProducer<T>
  {
    IDataProducer<T> BaseProducer { get; }

    IComparer<T> Comparer { get; }
  }
}
