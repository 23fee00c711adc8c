/*
 * Adapts a list of measurements to a forward-only data reader. Each Read or NextResult moves an
 * index forward and copies that measurement's fields into one shared value array, which the
 * indexer and GetValue then return. Column names and their bulk-copy mappings are static and built
 * once from the same ordered array. The mappings send source ordinal i to the column of the same
 * name, so PrepareRow must fill slot i with the field named at position i.
 */
using System.Collections.Generic;
using System.Data;
using MySqlConnector;
using Obtarel.Pmu.Entities;
using System.Linq;

namespace Obtarel.Pmu.Data.BulkInsert
{
    /// <summary>
    /// Streams a list of measurements to MySqlBulkCopy as a forward-only data reader, one row per
    /// list item, in list order.
    /// </summary>
    internal class PhasorMeasurementBulkSource : DataReaderBase
    {
        /// <summary>
        /// FieldCount reports this value, and _values is sized by it.
        /// </summary>
        private const int NumberOfColumns = 28;
        /// <summary>
        /// Held by reference; _size is taken from Count at construction, so items appended
        /// afterwards are never read.
        /// </summary>
        private readonly IList<PhasorMeasurement> _packets;
        private readonly int _size;
        /// <summary>
        /// A single buffer reused for every row; each PrepareRow overwrites the slots, so values
        /// are valid only until the next Read.
        /// </summary>
        private readonly object[] _values;
        /// <summary>
        /// Starts at -1 and is incremented before each row is built, so Read begins at index 0.
        /// </summary>
        private volatile int _currentIdx;

        /// <summary>
        /// The order here fixes each column's ordinal: "Freq" is at position 18, so PrepareRow
        /// writes measurement.Freq into _values[18].
        /// </summary>
        private static readonly string[] _columns =
            new[]
            {
                //Measurement fields
                "ReportedTicks", "TicksOffset", "U1imag", "U2imag", "U3imag",
                "UNimag", "U1real", "U2real", "U3real", "UNreal",
                "I1imag", "I2imag", "I3imag", "INimag", "I1real",
                "I2real", "I3real", "INreal", "Freq", "NativeFlags",
                "Digitals0", "ExtendedFlags0",

                //PhasorPacket field
                "ParentPacket_id"
            };

        public static IEnumerable<string> Columns => _columns;

        /// <summary>
        /// Static fields initialise in textual order, so _columns is already set when InitMappings
        /// runs; declaring this field above _columns would make Select run on null.
        /// </summary>
        private static readonly MySqlBulkCopyColumnMapping[] _columnMappings = InitMappings();

        private static MySqlBulkCopyColumnMapping[] InitMappings()
        {
            // The source ordinal is the position in _columns, so that order must match PrepareRow;
            // the destination is the column of the same name.
            return Columns.Select((c, idx) =>
                new MySqlBulkCopyColumnMapping
                {
                    DestinationColumn = c,
                    SourceOrdinal = idx
                }).ToArray();
        }

        /// <summary>
        /// The list must be non-null because its Count is read here; the index starts at -1 so that
        /// the first Read lands on item 0.
        /// </summary>
        public PhasorMeasurementBulkSource(IList<PhasorMeasurement> packets)
        {
            _packets = packets;
            _size = packets.Count;
            _currentIdx = -1;
            _values = new object[NumberOfColumns];
        }

        public string TableName
        {
            get
            {
                return "PhasorMeasurement";
            }
        }

        /// <summary>
        /// Returns the slot for the current row; before the first Read every slot is null.
        /// </summary>
        public override object this[int i]
        {
            get
            {
                return _values[i];
            }
        }

        public override int FieldCount
        {
            get
            {
                return NumberOfColumns;
            }
        }

        /// <summary>
        /// Nothing is released here; the measurement list stays with the caller.
        /// </summary>
        public override void Close()
        {
        }

        public override void Dispose()
        {
        }

        public override object GetValue(int i)
        {
            return _values[i];
        }

        /// <summary>
        /// Reads every field of the current measurement first and then stores them in column order;
        /// a measurement with a null ParentPacket throws here.
        /// </summary>
        private void PrepareRow()
        {
            PhasorMeasurement measurement = _packets[_currentIdx];

            var field0 = measurement.ReportedTicks;
            var field1 = measurement.TicksOffset;
            var field2 = measurement.U1imag;
            var field3 = measurement.U2imag;
            var field4 = measurement.U3imag;
            var field5 = measurement.UNimag;
            var field6 = measurement.U1real;
            var field7 = measurement.U2real;
            var field8 = measurement.U3real;
            var field9 = measurement.UNreal;

            var field10 = measurement.I1imag;
            var field11 = measurement.I2imag;
            var field12 = measurement.I3imag;
            var field13 = measurement.INimag;
            var field14 = measurement.I1real;
            var field15 = measurement.I2real;
            var field16 = measurement.I3real;
            var field17 = measurement.INreal;
            var field18 = measurement.Freq;
            var field19 = measurement.NativeFlags;

            var field20 = measurement.Digitals0;
            var field21 = measurement.ExtendedFlags0;
            // The parent packet's ReportedTicks is the value written to the ParentPacket_id
            // column.
            var field22 = measurement.ParentPacket.ReportedTicks;

            _values[0] = field0;
            _values[1] = field1;
            _values[2] = field2;
            _values[3] = field3;
            _values[4] = field4;
            _values[5] = field5;
            _values[6] = field6;
            _values[7] = field7;
            _values[8] = field8;
            _values[9] = field9;

            _values[10] = field10;
            _values[11] = field11;
            _values[12] = field12;
            _values[13] = field13;
            _values[14] = field14;
            _values[15] = field15;
            _values[16] = field16;
            _values[17] = field17;
            _values[18] = field18;
            _values[19] = field19;

            _values[20] = field20;
            _values[21] = field21;
            _values[22] = field22;
        }

        /// <summary>
        /// Works exactly like Read: it advances to the next row rather than the next result set, so
        /// each call consumes one measurement.
        /// </summary>
        public override bool NextResult()
        {
            _currentIdx++;
            if (_currentIdx >= _size)
            {
                return false;
            }

            PrepareRow();
            return true;
        }

        /// <summary>
        /// With two items, the first call returns true for item 0, the second true for item 1, and
        /// the third false; later calls keep returning false.
        /// </summary>
        public override bool Read()
        {
            _currentIdx++;
            if (_currentIdx >= _size)
            {
                return false;
            }

            PrepareRow();
            return true;
        }

        /// <summary>
        /// Returns the same static array for every instance.
        /// </summary>
        public IEnumerable<MySqlBulkCopyColumnMapping> GetColumnMappings()
        {
            return _columnMappings;
        }
    }

}
