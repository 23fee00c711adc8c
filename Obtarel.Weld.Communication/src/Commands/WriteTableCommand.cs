using System;

using Obtarel.Extensions;
using Obtarel.Weld.Entities;
using Obtarel.Collections;
using System.Text;

namespace Obtarel.Weld.Communication.Commands
{
    public class WriteTableCommand : AsciiCommandWrapper
    {
        private readonly Byte _tableId;
        private readonly Byte _tableRow;
        private readonly IIndexable<String> _columns;
        public Byte TableId { get { return _tableId; } }
        public Byte TableRow { get { return _tableRow; } }

        public WriteTableCommand(ITable table, Byte tableRow)
            : this(table.ID, tableRow, table.Rows[tableRow])
        { }

        public WriteTableCommand(Byte tableId, Byte tableRow, IIndexable<String> columns)
        {
            this._tableId = tableId;
            this._tableRow = tableRow;
            this._columns = columns;
        }

        protected override string GetActualMessage()
        {
            StringBuilder result = new StringBuilder();
            result.AppendFormat("{0}{1:X2}{2:X2}", Config.WriteTableCookie, _tableId, _tableRow);


            /* If code and name are both supplied, they are separated by comma. 
             * Only the first 4 code ASCII characters (symbols) are taken into account. 
             * Maximum allowed name length is 15 ASCII characters (symbols). 
             * If the name or the code or both are omitted, an empty row is programmed. */

            String [] sanitizedColumns = _columns.SelectProjected(c => SanitizeString(c).LimitLength(Config.NameColumnMaxLength)).ToArray();
            if (sanitizedColumns.Length == 2)
                sanitizedColumns[0] = sanitizedColumns[0].LimitLength(Config.CodeColumnMaxLength);

            result.Append(sanitizedColumns.StringJoin(Config.WriteTableColSeparator));
            
            return result.ToString();
        }

        private string SanitizeString(string input)
        {
            return input
                .Coalesce(" ")
                .RemoveDiacritics()
                .RemoveControlCharacters();
        }

        public override string ToString()
        {
            return "Id:{0}, Row:{1}".FormatWith(_tableId, _tableRow);
        }
    }
}
