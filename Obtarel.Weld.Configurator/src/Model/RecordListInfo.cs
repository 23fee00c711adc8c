/*
 * Holds one row of a record list as plain settable properties: record identity and type, torch,
 * timing, firmware build, flags and an optional block of extended header text. The TypeConverter
 * attributes let property grids and bound views show the record type, torch, times and channel
 * type as formatted strings. ActualRecordEntry holds an IRecordListEntry reference next to these
 * values.
 */
using System;
using System.ComponentModel;
using Obtarel.TypeConverters;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Configurator.Model
{
    public class RecordListInfo
    {
        public bool IsSelectedForDownload { get; set; }

        public int ID { get; set; }


        [TypeConverter(typeof(RecordTypeTypeConverter))]
        public RecordType RecordType { get; set; }

        /// <summary>
        /// TorchNumberTypeConverter shows this as "T" plus the number, so 3 is displayed as "T3".
        /// </summary>
        [TypeConverter(typeof (TorchNumberTypeConverter))]
        public int TorchNumber { get; set; }

        [TypeConverter(typeof (DateTimeWithSecondsConverter))]
        public DateTime? StartTime { get; set; }

        [TypeConverter(typeof(DateTimeWithSecondsConverter))]
        public DateTime? StopTime { get; set; }

        public TimeSpan? Duration { get; set; }

        public string FwBuildNumber { get; set; }

#region Extended Header

        /// <summary>
        /// A flag kept beside the extended header fields; the class itself does not set or check
        /// it.
        /// </summary>
        public bool ContainsExtendedHeaderInfo { get; set; }

        public string ChannelName { get; set; }

        [TypeConverter(typeof(ChannelTypeTypeConverter))]
        public ChannelType ChannelType { get; set; }

        public string ProjectName { get; set; }

        public string ProjectCode { get; set; }

        public string WelderName { get; set; }

        public string WelderCode { get; set; }

        public string ProcedureName { get; set; }

        public string ProcedureCode { get; set; }

        public string Method { get; set; }

        public string JobCode { get; set; }

        public string WeldCode { get; set; }

        public string Gas { get; set; }

        public string Consumables { get; set; }

        public string Direction { get; set; }

        public string Position { get; set; }

        public string Pass { get; set; }


#endregion
        

        public RecordFlags RecordFlags { get; set; }

        public IRecordListEntry ActualRecordEntry { get; set; }

    }
}
