namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// One metadata entry of one database, keyed by database name and key.
    /// </summary>
    public class DbMeta : IDbMeta
    {
        public virtual int Id { get; protected set; }
        public virtual string DbName { get; set; }
        public virtual string MetaKey { get; set; }
        public virtual long Flags { get; set; }
        public virtual byte[] Data { get; set; }

        public override string ToString() => $"{DbName}/{MetaKey}";
    }
}
