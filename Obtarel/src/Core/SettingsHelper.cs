/*
 * Keeps one shared settings instance per derived type T and moves it to and from an XML file. Load
 * deserializes the file and raises SettingsReloaded. It falls back to a fresh default, written
 * back to disk, when the file is missing, unreadable or of another version. Saves run under one
 * lock and keep two generations of backups. They pause the optional file watcher so that the write
 * does not trigger a reload. Every new T, including Default, runs the constructor that resolves
 * the default path and creates its folder.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Obtarel.Extensions;
using log4net;

namespace Obtarel.Core
{
    /// <summary>
    /// Base class for saving/loading setting to xml.
    /// </summary>
    public abstract class SettingsHelper<T>
        where T : SettingsHelper<T>, new()
    {
        /// <summary>
        /// Static fields exist per closed generic type, so each T has its own logger, lock, current
        /// instance, event and watcher.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(T));
        private static readonly object _lock = new object();
        /// <summary>
        /// Created during type initialization, so the constructor, with its folder creation and
        /// watcher setup, runs before any Load.
        /// </summary>
        private static T _current = new T();
        public static event Action SettingsReloaded;

        private string _version;
        private string _defaultFileName;
        private static System.IO.FileSystemWatcher _fileSystemWatcher;

        protected virtual string GetVersion()
        {
            return "1.0";
        }

        /// <summary>
        /// Resolved lazily from GetVersion unless set. Having both get and set lets XmlSerializer
        /// store it, so the file records the version it was written with.
        /// </summary>
        public string Version
        {
            get
            {
                if (_version == null)
                {
                    _version = GetVersion();
                }
                return _version;
            }
            set { _version = value; }
        }

        public virtual string DefaultFileName
        {
            get
            {
                if (_defaultFileName == null)
                {
                    _defaultFileName = CreateDefaultFileName();
                    // Runs once per instance, on first access. A failure to create the folder is
                    // only logged.
                    EnsurePathExists(_defaultFileName);
                }
                return _defaultFileName;
            }
        }

        void EnsurePathExists(string path)
        {
            try
            {
                PathHelper.EnsureFolderExistsForFile(path);
            }
            catch (Exception ex)
            {
                Log.Error("Unable to create folder for path: " + path, ex);
            }
        }

        void InitSystemWatcher()
        {
            // The outer check avoids taking the lock on every construction; the inner check stops
            // two racing constructors from each creating a watcher.
            if (AutoReloadWhenFileChanges && _fileSystemWatcher == null)
            {
                lock (_lock)
                {
                    if (_fileSystemWatcher != null)
                    {
                        return;
                    }

                    var dir = Path.GetDirectoryName(DefaultFileName);
                    var fileName = Path.GetFileName(DefaultFileName);

                    EnsurePathExists(dir);

                    // Watches only the settings file's name inside its folder.
                    _fileSystemWatcher = new System.IO.FileSystemWatcher(dir, fileName);
                    _fileSystemWatcher.NotifyFilter = System.IO.NotifyFilters.LastWrite | System.IO.NotifyFilters.FileName;
                    _fileSystemWatcher.Changed += FileSystemWatcher_Changed;
                    // Created is handled as well as Changed, so replacing the file with a new one
                    // also triggers a reload.
                    _fileSystemWatcher.Created += FileSystemWatcher_Changed;
                    _fileSystemWatcher.EnableRaisingEvents = true;
                }
            }
        }


        public virtual bool AutoReloadWhenFileChanges
        {
            get { return false; }
        }

        public virtual bool RewriteOnVersionChange
        {
            get { return false; }
        }

        /// <summary>
        /// For a type named "Alpha.Beta.Gamma", builds
        /// &lt;base&gt;\Alpha.Beta\Alpha.Beta.Gamma.config. A type name without a dot uses the
        /// executing assembly's name as the subfolder.
        /// </summary>
        protected string CreateDefaultFileName()
        {
            var appName = Assembly.GetExecutingAssembly().GetName().Name;
            var typeName = GetType().FullName;
            var subFolder = appName;

            var parts = typeName.Split(new[] { '.' });
            if (parts.Length > 1)
            {
                subFolder = string.Join(".", parts.Take(2).ToArray());
            }

            return GetBaseSettingsFolder().EnsureEnd('\\') + subFolder + "\\" + typeName + ".config";
        }

        /// <summary>
        /// Tries PathHelper.AppDataRoamingPath first, then the XmlSettingsBasePath app setting, and
        /// finally the root of the current drive.
        /// </summary>
        protected virtual string GetBaseSettingsFolder()
        {
            var expandedPath = PathHelper.AppDataRoamingPath;

            if (!expandedPath.IsNullOrEmpty())
            {
                return expandedPath;
            }

            expandedPath = ConfigurationManager.AppSettings["XmlSettingsBasePath"];

            if (!expandedPath.IsNullOrEmpty())
            {
                return expandedPath;
            }

            return "\\";
        }

        [XmlIgnore]
        public string SettingsFileName
        {
            get { return _settingsFileName; }
            set { _settingsFileName = value; }
        }

        private string _settingsFileName;
        private DateTime dateCreated = TimeProvider.UtcNow;

        public DateTime DateCreated
        {
            get { return dateCreated; }
            set { dateCreated = value; }
        }

        public static T Current
        {
            get { return _current; }
        }

        protected SettingsHelper()
        {
            // XmlSerializer also calls this constructor before filling in values. SettingsFileName
            // is ignored by the serializer, so a loaded instance keeps the default path until Load
            // assigns the real one.
            _settingsFileName = DefaultFileName;


            InitSystemWatcher();
        }

        /// <summary>
        /// Returns a new instance on each access, never cached.
        /// </summary>
        public static T Default
        {
            get { return new T(); }
        }

        public static T Load(bool rewriteWithDefaultsOnFailure = true)
        {
            // Default is created only to read its default file name.
            Load(Default.DefaultFileName, rewriteWithDefaultsOnFailure);
            return Current;
        }

        public static void Load(string configFileName, bool rewriteWithDefaultsOnFailure = true)
        {
            Log.Info("Loading from ", configFileName);

            // Starts as a default instance, so a file that is missing still leaves defaults in
            // place.
            T settings = Default;

            if (File.Exists(configFileName))
            {
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(T));

                    using (TextReader reader = new StreamReader(configFileName))
                    {
                        settings = (T)serializer.Deserialize(reader);
                    }

                    // Compares against the version Current holds. A file at "1.0" read while
                    // GetVersion returns "2.0" is taken as an old version.
                    if (settings.Version != Current.Version)
                    {
                        if (settings.RewriteOnVersionChange)
                        {
                            Log.Info("Settings", "Old settings version found, reverting to defaults");
                            settings = Default;
                        }


                        // Both branches stamp the current version and a fresh DateCreated and then
                        // save, so the next load finds a matching version.
                        _current = settings;
                        _current.Version = Default.Version;
                        _current.DateCreated = Default.DateCreated;
                        Save(configFileName);

                    }
                    else
                    {
                        Log.Info("Loaded");
                        _current = settings;
                    }
                    _current.SettingsFileName = configFileName;
                }
                catch (Exception ex)
                {
                    Log.Error("Unable to load settings from " + (configFileName ?? "null"), ex);

                    // With rewriting turned off, the exception propagates. Current is left
                    // unchanged and SettingsReloaded is not raised.
                    if (rewriteWithDefaultsOnFailure)
                    {
                        _current = Default;
                        _current.SettingsFileName = configFileName;
                        Save(configFileName);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            else
            {
                Log.Warn("Settings file not found: ", configFileName);
                _current = Default;
                Save(configFileName);

            }

            // Every path that does not throw ends with Current pointing at the file it came from,
            // and then raises SettingsReloaded.
            Current.SettingsFileName = configFileName;

            OnSettingsReloaded();
        }

        public static void Save(string configFileName)
        {
            SaveSettings(Current, configFileName);
        }

        public static void SaveSettings(T settings, string configFileName)
        {
            lock (_lock)
            {
                try
                {
                    Log.Info("Saving settings to " + configFileName);

                    // Pausing the watcher keeps this write from firing Changed and reloading the
                    // file just written. The finally block always turns it back on.
                    if (_fileSystemWatcher != null)
                    {
                        _fileSystemWatcher.EnableRaisingEvents = false;
                    }

                    PathHelper.EnsureFolderExistsForFile(configFileName);
                    var serializer = new XmlSerializer(typeof(T));
                    CreateBackup(configFileName);
                    using (System.IO.TextWriter writer = new System.IO.StreamWriter(configFileName))
                    {
                        serializer.Serialize(writer, settings);
                    }

                    // Current takes the path even when a different settings instance was the one
                    // written.
                    Current.SettingsFileName = configFileName;
                }
                catch (Exception ex)
                {
                    // Failures are logged and not rethrown, so callers get no exception.
                    Log.Error("Unable to save settings", ex);
                }
                finally
                {
                    if (_fileSystemWatcher != null)
                    {
                        _fileSystemWatcher.EnableRaisingEvents = true;
                    }
                }

                Log.Info("Saved");
            }
        }

        /// <summary>
        /// Rotates the backups before an overwrite: an existing "x.config.bak" becomes
        /// "x.config.bak.prev", replacing any older one, and the current file is copied to
        /// "x.config.bak". Nothing happens when the file doesn't exist yet.
        /// </summary>
        private static void CreateBackup(string configFileName)
        {
            if (!System.IO.File.Exists(configFileName))
            {
                return;
            }

            var backupFile = configFileName + ".bak";

            if (System.IO.File.Exists(backupFile))
            {
                var backupOfBackupFile = backupFile + ".prev";

                if (System.IO.File.Exists(backupOfBackupFile))
                {
                    System.IO.File.Delete(backupOfBackupFile);
                }

                System.IO.File.Move(backupFile, backupOfBackupFile);
            }

            System.IO.File.Copy(configFileName, backupFile);
        }

        /// <summary>
        /// Replaces Current in memory only. Nothing is saved and no event is raised.
        /// </summary>
        public static void RevertToDefault()
        {
            _current = Default;
        }

        public static void Save()
        {
            // Saves to the file Current was last loaded from or saved to.
            Save(Current.SettingsFileName);
        }

        public override string ToString()
        {
            return typeof(T).FullName;
        }

        protected static void OnSettingsReloaded()
        {
            // Copying the delegate first keeps a handler that unsubscribes between the null check
            // and the call from causing a null invocation.
            var reloaded = SettingsReloaded;
            if (reloaded != null)
            {
                reloaded();
            }
        }

        void FileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            // Called on a FileSystemWatcher thread. It reloads from the default file name whatever
            // path changed, keeping the current settings if it cannot be read.
            try
            {
                Load(false);
            }
            catch (Exception ex)
            {
                Log.Warn("Unable to reload settings after file change", ex);
            }
        }

    }
}
