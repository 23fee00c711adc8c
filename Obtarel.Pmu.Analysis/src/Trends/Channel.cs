/*
 * Holds a named series of points together with its X and Y axis descriptions, aggregate info and
 * channel metadata. The constructors copy the given points into a private list. Points exposes
 * that list through an indexable wrapper, and AddPoint appends to it.
 */
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.MathExt;

namespace Obtarel.Pmu.Analysis.Trends
{
    public class Channel : IChannel
    {
        /// <summary>
        /// Aggregate info and both axes are created with the channel and can only be changed in
        /// place; the properties have no setters.
        /// </summary>
        readonly AggrInfo _aggr = new AggrInfo();
        readonly Axis _xaxis = new Axis();
        readonly Axis _yaxis = new Axis();

        public string Name { get; set; }
        public string Id { get; set; }
        public string FillTo { get; set; }
        public GraphChannelInfo Info { get; set; }
        public AggrInfo Aggr { get { return _aggr; } }
        public Axis XAxis { get { return _xaxis; } }
        public Axis YAxis { get { return _yaxis; } }
        private readonly List<Point> _points;
        private readonly IIndexable<Point> _indexableWrapper;


        public Channel(string name, string info, IEnumerable<Point> points)
        {
            Name = name;
            // The second constructor argument is stored in Id, not in the Info property.
            Id = info;
            // The incoming sequence is copied, so later changes to the caller's collection do not
            // reach this channel.
            _points = new List<Point>(points);
            // The wrapper is built once over the private list and is what Points returns.
            _indexableWrapper = _points.AsIndexable();
            // Y values default to 4 decimals and X values to 0.
            YAxis.Decimals = 4;
            XAxis.Decimals = 0;
        }

        public Channel(string name, IEnumerable<Point> points) : this(name, "", points)
        {

        }

        public Channel(string name) : this(name, "", new List<Point>())
        {

        }

        public void AddPoint(Point p)
        {
            _points.Add(p);
        }

        public IIndexable<Point> Points
        {
            get { return _indexableWrapper; }
        }
    }
}
