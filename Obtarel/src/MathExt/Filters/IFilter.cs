/*
 * Filter that takes each input together with elapsed seconds and keeps its current value.
 */
namespace Obtarel.MathExt.Filters
{
  public interface IFilter
  {
    double Process(double input, double secondsElapsed);

    double Value { get; }
  }
}
