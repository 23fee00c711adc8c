/*
 * Metadata record: database name, key, long flags and raw bytes.
 */
namespace Obtarel.Pmu.Entities
{
    public interface IDbMeta
    {
        string DbName { get; }
        string MetaKey { get; }
        long Flags { get; }
        byte[] Data { get; }
    }
}
