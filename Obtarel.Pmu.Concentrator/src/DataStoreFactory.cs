/*
 * Builds and caches, per PMU id, a set of lazily created state objects, and carries several of
 * them across restarts in per-PMU files. Each registration pairs a creation function with the
 * interfaces it serves. CreateForPmu hands out one DataStore per id. The DataStore resolves a
 * requested interface to the first matching registration, calls its creation function with the PMU
 * id, and caches the result under every interface of that registration. Creation functions first
 * restore state from the file written at the last Close, which is deleted once read, and otherwise
 * rebuild it from the database. Close stops the PMU state persisters before Save writes the
 * existing components back to disk.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using log4net;
using ProtoBuf;
using Obtarel.Collections;
using Obtarel.Connections.Commands;
using Obtarel.Core;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.C37_118.Messages;
using Obtarel.Pmu.Concentrator.C37_118;
using Obtarel.Pmu.Concentrator.Digitals.Messages;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Concentrator.PmuState.Messages;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Concentrator.Harmonics;
using Obtarel.Pmu.Concentrator.PacketTracking;
using Obtarel.Pmu.Concentrator.Remote;
using Obtarel.Pmu.Concentrator.GpsLocationTracking;
using Obtarel.Pmu.Concentrator.FpsManagement;
using Obtarel.Pmu.Concentrator.UserRequests;
using Obtarel.Pmu.Concentrator.Waveforms.Messages;
using Obtarel.Pmu.Concentrator.SdCard.Messages;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Pmu.Messages;
using Obtarel.Pmu.Remoting;
using Obtarel.Pmu.Remoting.DTOs;

namespace Obtarel.Pmu.Concentrator
{
    /// <summary>
    /// Class that manages DataStore Create/Release functionality
    /// </summary>
    class DataStoreFactory : IDataStoreFactoryInternal, IDataStoreFactory  {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DataStoreFactory));

        /// <summary>
        /// One registration: a creation function taking the PMU id, plus the interface or concrete
        /// types that the single created object is served under.
        /// </summary>
        private class SharedTypeInfo
        {
            private readonly IEnumerable<Type> _interfaces;
            private readonly Func<int, object> _ctor;

            public IEnumerable<Type> Interfaces { get { return _interfaces; } }
            public Func<int, object> Ctor { get { return _ctor; } }

            /// <summary>
            /// Matches by exact Type equality against the registered list, so a base type or an
            /// unlisted interface of the created object does not match.
            /// </summary>
            public bool IsInterfaceSupported(Type t)
            {
                return _interfaces.Contains(t);
            }

            public object CreateInstance(int id)
            {
                return _ctor(id);
            }

            public SharedTypeInfo(Func<int, object> ctor, params Type[] types)
            {
                _ctor = ctor;
                _interfaces = types;
            }
        }
        
        /// <summary>
        /// local implementation of IDataStore interface that forwards calls to DataStoreItem Create/Release
        /// </summary>
        private class DataStore : IDataStoreInternal
        {
            private static class Instance<T>
            {
                public static T Value { get; set; }
            }

            readonly DataStoreFactory _parent;
            readonly int _pmuId;
            readonly object _lock = new object();
            /// <summary>
            /// Maps each registered type to its shared instance; one object appears once per type
            /// of its registration, so the same value may sit under several keys.
            /// </summary>
            readonly ConcurrentDictionary<Type, object> _instances = new ConcurrentDictionary<Type, object>();

            public DataStore(DataStoreFactory parent, int pmuId)
                
            {
                _parent = parent;
                _pmuId = pmuId;
            }

            // Each type implements one instance of 1+ interfaces.
            public TInterface GetOrCreateInstance<TInterface>()
            {                
                // The cast succeeds because a registration's object is stored only under the types
                // listed for it, and every listed type is expected to be implemented by that
                // object.
                return (TInterface)GetOrCreateInstanceForType(typeof(TInterface));  // takes advantage of ConcurrentDictionary speed, doesn't lock once entry exists
            }

            private object GetOrCreateInstanceForType(Type tInterface)
            {
                // The factory runs only when the key is absent. It stores the new object under all
                // of the registration's types, so a later request for any sibling type, for
                // example IPmuContextInternal after IPmuContext, returns the same instance without
                // creating a second one.
                return _instances.GetOrAddSafe(_lock, tInterface, () =>
                {
                    // The first registration in constructor order that lists the type wins; an
                    // unregistered type raises ArgumentException, and no entry is added for it.
                    var info = _parent._sharedTypeInfo.FirstOrDefault(i => i.IsInterfaceSupported(tInterface));
                    if (info == null)
                        throw new ArgumentException("Interface not found in data store: " + tInterface);

                    var value = info.CreateInstance(_pmuId);
                    foreach (Type ti in info.Interfaces)
                        _instances[ti] = value;

                    return value;
                });
            }

            public TInterface GetInstanceIfExists<TInterface>()
            {
                // Never creates anything: returns the cached instance, or null when that component
                // has not been created yet for this PMU. Save relies on this to write only
                // components that are already in use.
                return (TInterface)_instances.GetOrDefault(typeof(TInterface));
            }
            public int PmuId { get { return _pmuId; } }
            public IPmuContext PmuContext { get { return GetOrCreateInstance<IPmuContext>(); } }
            public IScreenState ScreenState { get { return GetOrCreateInstance<IScreenState>(); } }
            public IGpsState GpsState { get { return GetOrCreateInstance<IGpsState>(); } }
            public ISdCardStatus SdCardStatus { get { return GetOrCreateInstance<ISdCardStatus>(); } }
            public IBusyErrorStatus BusyErrorStatus { get { return GetOrCreateInstance<IBusyErrorStatus>(); } }
            public ISdMemoryStatus SdMemoryStatus { get { return GetOrCreateInstance<ISdMemoryStatus>(); } }
            public IPacketInfoMap PacketMap { get { return GetOrCreateInstance<IPacketInfoMap>(); } }
            public IUserCommandDispatcher UserCommandDispatcher { get { return GetOrCreateInstance<IUserCommandDispatcher>(); } }
            /// <summary>
            /// These two are keyed by their concrete wrapper types, because those are the types
            /// they are registered under.
            /// </summary>
            public IParserStatusNotifier ParserStatusNotifier { get { return GetOrCreateInstance<ParserConsumerEventWrapper>(); } }
            public ICommandSentNotifier CommandSentNotifier { get { return GetOrCreateInstance<CommandSentNotifierWrapper>(); } }
            public IBatteryStatus BatteryStatus { get { return GetOrCreateInstance<IBatteryStatus>(); } }
            public INetworkState NetworkState { get { return GetOrCreateInstance<INetworkState>(); } }
            public IPmuStatistics Statistics { get { return GetOrCreateInstance<IPmuStatistics>(); } }
            public ICommStatus CommStatus { get { return GetOrCreateInstance<ICommStatus>(); } }
            public IC37118OutputChannelState C37118OutputStatus
            {
                get
                {
                    // Unlike the other properties, this one does not create the component and
                    // yields null until something else has created the output channel state.
                    return GetInstanceIfExists<IC37118OutputChannelState>();
                }
            }
            
            /// <summary>
            /// Creates every registered component for this PMU in registration order, which
            /// triggers each one's disk-cache or database load up front instead of on first use.
            /// </summary>
            public void PreloadData()
            {
                foreach (var info in _parent._sharedTypeInfo)
                {
                    // Any type of a registration is enough, since creation stores the object under
                    // all of them. Each registration in the constructor lists at least one type,
                    // so this is never null.
                    Type ti = info.Interfaces.FirstOrDefault();
                    GetOrCreateInstanceForType(ti); // this will create each data store type and load its data
                }
            }
        }

        /// <summary>
        /// Restores the input and output C37.118 configuration frames from the "c37118state" cache.
        /// Each frame missing from the cache falls back to a default frame built for this id.
        /// </summary>
        C37118State CreateC37118State(int id)
        {
            C37118StateDTO storeDto = LoadStoreDTO<C37118StateDTO>(id, "c37118state");
            ConfigurationFrame inFrame;
            if (storeDto != null && storeDto.InputConfigFrame != null)
            {
                // Cloned so that the state works on its own copy rather than on the deserialized
                // object.
                inFrame = storeDto.InputConfigFrame.Clone();
            }
            else
            {
                inFrame = ConfigurationFrame.CreateDefault((ushort)id);
            }
            ConfigurationFrame outFrame;
            if (storeDto != null && storeDto.OutputConfigFrame != null)
            {
                outFrame = storeDto.OutputConfigFrame.Clone();
            }
            else
            {
                outFrame = ConfigurationFrame.CreateDefault((ushort)id);
            }
            return new C37118State()
            {
                InputConfig = inFrame,
                OutputConfig = outFrame,
            };
        }

        /// <summary>
        /// Rebuilds the last packet seen from this PMU out of the newest measurement packet and the
        /// newest measurement group in the database. If there is no stored packet, LastPacket is
        /// left unset.
        /// </summary>
        CommStatus CreateCommStatus(int id)
        {
            var store = new CommStatus();
            using (var session = _repoFactory.OpenSession())
            {
                MeasurementPacket lastPacket = session.GetRepo<IMeasurementPacketRepo>().LastOrDefault(id);
                if (lastPacket != null)
                {
                    try
                    {
                        MeasurementGroup parent = _repoFactory.GetSelfManagedRepo<ICachedMeasurementGroupRepo>().GetLastMeasurementGroupForDevice(id);
                        // A single frame with zero tick offset, carrying the stored scalars and
                        // vectors and the group's grid frequency.
                        RawFrame rawFrame = new RawFrame
                        {
                            GridFrequency = (int)parent.GridFreq,
                            NativeFlags = lastPacket.NativeFlags,
                            PmuId = (ushort)id,
                            TicksOffset = 0
                        };
                        rawFrame.Scalars.AddRange(lastPacket.GetScalars());
                        rawFrame.Vectors.AddRange(lastPacket.GetVectors());
                        var pmuProps = parent.PmuProperties;
                        PhasorSetup phasorSetup = new PhasorSetup()
                        {
                            DeviceType = pmuProps
                        };
                        store.LastPacket = new RawPacket(
                            lastPacket.DeviceId,
                            lastPacket.GetTimestamp(),
                            lastPacket.Status,
                            LocalTriggerType.Unknown,
                            phasorSetup,
                            (int)parent.GridFreq,
                            new[] { rawFrame }
                            .AsIndexable<IRawFrame>());
                    }
                    catch (Exception ex)
                    {
                        // Any failure while rebuilding, such as a missing measurement group, is
                        // only logged; the CommStatus is still returned, with LastPacket left
                        // unset.
                        Log.Error(ex);
                    }
                }
            }
            return store;
        }
        /// <summary>
        /// Restores the harmonics counter status list from the "harmlistext" cache. Without a
        /// cache, it rebuilds the list by marking the PMU's most recent stored harmonic counters as
        /// Received.
        /// </summary>
        MissingHarmonicsList CreateMissingHarmList(int id)
        {
            var store = new MissingHarmonicsList();
            var dto = LoadStoreDTO<MissingHarmonicsListDTO>(id, "harmlistext");
            if (dto != null)
            {
                store = new MissingHarmonicsList(
                    dto.Ranges
                        .Where(r => r.StartCounter != 0)
                        .Select(r => (IStatusRange<HarmListCommStatus>)new StatusRange<HarmListCommStatus>(new Range<uint>(r.StartCounter, r.EndCounter), (HarmListCommStatus)r.Status))
                        .ToList()
                        );
            }
            else
            {                
                using (var session = _repoFactory.OpenSession())
                {
                    var dbHarmCounters = session.GetRepo<IHarmCounterInfoRepo>().GetRecentHarmCounters(id, SettingsHelper<Settings>.Current.CommMonitor.NumberOfHarmCountersToLoadFromDbOnStartupPerPmu);
                    foreach (var harmCounter in dbHarmCounters)
                    {
                        // Each stored counter becomes a one-counter range; for example, counters
                        // 10, 11 and 15 are marked Received as [10,10], [11,11] and [15,15].
                        store.MissingHarmonicRanges.ChangeStatus(Range.Create((uint)harmCounter.Counter, (uint)harmCounter.Counter), HarmListCommStatus.Received);
                    }
                }
            }
            return store;
        }

        /// <summary>
        /// Legacy variant of the harmonics list, cached under "harmlist" and tracked by time rather
        /// than by counter. When there is no cache, it is seeded from the newest aggregate only.
        /// </summary>
        MissingHarmonicsLegacyList CreateLegacyMissingHarmList(int id)
        {
            var store = new MissingHarmonicsLegacyList();

            var dto = LoadStoreDTO<MissingHarmonicsListDTO>(id, "harmlist");
            if (dto != null)
            {
                // Unlike the newer list, all cached ranges are kept, including those starting at
                // 0.
                store = new MissingHarmonicsLegacyList(
                    dto.Ranges.Select(r => (IStatusRange<HarmListCommStatus>)new StatusRange<HarmListCommStatus>(new Range<uint>(r.StartCounter, r.EndCounter), (HarmListCommStatus)r.Status)).ToList()
                    );
            }
            else
            {
                using (var session = _repoFactory.OpenSession())
                {
                    var aggregate = session.GetRepo<IAggregateRepo>().LastOrDefault(id);
                    if (aggregate != null)
                    {
                        // A zero-length time range at the newest aggregate's timestamp is marked
                        // Received. If there is no aggregate, the list stays empty.
                        store.ChangeStatusForTimeRange(new Range<long>(aggregate.Timestamp, aggregate.Timestamp),HarmListCommStatus.Received);
                    }
                }
            }
            return store;
        }

        /// <summary>
        /// Builds the per-PMU cache path: the roaming app-data path, then the first two
        /// dot-separated parts of this type's full name, then \DataStore\Pmu, the id padded to at
        /// least three digits, and the extension. For example,
        /// "Obtarel.Pmu.Concentrator.DataStoreFactory" with id 7 and ext "battery" gives
        /// ...Obtarel.Pmu\DataStore\Pmu007.battery. An id of 1234 keeps all four digits.
        /// </summary>
        string GetSaveFileName(int id, string ext)
        {
            var thisAssemblyName = Assembly.GetExecutingAssembly().GetName().Name;
            string firstPartOfNamespace = thisAssemblyName;
            string[] namespaceParts = GetType().FullName.Split('.');
            // The assembly name is used only when the full type name has no dot.
            if (namespaceParts.Length > 1)
                firstPartOfNamespace = string.Join(".", namespaceParts.Take(2).ToArray());
            string returnVal = PathHelper.AppDataRoamingPath + firstPartOfNamespace + @"\DataStore\Pmu" + id.ToString("000") + "." + ext;
            // Creates the folder if needed, so both the save and the load path can open or create
            // the file directly.
            PathHelper.EnsureFolderExistsForFile(returnVal);
            return returnVal;
        }

        public void Close()
        {            
            // There is uncertainty when closing whether we have data stores that did not get written by their parsing thread. Since we can't be sure, we will do the save on the Main thread.            
            // Do it in this order to preserve stability. First stop all writing from PMU context persister        
            foreach (var persisters in _persisters)
                persisters.Value.Stop();

            // Cleared so that a PmuContext created later registers a fresh persister rather than
            // finding a stopped one.
            _persisters.Clear();

            // Then save everything from the stores
            foreach (var store in GetAllStores())
                Save(store as IDataStoreInternal);
        }

        /// <summary>
        /// Writes each component of one PMU store to its own file, but only for components already
        /// created. Keys are the internal interfaces, which resolve to the same objects as the
        /// public ones because each registration stores its object under all of its types.
        /// </summary>
        private void Save(IDataStoreInternal store)
        {
            var packetMap = store.GetInstanceIfExists<IPacketInfoMapInternal>();
            if (packetMap != null)
            {
                var container = packetMap.PacketMapView;
                if (container != null)
                {
                    // The packet map is saved as its overall counter range plus an image of its
                    // status ranges. CreatePacketInfoMap later checks this image against the
                    // database before trusting it.
                    BlockMapResponseDTO dto = new BlockMapResponseDTO(store.PmuId, container.TotalMapRange, container.GetRangesImage());
                    SaveStoreDTO(store.PmuId, "packetmap", dto);
                }
            }

            var missingRanges = store.GetInstanceIfExists<IMissingRangesInternal>();
            if (missingRanges != null)
            {
                // Only the dropped-packet source is persisted; the other missing-range sources
                // start empty on each creation.
                var rangeMap = missingRanges.GetSource(MissingRangesSourceType.DroppedPacketTracker);
                if (rangeMap != null)
                {
                    RangeRequestMapDTO dto = new RangeRequestMapDTO(rangeMap.Map.GetRangesImage());
                    SaveStoreDTO(store.PmuId, "missingranges", dto);
                }
            }

            // Cast to the concrete class because the saved fields are read from it; another
            // ISdCardStatusInternal implementation would be skipped.
            var sdCardData = store.GetInstanceIfExists<ISdCardStatusInternal>() as SdCardStatus;
            if (sdCardData != null)
            {
                var dto = new SdCardDetailsDTO()
                {
                    CardCapacity = sdCardData.CardCapacity,
                    MemoryUsed = sdCardData.MemoryUsed,
                    LastError = sdCardData.LastError,
                    OldestReportedCardFrame = sdCardData.OldestReportedCardFrame,
                    SdHardwareExists = sdCardData.SdHardwareExists,
                    StorageStatus = sdCardData.StorageStatus,
                    TotalNumberOfErrors = sdCardData.TotalNumberOfErrors,
                };

                SaveStoreDTO(store.PmuId, "sdcard", dto);
            }

            var batteryStatus = store.GetInstanceIfExists<IBatteryStatusInternal>();
            if (batteryStatus != null)
            {
                var dto = new BatteryStatusDetailedDTO()
                {
                    BatteryVoltage = batteryStatus.BatteryVoltage,
                    ChargerStatus = batteryStatus.ChargerStatus,
                    FilteredVoltage = batteryStatus.FilteredVoltage.Value,
                    PercentRemaining = batteryStatus.PercentRemaining,
                    TimeChargerDisconnectedUTC = batteryStatus.TimeChargerDisconnectedUTC.Ticks,
                    TimeOfLastStatusChangedUTC = batteryStatus.TimeOfLastStatusChangedUTC.Ticks,
                    TimeRemaining = batteryStatus.TimeRemaining,
                };

                SaveStoreDTO(store.PmuId, "battery", dto);
            }

            var pmuStats = store.GetInstanceIfExists<IPmuStatisticsInternal>();
            if (pmuStats != null)
            {
                var dto = new PmuStatisticsDTO()
                {
                    NumberOfLostPackets = pmuStats.NumberOfLostPackets,
                    NumberOfNewPackets = pmuStats.NumberOfNewPackets,
                    NumberOfOldPackets = pmuStats.NumberOfOldPackets,
                    NumberOfTimesDisconnected = pmuStats.NumberOfTimesDisconnected,
                    TimeLastConnected = pmuStats.TimeLastConnected.Ticks,
                    TimeLastDisconnected = pmuStats.TimeLastDisconnected.Ticks,
                    TimeLastOldItemReceived = pmuStats.TimeLastOldItemReceived.Ticks,
                    TimeLastRequestSent = pmuStats.TimeLastRequestSent.Ticks,
                    TimeLastTooOldItemReceived = pmuStats.TimeLastTooOldItemReceived.Ticks,
                    TimeLastNewItemReceived = pmuStats.TimeLastNewItemReceived.Ticks,
                };

                SaveStoreDTO(store.PmuId, "statistics", dto);
            }

            var netState = store.GetInstanceIfExists<INetworkStateInternal>();
            if (netState != null)
            {
                var dto = new NetworkStateDTO()
                {
                    ConnectionQualityPercent = netState.ConnectionQualityPercent,
                    MaxNumberOfFramesToRequest = netState.MaxNumberOfFramesToRequest,
                    TotalDropCount = netState.TotalDropCount,
                    TotalDropImpact = netState.TotalDropImpact,
                };

                SaveStoreDTO(store.PmuId, "network", dto);
            }

            var harmList = store.GetInstanceIfExists<IMissingHarmonicsLegacyListInternal>();
            if (harmList != null)
            {
                var container = harmList.MissingHarmonicRanges.GetRangesImage();
                // Empty lists produce no file. Because loading deletes the old file, the next
                // start then rebuilds the list from the database.
                if (container.Length > 0)
                {
                    var dto = new MissingHarmonicsListDTO(
                        container.Select(r => new HarmonicsListRangeDTO(r.Range, (int)r.Status))
                        );
                    SaveStoreDTO(store.PmuId, "harmlist", dto);
                }
            }

            var harmList2 = store.GetInstanceIfExists<IMissingHarmonicsListInternal>();
            if (harmList2 != null)
            {
                var container = harmList2.MissingHarmonicRanges.GetRangesImage();
                if (container.Length > 0)
                {
                    var dto = new MissingHarmonicsListDTO(
                        container.Select(r => new HarmonicsListRangeDTO(r.Range, (int)r.Status))
                        );
                    SaveStoreDTO(store.PmuId, "harmlistext", dto);
                }
            }

            // C37118State is registered under its concrete type only, so that type is the lookup
            // key.
            var c37118State = store.GetInstanceIfExists<C37118State>();
            if (c37118State != null)
            {
                var dto = new C37118StateDTO()
                {
                    InputConfigFrame = c37118State.InputConfig,
                    OutputConfigFrame = c37118State.OutputConfig,
                };

                SaveStoreDTO(store.PmuId, "c37118state", dto);
            }
        }


        /// <summary>
        /// Wraps the DTO in an InterProcMsgWrapper and protobuf-serializes it, overwriting any
        /// existing file. Null arguments throw, but I/O or serialization failures are only logged,
        /// so one failed component does not stop the others from saving.
        /// </summary>
        private void SaveStoreDTO<T>(int pmu, string storeName, T storeDto)
            where T : class, IInterProcMessage
        {
            if (storeName == null) throw new ArgumentNullException("storeName");
            if (storeDto == null) throw new ArgumentNullException("storeDto");
            var wrapper = new InterProcMsgWrapper() { Message = storeDto  };
            try
            {
                // Save to file
                using (var file = File.Create(GetSaveFileName(pmu, storeName)))
                {
                    Serializer.Serialize(file, wrapper);
                }
            }
            catch (Exception ex)
            {                
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Returns the cached DTO, or null when disk preloading is disabled in settings, the file
        /// is absent or unreadable, or it holds another message type.
        /// </summary>
        private T LoadStoreDTO<T>(int pmu, String storeName)
            where T : class, IInterProcMessage
        {
            T returnMe = null;
            try
            {
                if (SettingsHelper<Settings>.Current.CommMonitor.UseDiskCacheToPreloadDataStores)
                {
                    returnMe = LoadStoreImpl<T>(pmu, storeName);
                }
            }
            catch (Exception ex)
            {                
                Log.Error(ex);
                returnMe = null;
            }
            finally
            {
                // Runs on every path, including when preloading is disabled, so each cache file is
                // consumed by at most one load. Fresh data exists on disk only after the next
                // Close writes it again.
                File.Delete(GetSaveFileName(pmu, storeName));
            }
            return returnMe;
        }

        /// <summary>
        /// Does the actual read; each failure is logged with a prefix naming the store, the DTO
        /// type and the PMU, and yields null rather than an exception.
        /// </summary>
        private T LoadStoreImpl<T>(int pmu, String storeName)
            where T : class, IInterProcMessage
        {
            string errorPrefix = string.Format("Error while loading store '{0}' ({1}) for PMU#{2}: ", storeName, typeof(T).Name, pmu);
            if (storeName == null) throw new ArgumentNullException("storeName");
            String fileName = GetSaveFileName(pmu, storeName);
            if (File.Exists(fileName) == false)
            {
                Log.Info(errorPrefix + "file does not exist");
                return null;
            }
            T returnMe = null;
            try
            {
                using (Stream stream = File.OpenRead(fileName))
                {
                    var obj = Serializer.Deserialize<InterProcMsgWrapper>(stream);
                    if (obj == null || obj.Message == null)
                    {
                        Log.Error(errorPrefix + "object was null");
                        return null;
                    }
                    // A file holding a different message type, such as another store's DTO, is
                    // rejected here instead of being cast blindly.
                    returnMe = obj.Message as T;
                    if (returnMe == null)
                    {
                        Log.Error(errorPrefix + string.Format("expected {0}, but got {1}", typeof(T), obj.Message.GetType()));
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                // returnMe is only assigned after a successful deserialize and type check, so an
                // exception here always leads to a null return.
                Log.Error(errorPrefix, ex);
            }
            return returnMe;
        }

        /// <summary>
        /// Restores battery status from the "battery" cache. Without a cache, the status keeps its
        /// defaults.
        /// </summary>
        BatteryStatus CreateBatteryStatus(int id)
        {
            var store = new BatteryStatus();

            // load data that was saved to disk regarding the battery.
            var dto = LoadStoreDTO<BatteryStatusDetailedDTO>(id, "battery");
            if (dto != null)
            {
                store.BatteryVoltage = dto.BatteryVoltage;
                store.ChargerStatus = dto.ChargerStatus;
                // The saved filtered voltage is fed to the filter as a new sample stamped with the
                // current time, not with the time it was saved.
                store.FilteredVoltage.Process(dto.FilteredVoltage, TimeProvider.UtcNow.Ticks);
                store.PercentRemaining = dto.PercentRemaining;
                store.TimeChargerDisconnectedUTC = new DateTime(dto.TimeChargerDisconnectedUTC, DateTimeKind.Utc);
                store.TimeOfLastStatusChangedUTC = new DateTime(dto.TimeOfLastStatusChangedUTC, DateTimeKind.Utc);
                store.TimeRemaining = dto.TimeRemaining;
            }

            return store;
        }

        /// <summary>
        /// Loads name, serial, versions and location from the database into a new context. It also
        /// registers a PmuStatePersister for this PMU, which Close stops before saving.
        /// </summary>
        PmuContext CreatePmuContext(int id)
        {
            // This method may be called on multiple threads, but only once per PMU.
            var ctx = new PmuContext(id);
            var pmuRepo = _repoFactory.GetSelfManagedRepo<ICachedPmuDeviceRepo>();
            var parentRepo = _repoFactory.GetSelfManagedRepo<ICachedMeasurementGroupRepo>();
            
            ReloadContextFromDatabase(pmuRepo, parentRepo, _repoFactory, ctx);
            var persister = new PmuStatePersister(ctx, _repoFactory);
            // Indexer assignment replaces any persister already registered for this id.
            _persisters[id] = persister;
            return ctx;
        }

        /// <summary>
        /// Public and static so a context can be refreshed from the repositories outside creation.
        /// Ids of 0 or below leave the context untouched.
        /// </summary>
        public static void ReloadContextFromDatabase(ICachedPmuDeviceRepo pmuRepo, ICachedMeasurementGroupRepo groupRepo, IRepoFactory repoFactory, PmuContext ctx)
        {
            if (ctx.PmuId <= 0)
                return;

            // Device fields come from the device record and the remaining fields from the latest
            // measurement group for this PMU.
            PmuDevice pmuDevice = pmuRepo.GetOrCreatePmuDeviceByNetworkId(ctx.PmuId);
            ctx.SerialNumber = pmuDevice.Serial;
            ctx.Name = pmuDevice.Name;
            MeasurementGroup group = groupRepo.GetLastMeasurementGroupForDevice(ctx.PmuId);
            GpsLocation location = group.Location;
            ctx.GpsLocation = location;
            ctx.GridFrequency = group.GridFreq;
            ctx.FwVersion = group.Fw;
            ctx.Functions = @group.DeviceFunctions;
            ctx.Properties = @group.PmuProperties;
            ctx.AlternativeId = group.AlternativeId;
            // Modem link information is filled in only when the group's properties include the
            // MoControlModem flag.
            if ((@group.PmuProperties & PmuProperties.MoControlModem) != 0)
            {
                ctx.ObtarelLink = new ObtarelLinkInfo()
                {
                    FwVersion = @group.ModemFw,
                    Functions = @group.ModemFunctions,
                    PmuId = ctx.PmuId,
                    SerialNumber = ctx.SerialNumber,
                };
            }
            // Reverse-geocodes only a valid location that has no address yet, and passes a clone
            // so the lookup cannot touch the stored object.
            if (location != null && location.Address.IsNullOrEmpty() && location.IsInvalid() == false)
            { // store original address 
                var address = ReverseGeocoder.GetAddress(location.Clone());
                // The database is updated only when a non-empty address different from the current
                // one is found.
                if (!address.IsNullOrEmpty() && address != location.Address)
                {
                    location.Address = address;

                    using (var session = repoFactory.OpenSession())
                    {
                        session.GetRepo<IGpsLocationRepo>().Update(location);
                    }
                }
            }
        }

        /// <summary>
        /// Picks the initial frame rate: the device's stored fps if non-zero; otherwise the first
        /// current fps campaign for this PMU; otherwise 1. For example, device fps 0 with a
        /// campaign at 10 gives 10, and device fps 0 with no campaign gives 1.
        /// </summary>
        private ICurrentSpeedStateInternal GetCurrentSpeedState(int id)
        {
            var pmuDevice = _repoFactory.GetSelfManagedRepo<ICachedPmuDeviceRepo>().GetOrCreatePmuDeviceByNetworkId(id);
            var fps = pmuDevice.Fps;

            if (fps == 0)
            {
                // Tricky - only use campaigns where NotificationType == fps, which means applies to PMU, not Adminstrator
                using (var session = _repoFactory.OpenSession())
                {
                    var currFpsCampaignState = session.GetRepo<ICampaignRepo>().GetCurrentCampaignsForPmu(id, NotificationType.FramesPerSecond).FirstOrDefault();
                    if (currFpsCampaignState == null || currFpsCampaignState.Fps == 0)
                    {
                        fps = 1; // Requested to set on PMU directly, doesn't have to be saved in DB
                    }
                    else
                    {
                        fps = currFpsCampaignState.Fps;
                    }
                }
            }

            return new CurrentSpeedState(new Fps(fps));
        }

        /// <summary>
        /// Restores SD card details from the "sdcard" cache. Without a cache, all fields keep their
        /// defaults.
        /// </summary>
        SdCardStatus CreateSdCardStatus(int id)
        {
            var store = new SdCardStatus();
            // load data the card
            var dto = LoadStoreDTO<SdCardDetailsDTO>(id, "sdcard");
            if (dto != null)
            {
                store.CardCapacity = dto.CardCapacity;
                store.MemoryUsed = dto.MemoryUsed;
                store.LastError = dto.LastError;
                store.OldestReportedCardFrame = dto.OldestReportedCardFrame;
                store.SdHardwareExists = dto.SdHardwareExists;
                store.StorageStatus = dto.StorageStatus;
                store.TotalNumberOfErrors = dto.TotalNumberOfErrors;
            }

            return store; ;
        }

        /// <summary>
        /// Has no cache of its own: it derives the memory status from the PMU's packet map,
        /// creating that map first if it does not exist yet.
        /// </summary>
        SdMemoryStatus GetSdMemoryStatus(int id)
        {
            // To avoid duplicating job for calculating this, just construct the Sd Memory Status via the packet info map's properties
            var store = CreateForPmuInternal(id); // shouldn't go very deep before it pulls from its own cached copy or database, if not in file-save
            var packetMap = store.PacketMap;
            var container = packetMap.PacketMapView;                
            var total = container.TotalMapRange;
            // With no counter range in the map, an empty memory info is returned.
            if (total == null)
            {
                return new SdMemoryStatus()
                {
                    SdMemoryInfo = new SdMemoryInfo()
                };
            }
            // The start is raised to the lowest valid counter from settings, and the end is never
            // below the start. For example, with a minimum of 100, a total of [50,400] gives
            // oldest 100 and current 400, and a total of [50,80] gives oldest 100 and current 100.
            var start = Math.Max(SettingsHelper<Settings>.Current.CommMonitor.LowestValidMessageCounter, total.Start);

            var end = Math.Max(total.End, start);
            var returnMe = new SdMemoryStatus()
            {
                SdMemoryInfo = new SdMemoryInfo(receivedSd: false, receivedFlash: false, sdReady: false,
                    oldestFlash: start, oldestSd: start, current: end, capacity: null)
            };
            return returnMe;
        }
        /// <summary>
        /// Loads the packet status map, trusting the "packetmap" cache only when it agrees with the
        /// database and otherwise rebuilding from the most recent stored frames. Negative ids
        /// throw.
        /// </summary>
        PacketInfoMap CreatePacketInfoMap(int id)
        {
            id.ThrowIfOutOfRange("id cannot be negative", 0, Int32.MaxValue);
            // don't let 2 threads access the same store type at the same time.. if the the program is designed to function properly:
            // but makes debugging easier.
            lock (_mapCreateLocksByPmu.GetOrAdd(id, _ => new object()))
            {
                var log = new PmuLog(id, Log);
                var dto = LoadStoreDTO<BlockMapResponseDTO>(id, "packetmap");
                bool readyFromCacheMap = false;
                if (dto != null)
                {
                    // Sorted by start counter so the last entry is the highest range, which is
                    // what the check below compares.
                    dto.Map.InsertionSort(r => r.StartCounter);
                    // only use the cache map if it matches the data in the database
                    using (var session = _repoFactory.OpenSession())
                    {
                        var lastFromDb = session.GetRepo<IFrameInfoRepo>().LastOrDefault(id);
                        if (lastFromDb == null)
                        {
                            // An empty database accepts only an empty cached map.
                            if (dto.Map.Count != 0)
                                log.Warn("Database is empty, but cached map contains packets");
                            else
                                readyFromCacheMap = true;
                        }
                        else
                        {
                            var lastEntry = dto.Map.LastOrDefault();
                            // Offset of whole seconds minus counter. For example, a frame reported
                            // at 1,000,500 s with counter 500 gives 1,000,000. The last cached
                            // range must end at the database's last counter and carry this same
                            // offset.
                            var timestampOffset = lastFromDb.ReportedTicks / TimeSpan.TicksPerSecond - lastFromDb.MessageCounter;
                            if (lastEntry == null)
                                log.Warn("Database is not empty, but cached map contains no packets");
                            else if (lastEntry.EndCounter != lastFromDb.MessageCounter || lastEntry.TimeToCounterDelta != timestampOffset)
                                log.Warn("Last cached item {0} does not match last item in database {1}".FormatWith(lastEntry, lastFromDb));
                            else
                                readyFromCacheMap = true;
                        }
                    }
                }

                PacketInfoMap returnMe;
                if (readyFromCacheMap)
                {
                    log.Info("Successfully loaded cached map info from disk");
                    returnMe = new PacketInfoMap(new RangeMap<PacketInfo>(
                        dto.Map
                        .Select(r => r.ToPacketInfoStatusRange())
                        .OrderBy(r => r.Range.Start)
                        .ToList()
                        ));
                }
                else
                {
                    log.Info("Cached map data is invalid, reading from db");
                    returnMe = new PacketInfoMap();
                    using (var session = _repoFactory.OpenSession())
                    {
                        var frames = session.GetRepo<IFrameInfoRepo>().GetRecentFrames(id, SettingsHelper<Settings>.Current.CommMonitor.NumberOfPacketsToLoadFromDbOnStartupPerPmu);
                        var map = returnMe.PacketMap;
                        foreach (var frame in frames)
                        {
                            // Each stored frame marks a one-counter range with its status, fps and
                            // seconds-minus-counter offset.
                            long timestampOffset = frame.ReportedTicks / TimeSpan.TicksPerSecond - frame.MessageCounter;
                            map.ChangeStatus(new Range<uint>((uint)frame.MessageCounter, (uint)frame.MessageCounter),
                                new PacketInfo(frame.Status, frame.Fps, timestampOffset));
                        }
                    }
                }
                
                // Ensure the Missing Ranges store is loaded for the PMU, so when we return it, we can write it to disk later
                CreateForPmuInternal(id).GetOrCreateInstance<IMissingRangesInternal>();

                return returnMe;
            }
        }

        /// <summary>
        /// Loads the dropped-packet missing ranges from the "missingranges" cache. When there is no
        /// usable cache, it rebuilds them by finding gaps between the counters of recent stored
        /// frames. The other five sources always start empty.
        /// </summary>
        MissingRangesInternal CreateMissingRangesInternal(int id)
        {
            id.ThrowIfOutOfRange("id cannot be negative", 0, Int32.MaxValue);
            // don't let 2 threads access the same store type at the same time.. if the the program is designed to function properly:
            // but makes debugging easier.
            lock (_mapCreateLocksByPmu.GetOrAdd(id, _ => new object()))
            {
                var log = new PmuLog(id, Log);

                var dto = LoadStoreDTO<RangeRequestMapDTO>(id, "missingranges");
                IMissingRangesSource dropSource;
                var rangeList = new List<IStatusRange<IRangeRequestInfo>>();
                bool readyFromCacheMap = dto != null;               
                // A cache with entries is rejected when the PMU's packet map holds no items.
                if (readyFromCacheMap && dto.Map.Count > 0 && CreateForPmuInternal(id).PacketMap.PacketMapView.ContainsItems == false)
                {
                    log.Warn("Database is empty, but missing range list is not");
                    readyFromCacheMap = false;
                }

                if (readyFromCacheMap)
                {
                    log.Info("Successfully loaded missing ranges list from disk");
                    rangeList.AddRange(dto.Map
                        .Select(r => r.ToRangeRequestStatusRange("DataStoreFactory-Init"))
                        .OrderBy(r => r.Range.Start)
                        .ToList());
                    dropSource = MissingRangesSource.Create(MissingRangesSourceType.DroppedPacketTracker, rangeList);
                }
                else
                {
                    log.Info("Cached missing ranges list is invalid or doesn't exist, reading from db");

                    // If neither is in the database (this data store didn't exist, the PMU was off when the server startup) read latest from database as last resort
                    dropSource = MissingRangesSource.Create(MissingRangesSourceType.DroppedPacketTracker);
                    using (var session = _repoFactory.OpenSession())
                    {
                        int howManyToLoadForCheck = SettingsHelper<Settings>.Current.CommMonitor.NumberOfMissingRangesToCheckOnStartup;
                        var rangeMap = dropSource.Map;
                        // The idea here is to read in records from sql db, determine which ones are missing, and then place that info into IStatusRange objects so we can change it in our _store
                        var recordsInDb = session.GetRepo<IFrameInfoRepo>().GetRecentFrames(id, howManyToLoadForCheck);
                        // nextId is the counter expected after the previous record. Zero means no
                        // previous record, so the first record never opens a gap.
                        uint nextId = 0;
                        foreach (var record in recordsInDb)
                        {
                            // Treats the records as ascending by counter: a gap exists only when a
                            // counter skips past nextId. For example, counters 100, 101 and 105
                            // give nextId 102 at 105, so [102,104] is marked missing.
                            if (nextId > 0 && record.MessageCounter > nextId)
                            {
                                byte statusRangeFps = record.Resolution;
                                // The record's resolution is the fps for re-requesting the gap,
                                // raised to at least 1.
                                if (statusRangeFps < 1)
                                    statusRangeFps = 1;
                                var statusRange = new Range<uint>(nextId /*aka start*/, (uint)(record.MessageCounter - 1)/*aka end*/); // start and end of a gap in the message counters
                                var statusRangeRequestInfo = new RangeRequestInfo(new Fps(statusRangeFps), SpeedPolicy.IfBackloggedUseFps1, "DataStoreFactory-Init", RequestPriority.Low);
                                rangeMap.ChangeStatus(statusRange, statusRangeRequestInfo); // This marks the gap as missing frames to be requested.
                            }

                            nextId = (uint)(record.MessageCounter + 1);
                        }
                    }
                }

                if (dropSource.Map.ContainsItems)
                {
                    long totalCount = 0;
                    long totalFrameCount = 0;
                    foreach (var range in dropSource.Map.GetRangesImage())
                    {
                        // Cast to long before subtracting so the sum cannot wrap the uint range.
                        // For example, [102,104] adds 3 frames.
                        totalFrameCount += (long)range.Range.End - range.Range.Start + 1;
                        totalCount++;
                    }
                    log.Info("  - Found {0} missing ranges, {1} frames to collect ".FormatWith(totalCount, totalFrameCount));
                }
                else
                {
                    log.Info("  - Found no missing ranges");
                }
                // Only the first source, the dropped-packet tracker, is ever filled from disk or
                // the database. Save persists only that source.
                return new MissingRangesInternal(
                    dropSource,
                    MissingRangesSource.Create(MissingRangesSourceType.DetailedExportPacketTracker),
                    MissingRangesSource.Create(MissingRangesSourceType.GuiRequest),
                    MissingRangesSource.Create(MissingRangesSourceType.LowResPacketTracker),
                    MissingRangesSource.Create(MissingRangesSourceType.EventDetailsFullRequestPacketTracker),
                    MissingRangesSource.Create(MissingRangesSourceType.PacketFlagsAlerter)
                    );
            }
        }

        /// <summary>
        /// Guards the creation of per-PMU DataStore entries in _pmuStores.
        /// </summary>
        private readonly object _lock = new object();

        private readonly ConcurrentDictionary<int, IDataStore> _pmuStores = new ConcurrentDictionary<int, IDataStore>();

        /// <summary>
        /// Registration order matters: a type resolves to the first entry listing it, and
        /// PreloadData creates components in this order.
        /// </summary>
        private readonly List<SharedTypeInfo> _sharedTypeInfo = new List<SharedTypeInfo>();

        // Indexable copy of _pmuStores.Values.
        private IList<IDataStore> _storesList;
        /// <summary>
        /// One persister per PMU id, added when its PmuContext is created and stopped and cleared
        /// by Close.
        /// </summary>
        private readonly ConcurrentDictionary<int, PmuStatePersister> _persisters = new ConcurrentDictionary<int, PmuStatePersister>();

        /// <summary>
        /// Lock objects per PMU id, created on first use and kept; shared by the packet map and
        /// missing-ranges creation functions.
        /// </summary>
        readonly ConcurrentDictionary<int, object> _mapCreateLocksByPmu = new ConcurrentDictionary<int, object>();
        readonly IRepoFactory _repoFactory;
        public DataStoreFactory(IRepoFactory repoFactory)
        {
            _repoFactory = repoFactory;
            // Register all partitioned data store classes below.
            _sharedTypeInfo.Add(new SharedTypeInfo(CreatePmuContext, typeof(IPmuContext), typeof(IPmuContextInternal)));
            _sharedTypeInfo.Add(new SharedTypeInfo(_ => new ScreenState(), typeof(IScreenState), typeof(IScreenStateInternal)));
            _sharedTypeInfo.Add(new SharedTypeInfo(_ => new GpsState(), typeof(IGpsState), typeof(IGpsStateInternal)));
            _sharedTypeInfo.Add(new SharedTypeInfo(CreateSdCardStatus, typeof(ISdCardStatus), typeof(ISdCardStatusInternal)));
            _sharedTypeInfo.Add(new SharedTypeInfo(CreateBatteryStatus, typeof(IBatteryStatus), typeof(IBatteryStatusInternal)));
            _sharedTypeInfo.Add(new SharedTypeInfo(_ => new BusyErrorStatus(), typeof(IBusyErrorStatusInternal), typeof(IBusyErrorStatus)));

            _sharedTypeInfo.Add(new SharedTypeInfo(GetCurrentSpeedState, typeof(ICurrentSpeedStateInternal), typeof(ICurrentSpeedState)));

            _sharedTypeInfo.Add(new SharedTypeInfo(GetSdMemoryStatus, typeof(ISdMemoryStatus), typeof(ISdMemoryStatusInternal)));
            _sharedTypeInfo.Add(new SharedTypeInfo(CreateMissingRangesInternal, typeof(IMissingRangesInternal))); // no external interface

            _sharedTypeInfo.Add(new SharedTypeInfo(CreatePacketInfoMap, typeof(IPacketInfoMap), typeof(IPacketInfoMapInternal)));
            _sharedTypeInfo.Add(new SharedTypeInfo(_ => new ParserConsumerEventWrapper(), typeof(ParserConsumerEventWrapper)));
            _sharedTypeInfo.Add(new SharedTypeInfo(_ => new CommandSentNotifierWrapper(), typeof (CommandSentNotifierWrapper)));
            _sharedTypeInfo.Add(new SharedTypeInfo(CreateNetworkState, typeof(INetworkStateInternal), typeof(INetworkState)));
            _sharedTypeInfo.Add(new SharedTypeInfo(CreatePmuStatistics, typeof(IPmuStatistics), typeof(IPmuStatisticsInternal)));

            _sharedTypeInfo.Add(new SharedTypeInfo(CreateCommStatus, typeof(ICommStatus), typeof(ICommStatusInternal)));

            _sharedTypeInfo.Add(new SharedTypeInfo(CreateLegacyMissingHarmList, typeof(IMissingHarmonicsLegacyListInternal)));
            _sharedTypeInfo.Add(new SharedTypeInfo(CreateMissingHarmList, typeof(IMissingHarmonicsListInternal)));
            _sharedTypeInfo.Add(new SharedTypeInfo(_ => new DetailedPacketTrackerState(), typeof(IDetailedPacketTrackerState)));

            _sharedTypeInfo.Add(new SharedTypeInfo(_ => new WaveformDownloaderState(), typeof(IWaveformDownloaderState)));

            _sharedTypeInfo.Add(new SharedTypeInfo(CreateC37118State, typeof(C37118State)));
            _sharedTypeInfo.Add(new SharedTypeInfo(_ => new DigitalIOState(), typeof(IDigitalIOState), typeof(IDigitalIOStateInternal)));
            _sharedTypeInfo.Add(new SharedTypeInfo(_ => new C37_118.Consumers.AlvedexToC37118Transmitter(_), typeof(C37_118.Consumers.AlvedexToC37118Transmitter)));
            _sharedTypeInfo.Add(new SharedTypeInfo(_ => new C37118OutputChannelState(_), typeof(IC37118OutputChannelState), typeof(IC37118OutputChannelStateInternal)));
            _sharedTypeInfo.Add(new SharedTypeInfo(_ => new UserCommandDispatcher(_), typeof(IUserCommandDispatcher), typeof(IUserCommandDispatcherInternal)));
        }

        /// <summary>
        /// create a data store for a PMU, by PMU's Id (which becomes the 'key' to this factory for this class).
        /// </summary>
        /// <param name="id">PMU's ID (which is unique in a WASA system)</param>
        /// <returns></returns>
        public IDataStore CreateForPmu(int id)
        {
            id.ThrowIfOutOfRange("id cannot be negative", 0, Int32.MaxValue);
           
            // Returns the existing store for the id or creates one under _lock; the components
            // inside are not created until requested.
            var returnObj = _pmuStores.GetOrAddSafe(_lock, id, i => new DataStore(this, i));
            _storesList = _pmuStores.Select(kvp=>kvp.Value).ToList();
            return returnObj;
        }

        /// <summary>
        /// Returns an empty list until the first CreateForPmu call.
        /// </summary>
        public IList<IDataStore> GetAllStores()
        {
            // There's nothing prohibiting the caller from writing to the list, but they really shouldn't do that.
            _storesList = _storesList ?? new List<IDataStore>();
            return _storesList;
        }
        public IDataStoreInternal CreateForPmuInternal(int id)
        {
            // The cast holds because every store this factory creates is a DataStore, which
            // implements IDataStoreInternal.
            return (IDataStoreInternal)CreateForPmu(id);
        }

        /// <summary>
        /// Restores connection quality and drop counters from the "network" cache. Without a cache,
        /// the state keeps its defaults.
        /// </summary>
        private NetworkState CreateNetworkState(int id)
        {
            var returnMe = new NetworkState();
            var dto = LoadStoreDTO<NetworkStateDTO>(id, "network");
            if (dto != null)
            {
                returnMe.ConnectionQualityPercent = dto.ConnectionQualityPercent;
                returnMe.MaxNumberOfFramesToRequest = dto.MaxNumberOfFramesToRequest;
                returnMe.TotalDropCount = dto.TotalDropCount;
                returnMe.TotalDropImpact = dto.TotalDropImpact;
            }
            
            return returnMe;
        }

        /// <summary>
        /// Restores packet counters and event times from the "statistics" cache, rebuilding each
        /// saved tick value as a UTC DateTime.
        /// </summary>
        PmuStatistics CreatePmuStatistics(int id)
        {
            var returnMe = new PmuStatistics();
            var dto = LoadStoreDTO<PmuStatisticsDTO>(id, "statistics");
            if (dto != null)
            {
                returnMe.NumberOfLostPackets = dto.NumberOfLostPackets;
                returnMe.NumberOfNewPackets = dto.NumberOfNewPackets;
                returnMe.NumberOfOldPackets = dto.NumberOfOldPackets;
                returnMe.NumberOfTimesDisconnected = dto.NumberOfTimesDisconnected;
                returnMe.TimeLastConnected = new DateTime(dto.TimeLastConnected, DateTimeKind.Utc);
                returnMe.TimeLastDisconnected = new DateTime(dto.TimeLastDisconnected, DateTimeKind.Utc);
                returnMe.TimeLastNewItemReceived = new DateTime(dto.TimeLastNewItemReceived, DateTimeKind.Utc);
                returnMe.TimeLastOldItemReceived = new DateTime(dto.TimeLastOldItemReceived, DateTimeKind.Utc);
                returnMe.TimeLastRequestSent = new DateTime(dto.TimeLastRequestSent, DateTimeKind.Utc);
                returnMe.TimeLastTooOldItemReceived = new DateTime(dto.TimeLastTooOldItemReceived, DateTimeKind.Utc);
            }

            return returnMe;
        }
    }
}
