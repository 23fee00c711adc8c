/*
 * A remote repository that also exposes a key of type Tkey.
 */
namespace Obtarel.Pmu.Entities
{
    public interface IPartitionedRemoteRepo<T, Tkey> : IRemoteRepo<T>
    {
        Tkey Key { get; }
    }
}
