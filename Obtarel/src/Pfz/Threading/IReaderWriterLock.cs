using System;
using Pfz.Threading.Disposers;

namespace Pfz.Threading
{
    /// <summary>
    /// Thread-safe object that coordinate access to an object that can be read by multiple concurrent threads,
    /// and written by only one thread at a time.
    /// </summary>
    public interface IReaderWriterLock
    {
        IDisposable ReadLock();
        /// <summary>
        /// Upgradeable access starts as read access; writing needs a later upgrade.
        /// </summary>
        IUpgradeableLock UpgradeableLock();
        IDisposable WriteLock();
    }
}
