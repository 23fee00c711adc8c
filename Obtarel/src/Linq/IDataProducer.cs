/*
 * Pushes values to subscribers one at a time, then signals the end of the data.
 */
using System;

namespace Obtarel.Linq
{
  public interface IDataProducer<T>
  {
    event Action<T> DataProduced;

    event Action EndOfData;
  }
}
