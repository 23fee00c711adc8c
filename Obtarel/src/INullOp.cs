/*
 * Declares a check for a value and a conditional add into an accumulator.
 */
namespace Obtarel {
    interface INullOp<T> {
        bool HasValue(T value);
        bool AddIfNotNull(ref T accumulator, T value);
    }
}
