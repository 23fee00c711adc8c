/*
 * Builds NHibernate session factories for a common database and four partition databases
 * (measurement, counter, misc data, aggregation), and later creates their tables. Each public
 * Create...SessionFactory method passes a list of entity types and a callback to the private
 * CreateSessionFactory. That method loads one embedded hbm.xml mapping resource per type, hands
 * the Configuration to the callback so it is kept in a static property, and then builds the
 * factory. The Create...DbSchema methods reuse those stored configurations, so each needs its
 * matching factory method to have run first; until then the stored configuration is null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Tool.hbm2ddl;
using NHibernate.Type;
using NHibernate.UserTypes;
using Obtarel.Core;
using Obtarel.Pmu.Entities;

using Obtarel.Pmu.Data.Caching;

namespace Obtarel.Pmu.Data.Configuration
{
    class Init
    {
        static ILog Log = LogManager.GetLogger(typeof(Init));

        static void EnsureBytecodeProviderReferenced()
        {
        }


        /// <summary>
        /// Cache for the SQLite file name; it stays null until the property is first read.
        /// </summary>
        static string _dbFile;
        public static string SQLiteDbFileName
        {
            get
            {
                // The name is read from settings only once and then kept, so a later change to the
                // setting is not seen, and the folder check runs only on that first read.
                if(_dbFile == null)
                {
                    _dbFile = SettingsHelper<Settings>.Current.SQLiteDbName;
                    PathHelper.EnsureFolderExistsForFile(_dbFile);
                }
                return _dbFile;
            }
        }


        /// <summary>
        /// The callback stores the configuration in CommonDbConfig, which CreateCommonDbSchema
        /// later uses to generate the common tables.
        /// </summary>
        public static ISessionFactory CreateSessionFactory()
        {
            return CreateSessionFactory(
                GetCommonTableTypes(),
                cfg => CommonDbConfig = cfg
            );
        }

        /// <summary>
        /// When separateCache is false, the four cache tables are mapped into the measurement
        /// partition. When it is true, they are left out here and are only mapped by
        /// CreateAggrDataPartitionSessionFactory.
        /// </summary>
        public static ISessionFactory CreateMeasPartitionSessionFactory(bool separateCache)
        {
            return CreateSessionFactory(
                GetMeasPartitionTableTypes(separateCache),
                cfg => MeasPartitionDbConfig = cfg
            );
        }

        public static ISessionFactory CreateCounterPartitionSessionFactory()
        {
            return CreateSessionFactory(
                GetCounterPartitionTableTypes(),
                cfg => CounterPartitionDbConfig = cfg
            );
        }

        public static ISessionFactory CreateMiscDataPartitionSessionFactory()
        {
            return CreateSessionFactory(
                GetMiscDataPartitionTableTypes(),
                cfg => MiscDataPartitionDbConfig = cfg
            );

        }

        public static ISessionFactory CreateAggrDataPartitionSessionFactory()
        {
            return CreateSessionFactory(
                GetAggrPartitionTableTypes(),
                cfg => AggrPartitionDbConfig = cfg
            );

        }

        /// <summary>
        /// The configuration is handed to the callback before BuildSessionFactory runs, so it is
        /// stored even if the build then throws.
        /// </summary>
        static ISessionFactory CreateSessionFactory(IEnumerable<Type> typesToInclude, Action<NHibernate.Cfg.Configuration> callback)
        {
            Log.Info("Creating the session factory singleton");

            var cfg = new NHibernate.Cfg.Configuration();
            // Configure() with no arguments reads the default NHibernate configuration source
            // (connection, dialect and so on), and the mappings are added on top of it.
            cfg.Configure();

            var a = typeof(Init).Assembly;
            // The assembly's simple name prefixes each resource name. For example, PmuDevice
            // resolves to "<assembly name>.Mapping.PmuDevice.hbm.xml". Only Type.Name is used, so
            // the type's namespace plays no part, and the Caching types also resolve under
            // Mapping.
            var ans = a.GetName().Name;

            foreach (Type t in typesToInclude)
            {
                var name = t.Name;
                Log.Info(" -> Adding db mapping for table '", name, "'");
                cfg.AddResource(string.Format(@"{0}.Mapping.{1}.hbm.xml", ans, name), a);
            }

            // Stores the configuration for the later schema methods.
            callback(cfg);

            Log.Info("Building...");
            ISessionFactory factory = null;
            try
            {
                factory = cfg.BuildSessionFactory();
                Log.Info("Session factory initialized.");
            }
            catch (Exception ex)
            {
                Log.Error("Unable to build NH session factory", ex);
                // A bare throw rethrows the same exception after logging, so the caller still sees
                // the original stack trace.
                throw;
            }
            return factory;
        }

        /// <summary>
        /// Returns a fixed array, so every call yields the same entities in the same order for the
        /// common database.
        /// </summary>
        public static IEnumerable<Type> GetCommonTableTypes()
        {
            return new[] { 
                    typeof(DbMeta), 
                    typeof(GpsLocation),
                    typeof(PmuDevice),
                    typeof(Obtarel.Pmu.Entities.SystemEvent),
                    typeof(Obtarel.Pmu.Entities.ValueDefinition),
                    typeof(Obtarel.Pmu.Entities.AnalysisRule),
                    typeof(Obtarel.Pmu.Entities.DeviceRequest),
                    typeof(Obtarel.Pmu.Entities.ExportRequest),
                    typeof(Obtarel.Pmu.Entities.WaveformRequest),

                    // asset setup:
                    typeof(Obtarel.Pmu.Entities.Event),
                    typeof(Obtarel.Pmu.Entities.MeasurementGroup),
                    typeof(Obtarel.Pmu.Entities.Clamp),
                    typeof(Obtarel.Pmu.Entities.MeasurementSetup),

                    typeof(Obtarel.Pmu.Entities.Customer),
                    typeof(Obtarel.Pmu.Entities.Contact),
                    typeof(Obtarel.Pmu.Entities.Campaign),

                    typeof(Obtarel.Pmu.Entities.CampaignContactAssociation),
                    typeof(Obtarel.Pmu.Entities.CampaignPmuDeviceAssociation),

                    typeof(Obtarel.Pmu.Entities.LocalTriggerData),
                    typeof(Obtarel.Pmu.Entities.UrlMapping),
                    typeof(Obtarel.Pmu.Entities.EventGroup),
                    typeof(Obtarel.Pmu.Entities.PendingPmuSettingUpload),
                    typeof(Obtarel.Pmu.Entities.C37linkConfig),
                    typeof(Obtarel.Pmu.Entities.C37powerLine),
                    typeof(Obtarel.Pmu.Entities.CustomPmuLink),

                    // asset: alarms
                        typeof(Obtarel.Pmu.Entities.PmuAlarmEntry),                        
                            typeof(Obtarel.Pmu.Entities.ModeEvent),
                            typeof(Obtarel.Pmu.Entities.DiffEvent),
                            typeof(Obtarel.Pmu.Entities.DistanceEvent),
                                typeof(Obtarel.Pmu.Entities.DistanceZone),
                            typeof(Obtarel.Pmu.Entities.SheddingEvent),

                        typeof(Obtarel.Pmu.Entities.ChannelMapping),

                    typeof(Obtarel.Pmu.Entities.TableVersion),

                    typeof(Obtarel.Pmu.Entities.EstimationSettings),
                    typeof(Obtarel.Pmu.Entities.ModeDetectionRule)
                    
                };
        }

        /// <summary>
        /// This is an iterator, so the list is rebuilt on each enumeration. DbConfig is always
        /// included, and the cache types are added only when the caller does not want a separate
        /// cache database.
        /// </summary>
        public static IEnumerable<Type> GetMeasPartitionTableTypes(bool separateCache)
        {
            yield return typeof(MeasurementPacket);
            yield return typeof(PhasorMeasurement);
            yield return typeof(UniqueIdMapping);

            yield return typeof(DbConfig);

            if (!separateCache)
            {
                yield return typeof(Cache60x1s); 
                yield return typeof(Cache60x1m);
                yield return typeof(Cache24x1h);
                yield return typeof(CacheInvalidationRequest);
            }
        }

        /// <summary>
        /// Entity types for the misc data partition.
        /// </summary>
        public static IEnumerable<Type> GetMiscDataPartitionTableTypes()
        {
            yield return typeof (Aggregate);
            yield return typeof (Sample);
            yield return typeof (ModeCacheBlock);
        }

        /// <summary>
        /// Entity types for the counter partition.
        /// </summary>
        public static IEnumerable<Type> GetCounterPartitionTableTypes()
        {
            yield return typeof (FrameInfo);
            yield return typeof (HarmCounterInfo);
        }

        /// <summary>
        /// These are the same four cache types that GetMeasPartitionTableTypes yields when
        /// separateCache is false.
        /// </summary>
        public static IEnumerable<Type> GetAggrPartitionTableTypes()
        {
            yield return typeof(Cache60x1s);
            yield return typeof(Cache60x1m);
            yield return typeof(Cache24x1h);
            yield return typeof(CacheInvalidationRequest);
        }

        /// <summary>
        /// These properties are set only through the factory callbacks, and each holds the
        /// configuration from the most recent call of its factory method.
        /// </summary>
        static NHibernate.Cfg.Configuration CommonDbConfig { get; set; }
        static NHibernate.Cfg.Configuration MeasPartitionDbConfig { get; set; }
        static NHibernate.Cfg.Configuration CounterPartitionDbConfig { get; set; }
        static NHibernate.Cfg.Configuration MiscDataPartitionDbConfig { get; set; }
        static NHibernate.Cfg.Configuration AggrPartitionDbConfig { get; set; }

        /// <summary>
        /// Each database kind has its own lock. Two schema writes for the same kind run one after
        /// the other, while writes for different kinds may run at the same time.
        /// </summary>
        static object _commonPartitionDbConfigLock = new object();
        public static void CreateCommonDbSchema(ISession session)
        {
            lock (_commonPartitionDbConfigLock)
            {
                WriteDbSchema(session, CommonDbConfig, PathHelper.AppDataRoamingPath + "schemaCommon.ddl");                
            }
        }


        static object _measPartitionDbConfigLock = new object();
        public static void CreateMeasPartitionDbSchema(ISession session)
        {
            lock (_measPartitionDbConfigLock)
            {
                WriteDbSchema(session, MeasPartitionDbConfig, PathHelper.AppDataRoamingPath + "schemaMeasPartition.ddl");                
            }
        }


        static object _counterPartitionDbConfigLock = new object();
        public static void CreateCounterPartitionDbSchema(ISession session)
        {
            lock (_counterPartitionDbConfigLock)
            {
                WriteDbSchema(session, CounterPartitionDbConfig, PathHelper.AppDataRoamingPath + "schemaCounterPartition.ddl");                
            }
        }


        static object _miscDataPartitionDbConfigLock = new object();
        public static void CreateMiscDataPartitionDbSchema(ISession session)
        {
            lock (_miscDataPartitionDbConfigLock)
            {
                WriteDbSchema(session, MiscDataPartitionDbConfig, PathHelper.AppDataRoamingPath + "schemaMiscDataPartition.ddl");                
            }
        }


        static object _aggrPartitionDbConfigLock = new object();
        public static void CreateAggrPartitionDbSchema(ISession session)
        {
            lock (_aggrPartitionDbConfigLock)
            {
                WriteDbSchema(session, AggrPartitionDbConfig, PathHelper.AppDataRoamingPath + "schemaAggrPartition.ddl");
            }
        }


        /// <summary>
        /// The connection is taken from the given session, so the tables are created in whatever
        /// database that session is open on.
        /// </summary>
        static void WriteDbSchema(ISession session, NHibernate.Cfg.Configuration c, string debugFileName)
        {
            var schemaExport = new SchemaExport(c);

            Log.Info("Creating tables...");
            // The arguments are script=false (the DDL is not echoed), export=true (it is executed
            // against the database) and justDrop=false (the mapped tables are dropped and then
            // created). Any data in those tables is therefore lost. A null output writer means no
            // DDL text is written out.
            schemaExport.Execute(false, true, false, session.Connection, null);
        }


        




        /// <summary>
        /// The common tables are recreated in place through a short-lived session from
        /// SessionManager's common factory, and this depends on CommonDbConfig already being set.
        /// The partitioned databases are not recreated here; their managers are asked to destroy
        /// all partitions.
        /// </summary>
        public static void RecreateSchema()
        {
            using (var session = SessionManager.Instance.CommonSessionFactory.OpenSession())
                CreateCommonDbSchema(session);



            SessionManager.Instance.MeasPartitionManager.DestroyAllPartitionsChuckNorrisStyle();
            SessionManager.Instance.CounterPartitionManager.DestroyAllPartitionsChuckNorrisStyle();
            SessionManager.Instance.MiscDataPartitionManager.DestroyAllPartitionsChuckNorrisStyle();
            // The aggregation partitions are destroyed only when the cache lives in its own
            // database. Otherwise the cache tables sit inside the measurement partitions, which
            // were destroyed above.
            if(SettingsHelper<Settings>.Current.SqlServer.SeparateCacheDb)
            {
                SessionManager.Instance.AggrPartitionManager.DestroyAllPartitionsChuckNorrisStyle();
            }


        }


    }


}
