/*
 * Keeps running size figures for one message type. Each Update call takes one message length in
 * bytes and refreshes the minimum, maximum, a filtered average, the byte and message totals, and
 * two rate calculators. ToString converts the sizes to kilobytes for a one-line summary.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using log4net;
using ProtoBuf;
using ProtoBuf.Meta;
using Obtarel.Connections.Ports;
using Obtarel.Diagnostics;
using Obtarel.Collections;
using Obtarel.MathExt.Filters;
using Obtarel.Parsing;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Remoting.Parsers;
using
    Obtarel.Threading;

namespace Obtarel.Pmu.Remoting.Dispatch
{
    public class MessageDispatchStatistics
    {
        private readonly Type _type;

        public MessageDispatchStatistics(Type t)
        {
            _type = t;
        }

        public Type Type
        {
            get { return _type; }
        }

        /// <summary>
        /// Min and Max are NaN until the first Update, so ToString prints NaN for them before any
        /// message is counted.
        /// </summary>
        private double _min = Double.NaN;
        private double _max = Double.NaN;
        private readonly PT1Filter _avgFilter = new PT1Filter(3);
        private readonly SpeedCalculator _dataRateCalc = new SpeedCalculator(1, 1);
        private readonly SpeedCalculator _msgRateCalc = new SpeedCalculator(1, 1);
        private long _total;
        private long _totalCount;

        public double Min
        {
            get { return _min; }
        }

        public double Max
        {
            get { return _max; }
        }

        public double Avg
        {
            // While the filter value is NaN, Avg is reported as 0.
            get { return _avgFilter.Value.CoalesceNaN(0); }
        }

        public long TotalBytes
        {
            get { return _total; }
        }

        public long TotalCount
        {
            get { return _totalCount; }
        }

        /// <summary>
        /// Example: after Update(100) and then Update(300), Min is 100, Max is 300, TotalBytes is
        /// 400 and TotalCount is 2.
        /// </summary>
        public void Update(int length)
        {
            if (Double.IsNaN(_min) || _min > length)
                _min = length;

            if (Double.IsNaN(_max) || _max < length)
                _max = length;

            _avgFilter.Process(length, 1);

            _total += length;
            // The rate calculator receives the cumulative total in kilobytes, so Speed is already
            // in kB. ToString therefore does not divide it again.
            _dataRateCalc.UpdateProgress(_total / 1024.0);

            _totalCount++;
            // The cumulative message count is fed here, so ItemsPerSecond comes from the growth of
            // the count.
            _msgRateCalc.UpdateProgress(_totalCount);
        }

        public double Speed { get { return _dataRateCalc.UpdateSpeed; } }

        public double ItemsPerSecond { get { return _msgRateCalc.UpdateSpeed; } }

        public override string ToString()
        {
            // The format uses the invariant culture, so the decimal separator does not depend on
            // the machine's locale.
            return "{0}: Min: {1:0.0} kB, Avg: {2:0.0} kB, Max: {3:0.0} kB, Total: {4:#,##0.0} kB ({5:0.0} msg/s, {6:0.0} kB/s)"
                .FormatWith(CultureInfo.InvariantCulture, Type.Name, Min / 1024.0, Avg / 1024.0, Max / 1024.0, TotalBytes / 1024.0, ItemsPerSecond, Speed);
        }
    }
}
