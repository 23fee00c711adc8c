/*
 * Detects and describes faults on a power line from time-aligned phasor samples of the PMUs at its
 * two ends. CreatePair groups measurements by timestamp into DataItem pairs. Process takes each
 * finished pair, keeps it in a rolling queue, classifies it with quadrilateral criteria and, when
 * both ends are present, differential criteria, and opens or extends an event while pairs keep
 * triggering. When a non-triggered pair follows, AnalyzeAndFinishEvent picks the dominant fault
 * type in the event window, chooses one representative sample and estimates the fault distance
 * with one-side or two-side methods. Every call shares one DetectorState, so measurements must
 * arrive in timestamp order, and Finalize or FindEvents must close the last pair and the last
 * event.
 */
using log4net;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.MathExt;
using Obtarel.Pmu.Analysis.Differential;
using Obtarel.Pmu.Analysis.Distance.OneSideMethods;
using Obtarel.Pmu.Analysis.Distance.TwoSideMethods;
using Obtarel.Pmu.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Pmu.Analysis.Distance
{
    /// <summary>
    /// Each instance tracks one line. Its DetectorState is built once in the constructor and
    /// carries the queue, the pair being assembled and the open event from one call to the next.
    /// </summary>
    public class DistanceEventDetector
    {
        private readonly DistanceProtectionCalculator _calc;
        private readonly C37powerLine _line;
        private readonly DetectorState _state;

        public DistanceEventDetector(C37powerLine line, DistanceProtectionCalculator calc)
        {
            _calc = calc;
            _line = line;
            // InitState reads _line and _calc, so both fields must be assigned before this call.
            _state = InitState();
        }

        public IEnumerable<DistanceEvent> Process(DataItem pair)
        {
            // The queue holds the latest QueueSamplesToKeep pairs, newest last. This is the span
            // searched later for prefault values and for the samples of a finished event.
            _state.Queue.Enqueue(pair);
            while (_state.Queue.Count > _state.QueueSamplesToKeep)
                _state.Queue.Dequeue();

            // Pairs before the 50th are still queued, but they get no results and can neither
            // start nor end an event.
            if (_state.Queue.Count < 50)
                yield break;

            // The range check passes if either side's Ud magnitude lies in the range. Once it
            // passes, every side that is present is analysed, even a side whose own voltage is
            // outside the range.
            var inRange = (pair.Left != null && _state.ThresholdRange.Contains(pair.Left.Ud.Abs)) ||
                          (pair.Right != null && _state.ThresholdRange.Contains(pair.Right.Ud.Abs));

            if (pair.Left != null && inRange)
            {
                pair.LeftResults = new AnalysisResults();

                // The prefault value comes from history already in the queue, so it can be null
                // when no earlier sample qualifies.
                pair.LeftResults.Prefault = GetPrefault(_state.Queue, q => q.Left, _state.UNom);
                pair.LeftResults.Snapshot = new FaultSnapshot(pair.Timestamp, pair.Left, pair.LeftResults.Prefault);

                pair.LeftResults.UifFault = _calc.GetFaultTypeUsingQuadrilateral(pair.LeftResults.Snapshot);
                if (pair.LeftResults.UifFault.Type != DistanceFaultType.None)
                    Log.Debug($"{pair.Timestamp.AsDTString()} Line {_line.Id} PMU#{_state.Pmus[0]} U/I/phi criteria: {pair.LeftResults.UifFault}");
            }

            if (pair.Right != null && inRange)
            {
                pair.RightResults = new AnalysisResults();

                pair.RightResults.Prefault = GetPrefault(_state.Queue, q => q.Right, _state.UNom);
                pair.RightResults.Snapshot = new FaultSnapshot(pair.Timestamp, pair.Right, pair.RightResults.Prefault);

                pair.RightResults.UifFault = _calc.GetFaultTypeUsingQuadrilateral(pair.RightResults.Snapshot);
                if (pair.RightResults.UifFault.Type != DistanceFaultType.None)
                    Log.Debug($"{pair.Timestamp.AsDTString()} Line {_line.Id} PMU#{_state.Pmus[1]} U/I/phi criteria: {pair.RightResults.UifFault}");
            }

            // Differential criteria need both snapshots, so only in-range pairs with both sides
            // present get a DiffFault.
            if (pair.LeftResults?.Snapshot != null && pair.RightResults?.Snapshot != null)
            {
                pair.DiffFault = _calc.GetFaultTypeUsingDiff(pair.LeftResults.Snapshot, pair.RightResults.Snapshot);
                if (pair.DiffFault.Type != DistanceFaultType.None)
                    Log.Debug($"{pair.Timestamp.AsDTString()} Line {_line.Id} PMU#{_state.Pmus[0]}-{_state.Pmus[1]} DIFF criteria: {pair.DiffFault}");
            }

            // The differential result has priority. If it found nothing, the left quadrilateral
            // result is used, then the right one.
            pair.BestFault = pair.DiffFault;
            if (pair.BestFault.Type == DistanceFaultType.None)
            {
                if (pair.LeftResults != null && pair.LeftResults.UifFault.Type != DistanceFaultType.None)
                    pair.BestFault = pair.LeftResults.UifFault;
                else if (pair.RightResults != null && pair.RightResults.UifFault.Type != DistanceFaultType.None)
                    pair.BestFault = pair.RightResults.UifFault;
            }

            // Triggered is sticky: a pair already marked as triggered stays triggered even when no
            // criterion fires now.
            pair.Triggered = pair.Triggered || pair.BestFault.Type != DistanceFaultType.None;

            if (pair.Triggered)
            {
                // The first triggered pair opens the event at its own timestamp. Later triggered
                // pairs only stretch Duration up to their timestamp, so triggers at 0, 20 and 40
                // ms give a Duration of 40 ms in ticks.
                if (_state.CurrentActiveEvent == null)
                {
                    _state.CurrentActiveEvent = new DistanceEvent
                    {
                        TimeStarted = pair.Timestamp,
                        TimeDetected = TimeProvider.UtcNow.Ticks,
                        LineId = _line.Id,
                        LeftPmuId = _line.LeftPmuId,
                        RightPmuId = _line.RightPmuId
                    };
                }

                else
                {
                    _state.CurrentActiveEvent.Duration = pair.Timestamp - _state.CurrentActiveEvent.TimeStarted;
                }
            }
            else
            {
                // The first non-triggered pair closes the event. A null event makes
                // AnalyzeAndFinishEvent return false, so this does nothing when no event is open.
                // The event is cleared even when the analysis finds no samples.
                if (AnalyzeAndFinishEvent(_state.Queue, _state.CurrentActiveEvent))
                    yield return _state.CurrentActiveEvent;

                _state.CurrentActiveEvent = null;
            }
        }

        /// <summary>
        /// A pair reaches Process only when a measurement with a new timestamp arrives, so events
        /// come out one timestamp late.
        /// </summary>
        public IEnumerable<DistanceEvent> Process(IPmuMeasurement meas)
        {
            foreach (var pair in CreatePair(meas))
                foreach (var evt in Process(pair))
                    yield return evt;
        }

        /// <summary>
        /// Call this after the last measurement fed through Process(IPmuMeasurement). It pushes the
        /// pair still being assembled through Process, then closes any event left open.
        /// </summary>
        public IEnumerable<DistanceEvent> Finalize()
        {
            if (_state.CurrentPair != null && (_state.CurrentPair.Left != null || _state.CurrentPair.Right != null))
                foreach (var evt in Process(_state.CurrentPair))
                    yield return evt;

            if (_state.CurrentActiveEvent != null && _state.Queue.Count > 0)
            {
                if (AnalyzeAndFinishEvent(_state.Queue, _state.CurrentActiveEvent))
                    yield return _state.CurrentActiveEvent;

                _state.CurrentActiveEvent = null;
            }
        }

        /// <summary>
        /// Batch form: it runs every measurement from getter through the same state, including the
        /// trailing pair, then closes any open event.
        /// </summary>
        public IEnumerable<DistanceEvent> FindEvents(Func<IEnumerable<IPmuMeasurement>> getter)
        {
            foreach (var pair in JoinPmuData(getter()))
                foreach (var evt in Process(pair))
                    yield return evt;

            if (_state.CurrentActiveEvent != null && _state.Queue.Count > 0)
            {
                if (AnalyzeAndFinishEvent(_state.Queue, _state.CurrentActiveEvent))
                    yield return _state.CurrentActiveEvent;

                _state.CurrentActiveEvent = null;
            }
        }

        public DetectorState InitState()
        {
            // UNom is the nominal voltage divided by √3. For example, 400 gives about 230.94, so
            // the threshold range spans about 2.31 to 235.56.
            var state = new DetectorState(_line.EnumeratePmus().ToList())
            {
                UNom = _line.NominalVoltage.ToDoubleMultiplied() / Math.Sqrt(3)
            };

            var max = state.UNom * 1.02;
            var min = state.UNom * 0.01;

            state.ThresholdRange = Range.Create(min, max);

            // The queue covers the longest zone delay at 50 samples per delay unit, plus one, with
            // the delay floored at 1. A delay of 0.3 gives 51 samples and 2.5 gives 126. LINQ Max
            // throws on an empty zone list.
            var maxTimeDelay = _calc.DistSettings.Zones.Max(z => z.TimeDelay);
            if (maxTimeDelay < 1)
                maxTimeDelay = 1;

            state.QueueSamplesToKeep = (int)Math.Ceiling(maxTimeDelay * 50 + 1);

            return state;
        }

        /// <summary>
        /// The trailing pair is emitted after the source ends, because CreatePair releases a pair
        /// only when the next timestamp appears.
        /// </summary>
        private IEnumerable<DataItem> JoinPmuData(IEnumerable<IPmuMeasurement> items)
        {
            foreach (var c in items)
                foreach (var dataItem in CreatePair(c))
                    yield return dataItem;

            if (_state.CurrentPair != null)
                yield return _state.CurrentPair;
        }

        /// <summary>
        /// Yields at most one finished pair per measurement. Pairs are built from consecutive
        /// measurements with equal timestamps. A timestamp that comes back after a different one
        /// starts a separate pair, and a second sample from the same side overwrites the first.
        /// </summary>
        private IEnumerable<DataItem> CreatePair(IPmuMeasurement phasor)
        {
            DataItem computedItem = null;

            // Samples with an invalid timestamp, and samples from a disabled left PMU, are dropped
            // without touching the current pair.
            if (phasor.IsTimestampValid && !(_line.LeftPmuDisabled && phasor.PmuId == _line.LeftPmuId))
            {
                if (_state.CurrentPair == null || _state.CurrentPair.Timestamp != phasor.Timestamp)
                {
                    if (_state.CurrentPair != null)
                        computedItem = _state.CurrentPair;

                    _state.CurrentPair = new DataItem(phasor.Timestamp);
                }

                // Any PMU other than Pmus[0] is treated as the right side. Samples from a disabled
                // left PMU are dropped above.
                if (phasor.PmuId == _state.Pmus[0] && !_line.LeftPmuDisabled)
                    _state.CurrentPair.Left = new DetailedQuantitites(phasor);

                else
                    _state.CurrentPair.Right = new DetailedQuantitites(phasor);
            }

            if (computedItem != null)
                yield return computedItem;
        }

        /// <summary>
        /// Fills in the event's type, phases, fault current, distance and arc impedance from the
        /// queued samples inside its time window. Returns false when there is no event or no queued
        /// sample lies in the window.
        /// </summary>
        private bool AnalyzeAndFinishEvent(IIndexable<DataItem> queue, DistanceEvent distEvent)
        {
            if (distEvent == null)
                return false;

            if (Log.IsDebugEnabled)
                Log.Debug($"Analyzing event at {distEvent.TimeStarted.AsDTString()}, line {distEvent.LineId}, event duration= {distEvent.Duration/TimeSpan.TicksPerMillisecond} ms");

            // An event longer than 1000 ms is reset to span the whole queue, from its first to its
            // last timestamp.
            if (distEvent.Duration > TimeSpan.TicksPerMillisecond * 1000)
            {
                Log.Warn($"Invalid distEvent duration: {distEvent.TimeStarted.AsDTString()}, line {distEvent.LineId}, event duration= {distEvent.Duration/TimeSpan.TicksPerMillisecond} ms");
                distEvent.TimeStarted = queue.First().Timestamp;
                distEvent.Duration = queue.Last().Timestamp - distEvent.TimeStarted;
            }

            // BestFault values are counted per group defined by SameEventComparer, so faults it
            // treats as the same type share one count.
            var faultCounts = new Dictionary<DistanceFault, int>(SameEventComparer.Instance);
            foreach (var fault in queue.Where(data => data.Timestamp >= distEvent.TimeStarted && data.Timestamp <= distEvent.TimeEnded)
                                            .Select(data => data.BestFault))
            {
                var current = faultCounts.GetOrDefault(fault);
                current++;

                faultCounts[fault] = current;
            }

            if (faultCounts.Count == 0)
                return false;

            // The most frequent type wins. A tie, for example 3 against 3, goes to the lower
            // Criteria value.
            var bestFault = (from kvp in faultCounts
                             orderby kvp.Value descending, kvp.Key.Criteria
                             select kvp.Key)
                             .First();

            if (faultCounts.Count > 1 && Log.IsDebugEnabled)
            {
                using (var pooledObj = StringBuilderPool.GetPooledObject(nameof(AnalyzeAndFinishEvent)))
                {
                    var s = pooledObj.Object;
                    s.AppendLine("Multiple event types were detected:");
                    foreach (var kvp in faultCounts)
                        s.AppendLine($" - {kvp.Key} -> {kvp.Value} times");

                    s.AppendLine($"{bestFault} was chosen");

                    Log.Debug(s.ToString());
                }

            }

            // Only samples of the winning type inside the window feed the fault quantities and the
            // choice of representative sample.
            var allSamples = queue.Where(data => data.BestFault.IsEqualTypeAs(bestFault) &&
                                                  data.Timestamp >= distEvent.TimeStarted && data.Timestamp <= distEvent.TimeEnded)
                                  .ToList();

            foreach (var sample in allSamples)
            {
                if (sample.LeftResults != null && sample.LeftResults.Snapshot != null)
                    sample.LeftResults.FaultQuantities = _calc.GetCommonQuantities(sample.LeftResults.Snapshot, bestFault);

                if (sample.RightResults != null && sample.RightResults.Snapshot != null)
                    sample.RightResults.FaultQuantities = _calc.GetCommonQuantities(sample.RightResults.Snapshot, bestFault);
            }

            DataItem analysisDependent = null;

            // FaultCurrent is taken over every winning sample, including the first one, which is
            // skipped below.
            distEvent.FaultCurrent = allSamples.Max(s => Math.Max(s.GetLeftFaultCurrent(), s.GetRightFaultCurrent()));

            if (allSamples.Count == 1)
            {
                analysisDependent = allSamples.First();
                if (Log.IsDebugEnabled)
                    Log.Debug("Only had one sample at " + analysisDependent);
            }
            else
            {
                var processSamples = ((IEnumerable<DataItem>)allSamples);
                // With three or more samples the first is skipped, so 4 samples leave the last 3
                // to compete. With exactly 2 samples, both compete.
                if (allSamples.Count > 2)
                {
                    Log.Debug("Skipping first sample: " + allSamples[0]);
                    processSamples = processSamples.Skip(1);
                }

                if (bestFault.Criteria == DistanceEventCriteria.Diff)
                {
                    analysisDependent = processSamples.MaxBy(s => s.GetDiffOperateCurrent());
                    if (Log.IsDebugEnabled)
                        Log.Debug("Diff event -> max operate current was " + analysisDependent.GetDiffOperateCurrent() + " at " + analysisDependent);
                }
                else
                {
                    analysisDependent = processSamples.MaxBy(s => Math.Max(s.GetLeftFaultCurrent(), s.GetRightFaultCurrent()));
                    if (Log.IsDebugEnabled)
                        Log.Debug("Could not use diff current, but max current was " + analysisDependent.GetLeftFaultCurrent() + " at " + analysisDependent);
                }
            }

            distEvent.TimeOfDistanceCalc = analysisDependent.Timestamp;
            distEvent.Criteria = bestFault.Criteria;

            distEvent.Phase1 = analysisDependent.BestFault.Phase1;
            distEvent.Phase2 = analysisDependent.BestFault.Phase2;
            distEvent.Phase3 = analysisDependent.BestFault.Phase3;

            distEvent.FaultType = analysisDependent.BestFault.Type;

            var remote = Vector.Zero;

            var ok = false;
            var r = analysisDependent.LeftResults;
            var left2right = false;

            // The one-side method measures from the left PMU when it has a snapshot, otherwise
            // from the right. left2right records that switch.
            if (r == null || r.Snapshot == null)
            {
                r = analysisDependent.RightResults;
                left2right = true;
            }

            // The two-side method needs snapshots from both ends and yields a vector, whose
            // magnitude is used as the distance below.
            if (analysisDependent.LeftResults != null && analysisDependent.LeftResults.Snapshot != null &&
                analysisDependent.RightResults != null && analysisDependent.RightResults.Snapshot != null)
            {
                ok = true;
                remote = ZieglerTwoSide.GetDistance(analysisDependent.LeftResults.Snapshot.Now, analysisDependent.RightResults.Snapshot.Now, analysisDependent.BestFault, _line, _calc.DistSettings);
                Log.Debug($"Using two-side Ziegler m={remote}");
            }
            else
            {
                var dist = ZieglerOneSide.GetDistance(r.Snapshot.Now, analysisDependent.BestFault, r.FaultQuantities, _line, _calc.DistSettings);
                remote = new Vector(dist, 0);
                Log.Debug("Using one-side Ziegler from " + ((r == analysisDependent.LeftResults) ? "left" : "right") + $" PMU: m={dist:0.0}");
            }

            // ok is set only when the left snapshot exists, so left2right is false here and
            // closest is always the left side's quantities.
            if (ok)
            {
                var closest = left2right ? analysisDependent.RightResults.FaultQuantities : analysisDependent.LeftResults.FaultQuantities;
                var remoteRes = left2right ? analysisDependent.LeftResults.FaultQuantities : analysisDependent.RightResults.FaultQuantities;
                var arcTotal = _calc.GetArcImpedance(closest, remoteRes, analysisDependent.BestFault, remote);
                distEvent.ArcImpedanceRe = arcTotal.Real;
                distEvent.ArcImpedanceIm = arcTotal.Imag;
            }

            // A distance measured from the right is converted to a fraction from the left end: 0.3
            // becomes 0.7. Values outside 0..1 mark the fault as external; for example, 1.2 from
            // the right gives -0.2.
            distEvent.EstimatedDistance = left2right ? (1 - remote.Abs) : remote.Abs;
            distEvent.IsExternal = distEvent.EstimatedDistance < 0 || distEvent.EstimatedDistance > 1;
            return true;
        }

        private static DetailedQuantitites GetPrefault(IndexableQueue<DataItem> queue, Func<DataItem, DetailedQuantitites> getter, double nominalVoltage)
        {
            // The cutoff is 200 ms before the newest queued pair, which is the pair being
            // analysed.
            var prefaultTime = queue.Last().Timestamp - 2 * TimeSpan.TicksPerMillisecond * 100;
            // Returns the newest sample before the cutoff whose side is present and whose Ud
            // magnitude is at least 98% of UNom (about 226.32 for a UNom of 230.94), or null if
            // none qualifies.
            return queue.Where(q => q.Timestamp < prefaultTime && getter(q) != null && getter(q).Ud.Abs >= nominalVoltage * 0.98).Select(getter).LastOrDefault();
        }

        /// <summary>
        /// Groups faults by IsEqualTypeAs and uses GetTypeHash as the matching hash. The dictionary
        /// in AnalyzeAndFinishEvent relies on the two agreeing.
        /// </summary>
        private class SameEventComparer : IEqualityComparer<DistanceFault>
        {
            public bool Equals(DistanceFault x, DistanceFault y)
            {
                return x.IsEqualTypeAs(y);
            }

            public static readonly SameEventComparer Instance = new SameEventComparer();

            public int GetHashCode(DistanceFault x)
            {
                return x.GetTypeHash();
            }
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(DistanceEventDetector));

        /// <summary>
        /// Holds one timestamp's left and right measurements and the results Process attaches to
        /// them.
        /// </summary>
        public class DataItem
        {
            public long Timestamp { get; set; }
            public DetailedQuantitites Left { get; set; }
            public DetailedQuantitites Right { get; set; }
            public AnalysisResults LeftResults { get; set; }
            public AnalysisResults RightResults { get; set; }
            public bool Triggered { get; set; }
            public DistanceFault DiffFault { get; set; }
            public DistanceFault BestFault { get; set; }

            public DataItem(long timestamp)
            {
                Timestamp = timestamp;
            }

            /// <summary>
            /// Adds the differential operate current of Phase1 and, unless the fault is
            /// line-line-ground, of Phase2 when it is set. Each phase is read by casting it to an
            /// index into Current. Returns 0 unless both sides have results.
            /// </summary>
            public double GetDiffOperateCurrent()
            {
                if (LeftResults == null || RightResults == null)
                    return 0;

                var sc_phase1 = Left.Current[(int)DiffFault.Phase1];
                var rc_phase1 = Right.Current[(int)DiffFault.Phase1];
                var current = new CurrentDiff(sc_phase1, rc_phase1);
                var maxDiff = current.Operate;
                if (DiffFault.Type != DistanceFaultType.LineLineGround)
                {
                    if (DiffFault.Phase2.HasValue)
                    {
                        var sc_phase2 = Left.Current[(int)DiffFault.Phase2.Value];
                        var rc_phase2 = Right.Current[(int)DiffFault.Phase2.Value];
                        current = new CurrentDiff(sc_phase2, rc_phase2);
                        maxDiff += current.Operate;
                    }
                }
                return maxDiff;
            }

            /// <summary>
            /// Returns zero when the left side was not analysed, so callers' Math.Max picks the
            /// other side. For analysed sides, FaultQuantities is set in AnalyzeAndFinishEvent
            /// before these getters run.
            /// </summary>
            public double GetLeftFaultCurrent()
            {
                if (LeftResults == null)
                    return 0.0;

                return LeftResults.FaultQuantities.I.Abs;
            }

            public double GetRightFaultCurrent()
            {
                if (RightResults == null)
                    return 0;

                return RightResults.FaultQuantities.I.Abs;
            }

            public override string ToString()
            {
                return $"{Timestamp.AsDTString()} ({BestFault})";
            }
        }

        /// <summary>
        /// Per-side results for one pair: the prefault values, the snapshot built from them, the
        /// quadrilateral fault and, once an event closes, the fault quantities.
        /// </summary>
        public class AnalysisResults
        {
            public FaultSnapshot Snapshot;
            public DetailedQuantitites Prefault;
            public DistanceFault UifFault { get; set; }
            public double? OneSideDistance { get; set; }
            public double? TwoSideDistance { get; set; }
            public double RightImpedance { get; set; }

            public FaultQuantities FaultQuantities { get; set; }
        }

        /// <summary>
        /// Mutable state shared by every call on the detector. Pmus keeps the order from
        /// EnumeratePmus, and index 0 is treated as the left PMU.
        /// </summary>
        public class DetectorState
        {
            public readonly IndexableQueue<DataItem> Queue = new IndexableQueue<DataItem>();
            public List<int> Pmus { get; }
            public int QueueSamplesToKeep { get; set; }
            public DistanceEvent CurrentActiveEvent { get; set; }
            /// <summary>
            /// The pair still collecting samples for the latest timestamp. It has not yet been
            /// passed to Process.
            /// </summary>
            public DataItem CurrentPair { get; set; }
            public double UNom { get; set; }
            public Range<double> ThresholdRange { get; set; }

            public DetectorState(List<int> pmus)
            {
                Pmus = pmus;
            }
        }
    }
}
