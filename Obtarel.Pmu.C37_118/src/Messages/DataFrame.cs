/*
 * Represents one data frame: a source id, a timestamp and an ordered list of data cells, one per
 * PMU, built once through the constructor.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.MathExt;

namespace Obtarel.Pmu.C37_118.Messages
{
    /// <summary>
    ///     Fully describes a C37.118 PMU data frame.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllFields)]
    public class DataFrame : FrameBase
    {
        private readonly List<DataFrameCell> _cells = new List<DataFrameCell>();
        public IList<DataFrameCell> DataCells
        {
            get { return _cells; }
        }

        /// <summary>
        /// The frame type is fixed to DataFrame with protocol version V1_2005, and the given cells
        /// are copied into the internal list in order.
        /// </summary>
        public DataFrame(
            ushort id,
            Timestamp timestamp,
            IEnumerable<DataFrameCell> cells)
            : base(new VersionedFrameType(FrameType.DataFrame, ProtocolVersion.V1_2005), id, timestamp)
        {
            _cells.AddRange(cells);
        }

        public override string ToString()
        {
            // For example, source 7 with two cells gives
            // "DataFrame[id:7,timestamp:…,cellCount:2]".
            return "DataFrame[id:{0},timestamp:{1},cellCount:{2}]"
                .FormatWith(SourceId, Timestamp.ToString(), DataCells.Count);
        }
    }
}
