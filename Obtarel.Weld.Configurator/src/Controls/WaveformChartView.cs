/*
 * Shows each series of a waveform record as its own stacked chart pane with a shared, zoomable
 * time axis. The constructor walks the series in order and gives series i pane i, its own title,
 * its own colour and a curve built from its samples. The point-value handler depends on that
 * one-to-one order: it maps a hovered pane back to its series to build the tooltip.
 * SeriesPointList turns a sample array into points, with the sample index as X and missing samples
 * as double.MaxValue.
 */
using Obtarel.Collections;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Obtarel.Weld.Entities;
using ZedGraph;

namespace Obtarel.Weld.Configurator.Controls
{
    public partial class WaveformChartView : UserControl
    {
        private readonly IWaveformRecord _record;
        private readonly ISeries[] _series;
        private readonly WaveformProperties _wfProps;

        public WaveformChartView()
        {
            InitializeComponent();
        }

        public WaveformChartView(IWaveformRecord record) : this()
        {
            _record = record;
            _series = record.Series;
            _wfProps = record.WfProperties;

            var series = _series;
            var header = record.Header;

            // One Localization serves the whole build, both for pane titles and for axis titles.
            var l = new Localization();
            // The palette is picked by series index, so series i always gets the i-th colour.
            var defaultColorCollection = new[] { "#3366cc", "#cd5c5c", "#739100", "#48d1cc", "#092c99", "#8b0000", "#295a11", "#008080", "#ff69b4", "#c71585", "#ff8c00", "#40b040" }
                                .Select(ColorTranslator.FromHtml)
                                .ToArray();

            ApplyGraphSettings(zedGraph);
            for (int i = 0; i < series.Length; ++i)
            {
                var s = series[i];
                var quantity = l.GetQuantity(s.ChannelInfo.Channel.Quantity);

                // Pane 0 is the control's built-in GraphPane. Later series each add one new pane,
                // so PaneList[i] always belongs to series i.
                var pane = zedGraph.GraphPane;
                while (zedGraph.MasterPane.PaneList.Count <= i)
                {
                    pane = new GraphPane();
                    zedGraph.MasterPane.PaneList.Add(pane);
                }
                // ApplyPaneSettings clears the pane's curves and sets a generic X title. The next
                // line must come after it, or the start-time title would be overwritten.
                ApplyPaneSettings(pane, GetTitleFor(_wfProps, quantity, s.ChannelInfo.Channel));
                pane.XAxis.Title.Text = "Start time {0:dd-MMM-yy HH:mm:ss} + Offset (ms)".FormatWith(header.StartTime);
                var yAxis = pane.YAxis;
                yAxis.Title.Text = quantity;
                yAxis.Title.FontSpec = _fontSpec;
                yAxis.Scale.FontSpec = _fontSpec;
                yAxis.Scale.MaxAuto = true;
                yAxis.Scale.MinAuto = true;
                yAxis.Scale.MajorStepAuto = true;
                yAxis.Scale.MinorStepAuto = true;
                yAxis.MajorGrid.IsVisible = true;

                // Missing samples come through as double.MaxValue rather than being dropped, so
                // values stays the same length as times.
                var values = GetPoints(s.Samples)
                                .GetPoints().Select(p => p.Y).ToArray();
                // Samples are placed 0.01 ms apart from 0.01 on. For example, 250 samples give
                // times 0.01 to 2.50 ms.
                var times = Enumerable.Range(1, s.Samples.Length)
                                .Select(p => p / 100.0)
                                .ToArray();

                var myCurve = new LineItem(quantity, times, values, defaultColorCollection[i], SymbolType.None, 1f)
                {
                    YAxisIndex = i
                };
                    
                pane.CurveList.Add(myCurve);

                // Rescales the axes to the new curve. The X range set below comes after it, so it
                // is not replaced by the automatic range.
                pane.AxisChange();

                var maxTime = times.Last();
                var xAxis = pane.XAxis;
                xAxis.Scale.Min = 0;
                // Rounds half a millisecond past the last time. Math.Round rounds halves to even,
                // so a last time of 2.5 gives 3, 2.0 gives 2, and 3.0 gives 4.
                xAxis.Scale.Max = Math.Round(maxTime + 0.5, 0);
            }

            // Call this method whenever you modify the MasterPane, GraphPane or any axis settings
            // in order to refigure the axis scaling, etc
            using (var g = zedGraph.CreateGraphics())
            {
                // Lays out all panes at once after the loop has filled them. The Graphics object
                // is disposed as soon as the layout is done.
                zedGraph.MasterPane.SetLayout(g, PaneLayout.SingleColumn);
            }
            zedGraph.Invalidate();
        }

