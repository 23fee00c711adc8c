/*
 * Stage of a pipeline that consumes items of one type and produces items of another.
 */
namespace Obtarel.Threading
{
  public interface IConverter<Tfrom, Tto> : IConsumer<Tfrom>, IProducer<Tto>
  {
  }
}
