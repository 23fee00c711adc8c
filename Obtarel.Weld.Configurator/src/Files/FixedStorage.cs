/*
 * The program's fixed storage folder (under the user's application data): downloaded raw records
 * land in its Binary subfolder, which the periodic cleanup keeps short, and the master tables are
 * kept there as a table file of all their rows.
 */
using System.IO;
using System.Linq;
using Obtarel.Extensions;

namespace Obtarel.Weld.Files
{
    public class FixedStorage
    {
        private static readonly FixedStorage _instance = new FixedStorage(PathHelper.AppDataRoamingPath + @"Obtarel.Weld\");

        public static FixedStorage Instance
        {
            get { return _instance; }
        }

        public string Folder { get; private set; }

        public FixedStorage(string folder)
        {
            Folder = folder;
        }

        private string TablesFileName
        {
            get { return Folder.EnsureEnd("\\") + "Tables.xml"; }
        }

        public Tables LoadTables()
        {
            var tables = new Tables();
            if (File.Exists(TablesFileName))
            {
                var stored = ObtarelWeldTablesFile.LoadFrom(TablesFileName).SelectedItems;
                foreach (var table in tables.AllTables)
                {
                    var storedTable = stored.FirstOrDefault(t => t.Id == table.Id);
                    if (storedTable != null)
                    {
                        table.AsTable = storedTable.GetTable().Rows;
                    }
                }
            }
            return tables;
        }

        public void SaveTables(Tables tables)
        {
            PathHelper.EnsureFolderExistsForFile(TablesFileName);
            ObtarelWeldTablesFile.CreateFrom(tables).Save(TablesFileName);
        }
    }
}
