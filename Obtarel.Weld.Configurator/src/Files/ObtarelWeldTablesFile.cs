/*
 * A table selection file: the rows picked for transfer from each table, stored as XML.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Files
{
    public class ObtarelWeldTablesFile
    {
        /// <summary>
        /// XmlSerializer rebuilds the file through this public setter and the parameterless
        /// constructor.
        /// </summary>
        public List<SerializableTable> SelectedItems { get; set; }

        public ObtarelWeldTablesFile()
        {
            SelectedItems = new List<SerializableTable>();
        }

        public static ObtarelWeldTablesFile CreateFrom(Tables tables)
        {
            return new ObtarelWeldTablesFile { SelectedItems = ToSerializable(tables) };
        }

        /// <summary>
        /// Throws if the file is missing or does not hold this XML shape; FixedStorage checks that
        /// the file exists before calling.
        /// </summary>
        public static ObtarelWeldTablesFile LoadFrom(string path)
        {
            using (var reader = new StreamReader(path))
            {
                return (ObtarelWeldTablesFile)new XmlSerializer(typeof(ObtarelWeldTablesFile)).Deserialize(reader);
            }
        }

        /// <summary>
        /// StreamWriter(path) overwrites any existing file.
        /// </summary>
        public void Save(string path)
        {
            using (var writer = new StreamWriter(path))
            {
                new XmlSerializer(typeof(ObtarelWeldTablesFile)).Serialize(writer, this);
            }
        }

        /// <summary>
        /// Produces one SerializableTable per table, in AllTables order, each carrying its id and
        /// all its rows.
        /// </summary>
        internal static List<SerializableTable> ToSerializable(Tables tables)
        {
            return tables.AllTables.Select(t => new Table(t.Id, t.AsTable).ToSerializable()).ToList();
        }
    }
}
