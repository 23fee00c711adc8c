using System;

namespace Pfz.Threading.Disposers
{
    /// <summary>
    /// Lock state where the thread has read access, but can only
    /// acquire write access after calling Upgrade() or DisposableUpgrade().
    /// While assuming upgradeable state but before write state, other
    /// threads might gain access, so the original read citem might change.
    /// </summary>
    public interface IUpgradeableLock : IDisposable
    {
        /// <summary>
        /// Other threads may change the guarded data between entering the upgradeable state and
        /// upgrading, so recheck after it.
        /// </summary>
        bool Upgrade();
        IDisposable DisposableUpgrade();
    }
}
