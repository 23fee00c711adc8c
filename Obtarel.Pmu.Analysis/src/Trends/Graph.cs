/*
 * Holds a named graph with optional X and Y axis ranges, axis names, a hidden flag and a list of
 * channels. Every shorter constructor delegates to the four-argument one, passing null for missing
 * ranges and an empty list for missing channels. Callers must therefore expect null ranges.
 */
using System;
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Analysis.Trends
{
    public class Graph : IGraph
    {
        private readonly List<IChannel> _channels;

        public Graph(string name, Range<double> xrange, Range<double>  yrange, IEnumerable<IChannel> channels)
        {
            Name = name;
            XAxisRange = xrange;
            YAxisRange = yrange;
            // The channels are copied into a private list, so later changes to the caller's
            // sequence do not affect the graph.
            _channels = new List<IChannel>(channels);
        }

        public Graph(string name, Range<double> range) : this(name, range, null, new List<IChannel>())
        {

        }

        public Graph(string name) : this(name, null, null, new List<IChannel>())
        {

        }

        public Graph(string name, IEnumerable<IChannel> channels) : this(name, null, null, channels)
        {

        }

        public string Name { get; private set; }
        public Range<double> XAxisRange { get; set; }
        public Range<double> YAxisRange { get; set; }

        public string XAxisName { get; set; }
        public string YAxisName { get; set; }

        public IEnumerable<IChannel> Channels
        {
            get { return _channels; }
        }

        public bool Hidden { get; set; }

        public override string ToString()
        {
            // Channels are joined with ", " using each channel's own string form.
            return "Graph '{0}' (channels: {1})".FormatWith(Name, _channels.StringJoin(", "));
        }
    }
}
