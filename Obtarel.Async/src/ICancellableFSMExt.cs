/*
 * Adapts a state machine so that its result value is converted to another type. The wrapper
 * forwards GetResultAsync, Cancel and Dispose to the wrapped machine. It keeps the result type and
 * the error info and converts only the value.
 */
using System;
using System.Threading.Tasks;

namespace Obtarel.Async
{
    public static class ICancellableFSMExt
    {
        public static ICancellableFSM<Tto> ProjectFSMResult<Tfrom, Tto>(this ICancellableFSM<Tfrom> @this, Func<Tfrom,Tto> caster)
        {
            return new CancellableFSMWrapper<Tfrom, Tto>(@this, caster);    
        }

        public static ICancellableFSM<Tto> CastFSMResult<Tfrom, Tto>(this ICancellableFSM<Tfrom> @this) where Tfrom : Tto
        {
            // The constraint Tfrom : Tto lets the cast compile for any allowed pair of types.
            return new CancellableFSMWrapper<Tfrom, Tto>(@this, (Func<Tfrom,Tto>)(f => (Tto)f));
        }
    }

    public class CancellableFSMWrapper<Tfrom,Tto> : ICancellableFSM<Tto>
    {
        private readonly Func<Tfrom, Tto> _caster;
        private readonly ICancellableFSM<Tfrom> _actualFsm;

        public CancellableFSMWrapper(ICancellableFSM<Tfrom> actualFsm, Func<Tfrom, Tto> caster)
        {
            _caster = caster;
            _actualFsm = actualFsm;
        }

        public async Task<ProcedureResult<Tto>> GetResultAsync(Action<IStateInfo> stateChangeListener)
        {
            var fromResult = await _actualFsm.GetResultAsync(stateChangeListener);
            // The caster runs on every outcome, not only on Success, so it must handle default
            // values such as the null value of ProcedureResult.Canceled<T>().
            return new ProcedureResult<Tto>(fromResult.Type, _caster(fromResult.Value), fromResult.ErrorInfo);
        }

        public void Cancel()
        {
            _actualFsm.Cancel();
        }

        public void Dispose()
        {
            // Disposing the wrapper disposes the wrapped machine.
            _actualFsm.Dispose();
        }
    }
}
