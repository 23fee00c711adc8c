/*
 * Times named runs and keeps, for each name, the total elapsed time of all its runs. Execute and
 * GetValue time a delegate. Start and Stop time the code between two calls through a stopwatch
 * kept under the name. Every finished timing goes through SaveResult, which adds it to the stored
 * total.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using log4net;
using Obtarel.Extensions;

namespace Obtarel.Diagnostics {
    public class SimpleBenchmark
    {
        private readonly ConcurrentDictionary<string, BenchmarkResults> _results = new ConcurrentDictionary<string, BenchmarkResults>();
        private readonly ConcurrentDictionary<string, Stopwatch> _runningBenchmarks = new ConcurrentDictionary<string, Stopwatch>();

        public class BenchmarkResults
        {
            private readonly TimeSpan _executionTime;
            private readonly string _name;
            public TimeSpan ExecutionTime => _executionTime;
            public string Name => _name;

            public BenchmarkResults(string name, TimeSpan executionTime)
            {
                _name = name;
                _executionTime = executionTime;
            }
        }
        
        /// <summary>
        /// Results are replaced, not changed: an existing 2 s total plus a new 3 s run stores and
        /// returns a new 5 s result.
        /// </summary>
        private BenchmarkResults SaveResult(string name, TimeSpan elapsed)
        {
            return _results.AddOrUpdate(name,
                new BenchmarkResults(name, elapsed),
                (key, existing) => new BenchmarkResults(name, elapsed + existing.ExecutionTime));
        }

        public void Execute(string name, Action action)
        {
            var sw = Stopwatch.StartNew();
            // An exception from the action propagates before SaveResult runs, so failed runs are
            // not added.
            action();
            SaveResult(name, sw.Elapsed);

        }
        public TResult GetValue<TResult>(string name, Func<TResult> func)
        {
            var dt = TimeProvider.UtcNow;

            var sw = Stopwatch.StartNew();
            TResult result = func();
            SaveResult(name, sw.Elapsed);

            return result;
        }
        public void Start(string name)
        {
            // Starting a name that is already running replaces its stopwatch and drops the earlier
            // start.
            _runningBenchmarks[name] = Stopwatch.StartNew();
        }

        public BenchmarkResults Stop(string name)
        {
            var sw = _runningBenchmarks.GetOrDefault(name);
            
            if (sw == null) 
            {
                // An unknown name returns an empty-named zero result and records nothing.
                return new BenchmarkResults("", TimeSpan.FromSeconds(0));
            }

            sw.Stop();
            _runningBenchmarks.TryRemove(name);

            return SaveResult(name, sw.Elapsed);
        }

        public IEnumerable<BenchmarkResults> GetResults()
        {
            // ToList returns a copy, so later saves do not affect the caller's enumeration.
            return _results.Values.ToList();
        }

        public void DumpResults(ILog Log)
        {
            
            var sb = new System.Text.StringBuilder("Benchmark results:");
            sb.AppendLine();
            // The order follows the dictionary's enumeration, which is not sorted by name.
            foreach (var kvp in GetResults())
            {
                sb.Append(kvp.Name);
                sb.Append(": ");
                sb.Append(kvp.ExecutionTime.ToDurationString(true));
                sb.AppendLine();
            }

            Log.Info(sb.ToString());
        }
    }
}
