/*
 * Small message types: an empty record-end marker, and a record start that carries the record
 * number, the type and the start time.
 */
using System;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Communication.Messages
{
    public class RecEnd
    {
    }

    internal class RecStart
    {
        public int RecNo { get; set; }
        public RecordType RecordType { get; set; }
        public DateTime StartTime { get; set; }
    }
}
