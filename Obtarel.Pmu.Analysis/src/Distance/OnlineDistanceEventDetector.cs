/*
 * Runs distance-event detection over stored PMU measurements for every power line that has
 * distance protection enabled. The constructor loads those lines once and builds one detector per
 * line from its zones and differential thresholds. Analyze streams each line's phasors for a time
 * range through its detector, and for every event produced it saves the event and raises
 * IssueFound. Stop asks each detector to finalize, so events still pending are also saved and
 * reported.
 */
using Obtarel.Collections;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Threading;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Pmu.Analysis.Distance
{
    public class OnlineDistanceEventDetector : IOfflineAnalyzer, IStoppable
    {
        private readonly static ILog Log = LogManager.GetLogger(typeof(OnlineDistanceEventDetector));

        private readonly IRepoFactory _repoFactory;
        /// <summary>
        /// Filled in the constructor with angle and magnitude for phases 1 to 3 of both voltage and
        /// current, twelve definitions in all.
        /// </summary>
        private readonly List<SimpleValueDefinition> _channels;
        private readonly List<C37powerLine> _lines;
        /// <summary>
        /// Parallel to _lines: the detector at index j belongs to the line at index j, and both
        /// loops below rely on that pairing.
        /// </summary>
        private readonly List<DistanceEventDetector> _detectors;

        public event Action<IssueType, string> IssueFound;

        public OnlineDistanceEventDetector(IRepoFactory repofactory)
        {
            _repoFactory = repofactory;

            _channels = new List<SimpleValueDefinition>(6);
            foreach (var quantity in new [] { QuantityType.Voltage, QuantityType.Current })
            {
                for (int i = 1; i <= 3; i++)
                {
                    _channels.Add(new SimpleValueDefinition(quantity, AnalysisVectorType.Primary, AnalysisProperty.Angle, i));
                    _channels.Add(new SimpleValueDefinition(quantity, AnalysisVectorType.Primary, AnalysisProperty.Magnitude, i));
                }
            }

            // Lines are read once here, so lines enabled later are not picked up by this instance.
            _lines = repofactory.WithinSession<IC37powerLineRepo, List<C37powerLine>>(r =>
            {
                return r.Query().Where(l => l.IsDistanceProtectionEnabled).ToList();
            });


            _detectors = _lines
                .Select(l => CreateDetector(l))
                .ToList();
        }

        private DistanceEventDetector CreateDetector(C37powerLine line)
        {
            List<DistanceZone> zones = _repoFactory.WithinSession<IDistanceZoneRepo, List<DistanceZone>>(r => r.GetAllForPowerline(line.Id));

            DistanceProtectionSettings settings = new DistanceProtectionSettings(line, zones);

            Differential.DiffThresholdSettings diffThreshSettings = new Differential.DiffThresholdSettings(line);

            DistanceProtectionCalculator calculator = new DistanceProtectionCalculator(settings, diffThreshSettings);

            return new DistanceEventDetector(line, calculator);
        }

        public void Analyze(IRepoFactory repoFactory, Range<long> timeRange)
        {
            for (int j = 0; j < _detectors.Count; j++)
            {
                var detector = _detectors[j];
                var line = _lines[j];

                foreach (var meas in EnumerateMeas(line, line.EnumeratePmus(), timeRange))
                {
                    // Events are saved one at a time as the detector yields them, interleaved with
                    // reading further measurements.
                    foreach (var newEvent in detector.Process(meas))
                    {
                        SaveAndNotify(newEvent);
                    }
                }
            }
        }

        /// <summary>
        /// Each event is saved in its own session before IssueFound is raised, always with
        /// IssueType.Error.
        /// </summary>
        private void SaveAndNotify(DistanceEvent evt)
        {
            Log.Info("New distance event: " + evt);

            using (var sess = _repoFactory.OpenSession())
            {
                var repo = sess.GetRepo<IDistanceEventRepo>();
                repo.Save(evt);
            }

            IssueFound?.Invoke(IssueType.Error, "New distance event: " + evt);
        }

        public void Stop()
        {
            for (int j = 0; j < _detectors.Count; j++)
            {
                var detector = _detectors[j];
                var line = _lines[j];
                foreach(var evt in detector.Finalize())
                {
                    SaveAndNotify(evt);
                }
            }
        }

        /// <summary>
        /// The session stays open while the caller iterates, because the iterator is lazy; it is
        /// disposed when the foreach in Analyze completes or is abandoned.
        /// </summary>
        private IEnumerable<IPmuMeasurement> EnumerateMeas(C37powerLine line, IEnumerable<int> pmus, Range<long> chunk)
        {
            using (var sess = _repoFactory.OpenSession())
            {
                var repo = sess.GetRepo<IMeasurementPacketRepo>();
                foreach (var ms in repo.GetPhasors(pmus, chunk, 50))
                {                    
                    yield return ms;
                }
            }
        }
    }
}
