namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Change counter of one table, so cached copies can tell that the table changed.
    /// </summary>
    public class TableVersion
    {
        protected TableVersion()
        {
        }

        public TableVersion(string tableName, long version)
        {
            TableName = tableName;
            Version = version;
        }

        public virtual int Id { get; protected set; }
        public virtual string TableName { get; set; }
        public virtual long Version { get; set; }
    }
}
