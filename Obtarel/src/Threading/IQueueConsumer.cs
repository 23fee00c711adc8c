/*
 * Consumer that takes items one at a time or in batches; it lets a dispatcher pick the batch path.
 */
using System.Collections.Generic;

namespace Obtarel.Threading
{
  public interface IQueueConsumer<T> : IConsumer<T>, IConsumer<IList<T>>
  {
  }
}
