/*
 * Times named steps per thread and totals them across all threads. Each thread gets its own
 * Profiler through a ThreadLocal. Step creates a ProfilerStep whose parent is that thread's
 * current step, makes it current and starts its stopwatch. Disposing the step stops the stopwatch,
 * adds the elapsed time to a static ProfilerData keyed by the step's hierarchy key, and makes the
 * step's parent current again, so steps must be disposed innermost first. GetResults reads the
 * shared totals and ClearAllResults empties them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using log4net;
using Obtarel.Extensions;
using Obtarel.Threading;

namespace Obtarel.Diagnostics {
    /// <summary>
    /// Profiling helper class.
    /// Profiler may be used as a Disposable object. In this way level of measured step will be increased, along with the
    /// recorded time. In this way steps tree may be recorded.
    /// </summary>
    public class Profiler {
        private readonly int _managedThreadId;
        private static readonly ILog Log = LogManager.GetLogger( typeof( Profiler ) );

        private static readonly ConcurrentDictionary<string, ILog> _loggers =
            new ConcurrentDictionary<string, ILog>();

        /// <summary>
        /// Holds the totals for every step key from every thread; entries stay until
        /// ClearAllResults.
        /// </summary>
        private static readonly ConcurrentDictionary<StepHierarchyInfo, ProfilerData> _measurements =
            new ConcurrentDictionary<StepHierarchyInfo, ProfilerData>();

        private static readonly Func<IStopwatch> _defaultStopwatchProvider = () => new DefaultStopwatch();

        /// <summary>
        /// Each thread lazily gets its own Profiler, so the chain of current steps is kept per
        /// thread.
        /// </summary>
        private static ThreadLocal<Profiler> _rootProfiler = new ThreadLocal<Profiler>( () => new Profiler() );

        private Func<IStopwatch> _stopwatchProvider = () => new DefaultStopwatch();
        private ProfilerStep _currentStep;
        
        public static Func<IStopwatch> DefaultStopwatchProvider => _defaultStopwatchProvider;
        public Func<IStopwatch> StopwatchProvider => _stopwatchProvider;

        public static List<ProfilerResults> GetResults() {
            using ( new DebugStopwatch( Log, "Profiler.GetResults" ) ) {
                // Each entry's count, total, min and max are read one by one, so an entry being
                // updated at that moment can give values from different updates.
                return _measurements
                    .Select(
                        kvp =>
                            new ProfilerResults( kvp.Key, kvp.Value.TotalCount, kvp.Value.TotalTime, kvp.Value.MinTime,
                                                 kvp.Value.MaxTime ) )
                    .ToList();
            }
        }

        public static void ClearAllResults() {
            using ( new DebugStopwatch( Log, "Clearing results" ) ) {
                // Steps still open when this runs record into a freshly created entry when they
                // are disposed, because GetProfilerData adds missing keys.
                _measurements.Clear();
            }
        }

        private Profiler() {
            _managedThreadId = Thread.CurrentThread.ManagedThreadId;
            _currentStep = null;
        }

        public static Profiler Current => _rootProfiler.Value;

        public static IProfiler GetProfiler(string className)
        {
            // A new NamedProfiler holds only the class name; its steps still go to the calling
            // thread's Current profiler.
            return new NamedProfiler(className);
        }

        public static IProfiler GetProfiler(Type type)
        {
            return new NamedProfiler(type.FullName);
        }

        public static IDisposable Step(string name, string className = "Obtarel.Diagnostics.Profiler")
        {
            return Current.OnSubstepStarted(name, className);
        }
        
        private IDisposable OnSubstepStarted(string name, string className = "Obtarel.Diagnostics.Profiler")
        {
            GetLogger(className).Debug("Profiling started for: ", name);
            // The previous current step becomes the parent. The stopwatch starts inside the
            // constructor, so the debug logging above is not timed.
            _currentStep = new ProfilerStep( this, _currentStep, name, className );
            return _currentStep;
        }

        private void OnSubstepDisposed(ProfilerStep step, ProfilerStep parentStep, TimeSpan elapsed) {
            GetProfilerData( step.Key ).Update( elapsed );
            // The parent is restored from the value captured when this step started, not from the
            // current chain. Disposing an outer step before its inner ones therefore makes the
            // outer step's parent current, and later steps attach there.
            _currentStep = parentStep;
            var logger = GetLogger( step.ClassName );
            if (logger.IsDebugEnabled) {
                logger.Debug( "Profiling finished for: ", step.Name, ", duration: ", elapsed.ToDurationString( true ) );
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static ProfilerData GetProfilerData( StepHierarchyInfo key ) {
            // TryGetValue is a lock-free read for the common case of an existing key. GetOrAdd may
            // run the factory more than once under a race, but only one ProfilerData is stored and
            // returned to all callers.
            if ( !_measurements.TryGetValue( key, out var state ) ) {
                state = _measurements.GetOrAdd(
                    key,
                    k => new ProfilerData( k )
                );
            }

            return state;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static ILog GetLogger( string className ) {
            // Passing LogManager.GetLogger as a method group creates a new delegate on each
            // GetOrAdd call, which the TryGetValue path avoids for known names.
            if (!_loggers.TryGetValue( className, out var state)) {
                state = _loggers.GetOrAdd(
                    className,
                    LogManager.GetLogger
                );
            }

            return state;
        }

        /// <summary>
        /// All fields are longs updated through Interlocked, so threads timing the same step can
        /// record into one instance at once.
        /// </summary>
        class ProfilerData {
            private readonly StepHierarchyInfo _step;

            public ProfilerData( StepHierarchyInfo step ) {
                _step = step;
            }

            public TimeSpan TotalTime => TimeSpan.FromTicks( Interlocked.Read( ref _totalTime ) );
            public TimeSpan MaxTime => TimeSpan.FromTicks( Interlocked.Read( ref _maxTime ) );
            public TimeSpan MinTime => TimeSpan.FromTicks( Interlocked.Read( ref _minTime ) );

            public long TotalCount => Interlocked.Read( ref _totalCount );

            long _totalTime;
            long _maxTime;
            /// <summary>
            /// Any shorter span replaces this ten-day start value. An entry read before its first
            /// Update shows a count of 0 and this minimum.
            /// </summary>
            long _minTime = TimeSpan.FromDays( 10 ).Ticks; //initial value is 10 days
            long _totalCount;

            public void Update( TimeSpan span ) {
                Interlocked.Increment( ref _totalCount );
                Interlocked.Add( ref _totalTime, span.Ticks );
                if ( _maxTime.ExchangeIfGreaterThan( span.Ticks ) == span.Ticks &&
                     span.Ticks > 0.1.Seconds().Ticks ) {
                    Log.Info( _step, " - new maximum value recorded: ", span.ToDurationString( true ) );
                }

                _minTime.ExchangeIfLowerThan( span.Ticks );
            }
        }

        internal class ProfilerStep : IDisposable {
            private readonly IStopwatch _sw;
            private readonly Profiler _parentProfiler;
            private readonly ProfilerStep _parentStep;

            private readonly string _className;
            private readonly string _name;
            private readonly StepHierarchyInfo _key;

            public Profiler ParentProfiler => _parentProfiler;
            public ProfilerStep ParentStep => _parentStep;
            public string ClassName => _className;
            public string Name => _name;
            public StepHierarchyInfo Key => _key;

            public ProfilerStep( Profiler parentProfiler, ProfilerStep parentStep, string name, string className ) {
                _parentProfiler = parentProfiler;
                _parentStep = parentStep;
                _name = name;
                _className = className;
                var nameWithClass = name;
                // The class prefix is added for root steps and when the class differs from the
                // parent's. Step Load of class A under a step of class A is keyed as Load, but
                // under a step of class B it is keyed as [A].Load.
                if ( parentStep == null || parentStep.ClassName != className ) {
                    nameWithClass = "[" + className + "]." + nameWithClass;
                }

                _key = new StepHierarchyInfo( nameWithClass, parentStep );
                // The stopwatch is obtained and started last, so building the key is not part of
                // the measured time.
                _sw = parentProfiler.StopwatchProvider();
                _sw.Start();
            }

            public void Dispose() {
                Dispose( true );
            }

            private void Dispose( bool managed ) {
                if ( !managed ) {
                    return;
                }

                // Stopping before the callback keeps the recording and logging out of the measured
                // time.
                _sw.Stop();
                _parentProfiler.OnSubstepDisposed( this, _parentStep, _sw.Elapsed );
            }
        }

        public class NamedProfiler : IProfiler
        {
            private readonly string _className;

            public NamedProfiler(string className)
            {
                _className = className;
            }

            /// <summary>
            /// CallerMemberName fills in the calling method's name when no step name is given.
            /// </summary>
            public IDisposable Step([CallerMemberName] string step = "")
            {
                return Profiler.Current.OnSubstepStarted(step, _className);
            }

            public T ProfiledGet<T>(string name, Func<T> func)
            {
                // The using block disposes the step even when func throws, so failing calls are
                // timed and recorded too.
                using (Step(name))
                {
                    return func();
                }
            }

            public void ProfiledDo(string name, Action action)
            {
                using (Step(name))
                {
                    action();
                }
            }
        }
    }

    public class ProfilerResults {
        private readonly StepHierarchyInfo _stepName;
        private readonly long _totalCount;
        private readonly TimeSpan _totalTime;
        private readonly TimeSpan _minTime;
        private readonly TimeSpan _maxTime;

        public StepHierarchyInfo StepName => _stepName;
        public long TotalCount => _totalCount;
        public TimeSpan TotalTime => _totalTime;
        public TimeSpan Min => _minTime;

        public TimeSpan Max => _maxTime;

        /// <summary>
        /// The avg argument receives the total time, because GetResults passes TotalTime; ToString
        /// works out the average.
        /// </summary>
        public ProfilerResults( StepHierarchyInfo key, long count, TimeSpan avg, TimeSpan min, TimeSpan max ) {
            _stepName = key;
            _totalCount = count;
            _totalTime = avg;
            _minTime = min;
            _maxTime = max;
        }

        public override string ToString() {
            // AVG is the total divided by the count, so a 30 ms total over 3 calls shows 10.0 ms.
            // With a count of zero the double division gives NaN or infinity instead of throwing.
            return
                "{0}: {1:0.0}ms MIN / {2:0.0}ms AVG / {3:0.0}ms MAX / (Total {4:0.0}ms/{5}calls)".FormatWith( _stepName,
                                                                                                         _minTime.TotalMilliseconds,
                                                                                                         (_totalTime
                                                                                                          .TotalMilliseconds
                                                                                                          / _totalCount),
                                                                                                         _maxTime.TotalMilliseconds,
                                                                                                         _totalTime
                                                                                                             .TotalMilliseconds,
                                                                                                         _totalCount );
        }
    }
}
