/*
 * Combines cancellation and disposal with an asynchronous result that reports state changes to a
 * listener.
 */
using System.Threading.Tasks;

namespace Obtarel.Async
{
    public interface ICancellableFSM<Toutput> : ICancellable, System.IDisposable
    {
        Task<ProcedureResult<Toutput>> GetResultAsync(System.Action<IStateInfo> stateChangeListener);        
    }
}