        /// <summary>
        /// Voltage and current panes get the pulse parameters in their title; any other quantity
        /// gets just its name.
        /// </summary>
        private string GetTitleFor(WaveformProperties props, string quantity, IChannel channel)
        {
            switch (channel.Quantity)
            {
                case QuantityType.Voltage:
                    // Only placeholders 0 to 2 are used, so the trailing props argument never
                    // appears in the text.
                    return "{0} [Peak_U = {1:0.0}V, Base_U = {2:0.0}V]".FormatWith(quantity, props.PeakU, props.BaseU, props);

                case QuantityType.Current:
                    // Placeholder numbers follow argument order, not text order. Peak_time is {3}
                    // (PeakMs) and Base_I is {2} (BaseI).
                    return "{0} [Peak_I = {1:0.0}A, Peak_time = {3:0.000}ms, Base_I = {2:0.0}A, Base_time = {4:0.000}ms, Freq = {5}Hz, Trig_I = {6:0.0}A]".FormatWith(quantity, props.PeakI, props.BaseI, props.PeakMs, props.BaseMs, props.Freq, props.Trig_I);
            }
            return quantity;
        }

        /// <summary>
        /// Called once from the constructor, so the tooltip handler is attached only once.
        /// </summary>
        private void ApplyGraphSettings(ZedGraphControl zedGraph)
        {
            zedGraph.IsShowHScrollBar = true;
            zedGraph.IsAutoScrollRange = true;
            zedGraph.IsEnableHPan = true;
            zedGraph.IsEnableHZoom = true;
            zedGraph.IsEnableVPan = true;
            zedGraph.IsEnableVZoom = true;
            zedGraph.IsAntiAlias = true;
            zedGraph.IsShowPointValues = true;
            zedGraph.PointValueEvent += (s, p, c, i) => ZedGraph_PointValueEvent(s, p, c, i).Item2;
        }

        private Tuple<string, string> ZedGraph_PointValueEvent(ZedGraphControl sender, GraphPane pane, CurveItem curve, int iPt)
        {
            // Get the PointPair that is under the mouse
            PointPair pt = curve[iPt];

            // get the number of the graphpane that has been clicked
            var paneIndex = sender.MasterPane.PaneList.IndexOf(pane);
            // The pane's position in PaneList is its series index, because the constructor built
            // one pane per series in order.
            var channelMetaData = _record.Series[paneIndex].ChannelInfo;

            var localization = new Localization();
            var quantityType = channelMetaData.Channel.Quantity;
            var tooltipMessage = "Value: {0:0.00} {1}\r\nTime: {2:dd.MM.yyyy HH:mm:ss.fffff}\r\nOffset: +{3:0.00} ms"
                        .FormatWith(
                            pt.Y,
                            localization.GetUnitForQuantity(quantityType),
                            _record.Header.StartTime.AddTicks((long) (pt.X*10000)), // 1ms = 10,000 ticks
                            pt.X);

            return Tuple.Create(localization.GetQuantity(quantityType), tooltipMessage);
        }

        private SeriesPointList GetPoints(IIndexable<double?> indexable)
        {
            return new SeriesPointList(indexable);
        }

        private static void ApplyPaneSettings(GraphPane pane, string title)
        {
            pane.CurveList.Clear();
            // Turns off scaling so fonts and line widths keep their set size when the control is
            // resized.
            pane.IsFontsScaled = false;
            pane.IsPenWidthScaled = false;
            pane.Margin.All = 3;

            // This is the shared static instance, not a copy. Hiding its border here affects every
            // pane and axis that uses _fontSpec.
            var fontSpec = _fontSpec;
            fontSpec.Border.IsVisible = false;
            pane.Legend.FontSpec = fontSpec;
                
            pane.TitleGap = 0.1f;
            pane.Title.Text = title;
            pane.Title.FontSpec = fontSpec;

            pane.XAxis.Title.Text = Properties.Resources.Time;
            pane.XAxis.Title.FontSpec = fontSpec;
            pane.XAxis.AxisGap = 0;
            pane.XAxis.Scale.FontSpec = fontSpec;
            pane.XAxis.Scale.Format = "0.0";
            pane.XAxis.MajorGrid.IsVisible = true;

            foreach (var yAxis in pane.YAxisList)
            {
                yAxis.Title.FontSpec = fontSpec;
                yAxis.Scale.FontSpec = fontSpec;
                yAxis.Scale.MaxAuto = true;
                yAxis.Scale.MinAuto = true;
            }

            // Fill the chart background with white
            pane.Chart.Fill = new Fill(Color.White);
        }
    }


    /// <summary>
    /// Adapts nullable samples to ZedGraph's point list. X is the sample index, not a time.
    /// </summary>
    class SeriesPointList : IPointList, ICloneable
    {
        private readonly IIndexable<double?> _samples;
        public SeriesPointList(IIndexable<double?> samples)
        {
            _samples = samples;
        }

        public PointPair this[int index]
        {
            get {
                var v = _samples[index];
                var x = (double) index;
                // A null sample becomes double.MaxValue, so every index still yields a point.
                var y = v.HasValue ? v.Value : double.MaxValue;
                return new PointPair(x, y);
            }
        }

        /// <summary>
        /// Yields points lazily, from index 0 up to Length - 1.
        /// </summary>
        public IEnumerable<PointPair> GetPoints()
        {
            for (var i = 0; i < _samples.Length; i++)
                yield return this[i];
        }

        public int Count
        {
            get { return _samples.Length; }
        }

        /// <summary>
        /// The clone wraps the same sample source rather than copying it.
        /// </summary>
        public object Clone()
        {
            return new SeriesPointList(_samples);
        }
    }
}
