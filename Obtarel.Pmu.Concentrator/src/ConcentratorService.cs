/*
 * Start builds the services in dependency order, because each constructor takes what the earlier
 * steps made, and it starts Pdc before the timers and jobs that read from it; Stop releases them
 * roughly in reverse. Stop needs Start to have run, since every field it uses is set there. Each
 * background job goes into one list, so Stop can dispose them in the order they were added.
 */
using System;
using System.Collections.Generic;
using Obtarel.Connections;
using Obtarel.Connections.Ports;
using Obtarel.Pmu.Analysis.Distance;
using Obtarel.Pmu.Concentrator.DelayedAnalysis;
using Obtarel.Pmu.Concentrator.DelayedAnalysis.FrameCheck;
using Obtarel.Pmu.Concentrator.DevicePipeline;
using Obtarel.Pmu.Concentrator.PacketTracking;
using Obtarel.Pmu.Concentrator.LocalSDCards;
using Obtarel.Pmu.Concentrator.Persistence;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Data;
using Obtarel.Pmu.Data.Configuration;
using Obtarel.Pmu.DiskData;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Remoting;
using Obtarel.Threading;
using Obtarel.Timers;

namespace Obtarel.Pmu.Concentrator
{
    /// <summary>
    /// The concentrator as the service runs it, once both settings are loaded: the data layer, the
    /// per-PMU data stores, the persister, the export requests and the device links of the
    /// settings' device port, joined by Pdc, which starts each pipeline they create; beside them the
    /// background jobs: next month's partitions, the PMU summary and event alerts, the SD-card
    /// image import and the export requests' sync with the database.
    /// </summary>
    public class ConcentratorService
    {
        private DefaultRepoFactory _repoFactory;
        private IDataStoreFactory _stores;
        private AsyncDataPersister _persister;
        private readonly List<IDisposable> _backgroundJobs = new List<IDisposable>();

        public Pdc Pdc { get; private set; }
        public C37118PipelineFactory C37118 { get; private set; }

        public void Start()
        {
            SerializationConfiguration.Configure(); // the data stores are saved as protobuf messages
            // The session layer must be up, and the common schema present, before the repository
            // factory and the data stores are built on it.
            SessionManager.Initialize();
            if (!SessionManager.Instance.IsCommonDatabaseValid())
                SessionManager.Instance.CreateCommonDbSchema();
            _repoFactory = new DefaultRepoFactory();
            _stores = DataStoreFactoryFactory.CreateDataStoreFactory(_repoFactory);
            _persister = new AsyncDataPersister(_repoFactory, _stores);
            var exports = new ExportRequestManager(_repoFactory, LocalCardManager.Instance);
            var settings = Settings.Current;
            var links = new List<PmuConnSettings>
            {
                new PmuConnSettings
                {
                    // The only device link here: a TCP server listening on the device port from
                    // the settings, marked permanent.
                    Connection = new ConnectionSettings(PortType.TcpServer, settings.CommMonitor.DevicePort.ToString(), null),
                    Permanent = true
                }
            };
            var devices = new DefaultPipelineFactory(_repoFactory, LocalCardManager.Instance, exports, _stores, _persister, links, settings);
            var eventTriggering = new EventTriggeringManager(_repoFactory, new RulesAnalyzer(), TriggerSource.OnlineAnalysis);
            C37118 = new C37118PipelineFactory(_repoFactory, _stores, _persister, settings);
            // Pdc gets both pipeline factories and starts them in Pdc.Start; the C37118 factory is
            // also exposed as a property.
            Pdc = new Pdc(_repoFactory, _stores, eventTriggering, devices, C37118);
            Pdc.Start();

            // Every 10 seconds, with ConcurrencyMode.SingleThreaded, the export requests' cache is
            // synced with the database.
            var exportSync = new Timer(nameof(exports.ExternalRequestSyncCacheWithDb), TimeSpan.FromSeconds(10), ConcurrencyMode.SingleThreaded);
            exportSync.Elapsed += (sender, e) => exports.ExternalRequestSyncCacheWithDb();
            exportSync.Start();
            _backgroundJobs.Add(exportSync);
            _backgroundJobs.Add(new DbPrepareTimer(_repoFactory, Pdc));
            _backgroundJobs.Add(new PmuSummaryAlerter(Pdc));
            _backgroundJobs.Add(new TriggeredEventNotifier(_repoFactory));
            _backgroundJobs.Add(new FileImportRequestHandler(_repoFactory, LocalCardManager.Instance, exports));
            // All three delayed analyzers wait the same number of minutes from the settings; a
            // setting of 5, for example, gives each of them a five-minute delay.
            var analysisDelay = TimeSpan.FromMinutes(settings.Misc.MinutesToDelayPairComparison);
            var analysis = new DelayedAnalysisScheduler(_repoFactory, new OfflineAnalyzerInfo(eventTriggering, analysisDelay), new OfflineAnalyzerInfo(new FrameStatusComparer(_stores), analysisDelay),
                new OfflineAnalyzerInfo(new OnlineDistanceEventDetector(_repoFactory), analysisDelay));
            // The scheduler is run once a second by its own timer.
            var analysisTimer = new Timer(nameof(DelayedAnalysisScheduler), TimeSpan.FromSeconds(1), ConcurrencyMode.SingleThreaded);
            analysisTimer.Elapsed += (sender, e) => analysis.Run();
            analysisTimer.Start();
            // The timer is added before the scheduler, so Stop disposes the timer first and the
            // scheduler after it.
            _backgroundJobs.Add(analysisTimer);
            _backgroundJobs.Add(analysis);
        }

        public void Stop()
        {
            // Jobs are disposed before the Pdc they read from stops; then the pipelines stop
            // before the persister handed to their factories is disposed, and the stores close
            // before the repository factory they were built from stops.
            _backgroundJobs.ForEach(job => job.Dispose());
            Pdc.Stop();
            _persister.Dispose();
            _stores.Close();
            _repoFactory.Stop();
        }
    }
}
