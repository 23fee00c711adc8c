/*
 * Resolves repository interface types to repositories. Session repos are built anew on each
 * request and bound to the caller's NhSessionWrapper. Cached repos are built once in the
 * constructor, and the same instance is handed out per type from both lookups. The constructor
 * registers the types before InitTables runs, because InitTables resolves ITableVersionRepo
 * through a session of its own. Stop forwards to those shared instances that implement IStoppable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Obtarel.Core;
using Obtarel.Pmu.Data.Configuration;
using Obtarel.Pmu.Data.Repositories;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data
{
    using log4net;
    using Obtarel.Extensions;
    using Obtarel.Threading;

    public class DefaultRepoFactory : IRepoFactory, IStoppable
    {
        protected static readonly ILog Log = log4net.LogManager.GetLogger(typeof(DefaultRepoFactory));

        /// <summary>
        /// Singleton source of the partition managers passed to several repositories.
        /// </summary>
        protected readonly SessionManager _sm;

        /// <summary>
        /// Lookup uses the exact typeof(T). A type that is not registered as a key fails even if a
        /// registered repo implements it.
        /// </summary>
        internal readonly Dictionary<Type, Func<NhSessionWrapper, IRepo>> _sessionRepos = new Dictionary<Type, Func<NhSessionWrapper, IRepo>>();
        internal readonly Dictionary<Type, Func<IRepo>> _selfManagedRepos = new Dictionary<Type, Func<IRepo>>();

        public DefaultRepoFactory(Func<string, IDisposable> profilerFn = null)
        {
            _sm = SessionManager.Instance;
            // Set before InitTypes runs, because the aggregate-values repo receives it there. The
            // fallback is never null, and its disposable does nothing.
            _profilerFn = profilerFn ?? NullProfiler.Dummy;
            // Must precede InitTables, which needs ITableVersionRepo from _sessionRepos.
            InitTypes();
            InitTables();
        }

        private void InitTypes()
        {
            // These instances are captured by the lambdas below. Each lookup of a cached type
            // returns the same object, whatever session is passed.
            var cachedPmuDeviceRepo = new CachedPmuDeviceRepo(this);
            var cachedMeasGroupRepo = new CachedMeasurementGroupRepo(this);
            var cachedMeasSetupRepo = new CachedMeasurementSetupRepo(this);
            var cachedPendingCfgRepo = new CachedPendingSettingsUploadRepo(this);
            // The SeparateCacheDb setting is read once, here at construction.
            var cachedAggregateValuesRepo = new CachedAggregateValuesRepo(this, _sm.AggrPartitionManager, SettingsHelper<Settings>.Current.SqlServer.SeparateCacheDb, _profilerFn);
            var cachedC37LinkConfigRepo = new CachedC37LinkConfigRepo(this);
            var cachedDbMetaRepo = new CachedDbMetaRepo(this);
            // Registered under ICachedEstimationSettingsRepo in _selfManagedRepos. Like
            // cachedDbMetaRepo, it is not reachable through GetRepo.
            var cachedModeCacheRepo = new CachedModeCacheSettingsRepo(this);


            // Each lambda creates a new repo per call, bound to the given session. Partition
            // managers are read from _sm at call time.
            _sessionRepos.Add(typeof(IPmuDeviceRepo), s => new PmuDeviceRepo(s));
            _sessionRepos.Add(typeof(IMeasurementGroupRepo), s => new MeasurementGroupRepo(s));
            _sessionRepos.Add(typeof(IGpsLocationRepo), s => new GpsLocationRepo(s));
            _sessionRepos.Add(typeof(IMeasurementPacketRepo), s => new MeasurementPacketRepo(s, _sm.MeasPartitionManager, _sm.CounterPartitionManager));
            _sessionRepos.Add(typeof(IExportRequestRepo), s => new ExportRequestRepo(s));
            _sessionRepos.Add(typeof(IDeviceRequestRepo), s => new DeviceRequestRepo(s));
            _sessionRepos.Add(typeof(ISystemEventRepo), s => new SystemEventRepo(s));
            _sessionRepos.Add(typeof(IAnalysisRuleRepo), s => new AnalysisRuleRepo(s));
            _sessionRepos.Add(typeof(IEventRepo), s => new EventRepo(s));
            _sessionRepos.Add(typeof(IValueDefinitionRepo), s => new ValueDefinitionRepo(s));
            _sessionRepos.Add(typeof(IFrameInfoRepo), s => new FrameInfoRepo(s, _sm.CounterPartitionManager));
            _sessionRepos.Add(typeof(IClampRepo), s => new ClampRepo(s));
            _sessionRepos.Add(typeof(IMeasurementSetupRepo), s => new MeasurementSetupRepo(s));
            _sessionRepos.Add(typeof(ICampaignRepo), s => new CampaignRepo(s));
            _sessionRepos.Add(typeof(ICustomerRepo), s => new CustomerRepo(s));
            _sessionRepos.Add(typeof(IContactRepo), s => new ContactRepo(s));
            _sessionRepos.Add(typeof(IAggregateRepo), s => new AggregateRepo(s, _sm.MiscDataPartitionManager));
            _sessionRepos.Add(typeof(ISampleRepo), s => new SampleRepo(s, _sm.MiscDataPartitionManager));
            _sessionRepos.Add(typeof(IWaveformRequestRepo), s => new WaveformRequestRepo(s, _sm.CounterPartitionManager));
            _sessionRepos.Add(typeof(ILocalTriggerDataRepo), s => new LocalTriggerDataRepo(s));
            _sessionRepos.Add(typeof(IHarmCounterInfoRepo), s => new HarmCounterInfoRepo(s, _sm.CounterPartitionManager));
            _sessionRepos.Add(typeof(IUrlMappingRepo), s => new UrlMappingRepo(s));
            _sessionRepos.Add(typeof(IEventGroupRepo), s => new EventGroupRepo(s));
            _sessionRepos.Add(typeof(IPendingPmuSettingUploadRepo), s => new PendingPmuSettingUploadRepo(s));
            _sessionRepos.Add(typeof(IC37linkConfigRepo), s => new C37linkConfigRepo(s));
            _sessionRepos.Add(typeof(IC37powerLineRepo), s => new C37powerLineRepo(s));
            _sessionRepos.Add(typeof(IPmuAlarmEntryRepo), s => new PmuAlarmEntryRepo(s));
            _sessionRepos.Add(typeof(ICustomPmuLinkRepo), s => new CustomPmuLinkRepo(s));
            _sessionRepos.Add(typeof(IModeEventRepo), s => new ModeEventRepo(s));
            _sessionRepos.Add(typeof(IDiffEventRepo), s => new DiffEventRepo(s));
            _sessionRepos.Add(typeof(ISheddingEventRepo), s => new SheddingEventRepo(s));
            _sessionRepos.Add(typeof(IChannelMappingRepo), s => new ChannelMappingRepo(s));
            _sessionRepos.Add(typeof(IUniqueIdMappingRepo), s => new UniqueIdMappingRepo(s));
            _sessionRepos.Add(typeof(IBlobRepo), s => new BlobRepo(s));
            _sessionRepos.Add(typeof(ITableVersionRepo), s => new TableVersionRepo(s));
            _sessionRepos.Add(typeof(IEstimationSettingsRepo), s => new EstimationSettingsRepo(s));
            _sessionRepos.Add(typeof(IModeDetectionRuleRepo), s => new ModeDetectionRuleRepo(s));
            _sessionRepos.Add(typeof(IDistanceEventRepo), s => new DistanceEventRepo(s));
            _sessionRepos.Add(typeof(IDistanceZoneRepo), s => new DistanceZoneRepo(s));
            _sessionRepos.Add(typeof(IModeCacheBlockRepo), s => new ModeCacheBlockRepo(s, _sm.MiscDataPartitionManager));

            // These lambdas ignore the session argument and return the shared instance.
            _sessionRepos.Add(typeof(ICachedPmuDeviceRepo), s => cachedPmuDeviceRepo);
            _sessionRepos.Add(typeof(ICachedMeasurementGroupRepo), s => cachedMeasGroupRepo);
            _sessionRepos.Add(typeof(ICachedMeasurementSetupRepo), s => cachedMeasSetupRepo);
            _sessionRepos.Add(typeof(ICachedPendingPmuSettingUploadRepo), s => cachedPendingCfgRepo);
            _sessionRepos.Add(typeof(ICachedAggregateValuesRepo), s => cachedAggregateValuesRepo);
            _sessionRepos.Add(typeof(ICachedC37LinkConfigRepo), s => cachedC37LinkConfigRepo);



            // Six of these keys also appear in _sessionRepos and yield identical objects.
            // ICachedDbMetaRepo and ICachedEstimationSettingsRepo are only available here.
            _selfManagedRepos.Add(typeof(ICachedPmuDeviceRepo), () => cachedPmuDeviceRepo);
            _selfManagedRepos.Add(typeof(ICachedMeasurementGroupRepo), () => cachedMeasGroupRepo);
            _selfManagedRepos.Add(typeof(ICachedMeasurementSetupRepo), () => cachedMeasSetupRepo);
            _selfManagedRepos.Add(typeof(ICachedPendingPmuSettingUploadRepo), () => cachedPendingCfgRepo);
            _selfManagedRepos.Add(typeof(ICachedAggregateValuesRepo), () => cachedAggregateValuesRepo);
            _selfManagedRepos.Add(typeof(ICachedC37LinkConfigRepo), () => cachedC37LinkConfigRepo);
            _selfManagedRepos.Add(typeof(ICachedDbMetaRepo), () => cachedDbMetaRepo);
            _selfManagedRepos.Add(typeof(ICachedEstimationSettingsRepo), () => cachedModeCacheRepo);
        }

        

        public IRepoSession OpenSession()
        {
            var session = new NhSessionWrapper(_sm, this);

            // The stack trace is captured only when debug logging is on, so normal session opening
            // skips that cost.
            if (Log.IsDebugEnabled)
            {
                var st = new StackTrace();
                var di = ThreadManager.ThreadInfo.GetMethodInfo(st, 1, 4);
                Log.Debug($"Session {session} opened from {di}");
            }
            return session;
        }

        public T GetRepo<T>(IRepoSession session) where T : IRepo
        {
            // Repos need the concrete wrapper, so any other IRepoSession implementation is
            // rejected.
            var s = session as NhSessionWrapper;
            if (s == null) throw new ArgumentException("Session must be created using this repo factory");

            // GetOrDefault yields null for an unregistered type, which leads to the exception
            // naming the requested type.
            var repoFn = _sessionRepos.GetOrDefault(typeof(T));
            if (repoFn == null)
                throw new InvalidOperationException("Unable to resolve repository of type " + typeof(T));

            return (T)repoFn(s);
        }

        /// <summary>
        /// Delivers repositories that can be used outside a normal session context. Use INSTEAD of normal session repos.
        /// </summary>
        public T GetSelfManagedRepo<T>() where T : ISelfManagedRepo
        {
            var repoFn = _selfManagedRepos.GetOrDefault(typeof(T));
            if (repoFn == null)
                throw new InvalidOperationException("Unable to resolve repository of type " + typeof(T));

            return (T)repoFn();
        }

        private void InitTables()
        {
            // The session is disposed when the loop ends, including when individual entries
            // failed.
            using (var s = OpenSession())
            {
                var versionRepo = s.GetRepo<ITableVersionRepo>();

                // Each common table gets a version entry. A failure for one table is logged and
                // skipped so the remaining tables and the constructor still complete.
                foreach (var t in Init.GetCommonTableTypes())
                {
                    try
                    {
                        versionRepo.EnsureEntryExists(t.Name);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                    }
                }
            }
        }


        #region IStoppable impl

        /// <summary>
        /// Does not clear the lookups, so repos stay resolvable after Stop.
        /// </summary>
        public void Stop()
        {
            try
            {
                // Invoking the self-managed factories returns the shared instances, so Stop
                // reaches each cached repo that implements IStoppable. An exception from one repo
                // is logged and the remaining repos are still stopped.
                _selfManagedRepos.Select(r => r.Value.Invoke() as IStoppable)
                    .Where(r => r != null)
                    .ForEach(s =>
                    {
                        try
                        {
                            s.Stop();
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex);
                        }
                    });
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-repo calls, such as a factory throwing during
                // enumeration.
                Log.Error(ex);
            }
        }

        #endregion

        /// <summary>
        /// Called with a string and expected to return a disposable. When no function is supplied,
        /// NullProfiler.Dummy takes its place.
        /// </summary>
        private readonly Func<string, IDisposable> _profilerFn;

        /// <summary>
        /// No-op disposable returned for every name, used when no profiler function is given.
        /// </summary>
        private class NullProfiler : IDisposable
        {
            public static IDisposable Dummy(string s)
            {
                return new NullProfiler();
            }

            public void Dispose()
            {
            }
        }
    }
}
