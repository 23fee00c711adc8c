using System.Collections.Generic;
using Obtarel.Pmu.Analysis.ChannelGetters;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.DataAnalysis
{
    /// <summary>
    /// This class implements a mutable queue of computed values
    /// </summary>
    public class MutableValueStream : IValueStream
    {
        /// <summary>
        /// The underlying storage
        /// </summary>
        private readonly List<ValueDefinition> _channelDefs = new List<ValueDefinition>();
        
        /// <summary>
        /// The underlying analog value storage
        /// </summary>
        private readonly List<NullableDouble> _values = new List<NullableDouble>();

        /// <summary>
        /// Gets the timestamp.
        /// </summary>
        /// <value>
        /// The timestamp.
        /// </value>
        public long Timestamp { get; set; }

        /// <summary>
        /// Channel description list
        /// For optimization purpose only
        /// </summary>
        public List<ValueDefinition> ChannelDefsList { get { return _channelDefs; } }

        /// <summary>
        /// Gets analog channel descriptions
        /// </summary>
        public IReadOnlyList<ValueDefinition> ChannelDefinitions { get { return _channelDefs; } }

        /// <summary>
        /// Gets analog values.
        /// For optimization purpose only
        /// </summary>
        public List<NullableDouble> ValuesList { get { return _values; } }

        /// <summary>
        /// Gets analog values.
        /// </summary>
        public IReadOnlyList<NullableDouble> Values { get { return _values; } }
    }
}
