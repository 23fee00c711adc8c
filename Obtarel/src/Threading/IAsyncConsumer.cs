/*
 * Settings for an asynchronous consumer: a timeout, two item counts and a thread priority.
 */
using System.Threading;

namespace Obtarel.Threading
{
  public interface IAsyncConsumer
  {
    int ItemsProducedTimeout { get; set; }

    int MaximumNumberOfItemsToSendToProducer { get; set; }

    int OptimalQueueLengthForConsumer { get; set; }

    ThreadPriority ThreadPriority { get; set; }
  }
}
