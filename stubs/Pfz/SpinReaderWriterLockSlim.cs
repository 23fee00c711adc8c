/*
 * Stand-in for the Pfz library (not served): a reader-writer lock with upgradeable access, built
 * on ReaderWriterLockSlim, with the members WriteBehindCache calls.
 */
using System.Threading;

namespace Pfz.Threading
{
  public sealed class SpinReaderWriterLockSlim
  {
    private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

    public void EnterReadLock() => _lock.EnterReadLock();

    public void ExitReadLock() => _lock.ExitReadLock();

    public void EnterUpgradeableLock() => _lock.EnterUpgradeableReadLock();

    /// <summary>
    /// Takes write access while the upgradeable lock is held; isLockTaken tells
    /// ExitUpgradeableLock to give it back.
    /// </summary>
    public void UpgradeToWriteLock(ref bool isLockTaken)
    {
      if (isLockTaken) return;
      _lock.EnterWriteLock();
      isLockTaken = true;
    }

    public void ExitUpgradeableLock(bool upgradedToWriteLock)
    {
      if (upgradedToWriteLock) _lock.ExitWriteLock();
      _lock.ExitUpgradeableReadLock();
    }
  }
}
