/*
 * Read-only profiler statistics for one named section: call count plus average, minimum and
 * maximum times, which DiagnosticDumper logs in microseconds.
 */
namespace Obtarel.Pmu.Concentrator.Diagnostics.Messages
{
    internal class ProfilerDump
    {
        private readonly string _name;
        private readonly uint _count;
        private readonly float _average;
        private readonly float _min;
        private readonly float _max;

        public string Name { get { return _name; } }
        public uint Count { get { return _count; } }
        public float Average { get { return _average; } }
        public float Min { get { return _min; } }
        public float Max { get { return _max; } }

        /// <summary>
        /// The constructor takes the average before min and max, so callers must pass the values in
        /// that order.
        /// </summary>
        public ProfilerDump(string name, uint count, float avg, float min, float max)
        {
            _name = name;
            _count = count;
            _average = avg;
            _min = min;
            _max = max;
        }
    }
}
