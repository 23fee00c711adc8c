/*
 * Names of metadata keys; each getter returns a fixed string.
 */
namespace Obtarel.Pmu.Entities
{
    public static class DbMetaKey
    {
        public static string PartitionType { get { return "PartitionType"; } }
        public static string IsCacheOnly { get { return "IsCacheOnly"; } }
    }
}
