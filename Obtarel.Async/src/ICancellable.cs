/*
 * Declares the single Cancel operation shared by cancellable types.
 */
namespace Obtarel.Async
{
    public interface ICancellable
    {
        void Cancel();
    }
}
