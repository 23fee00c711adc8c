/*
 * Assigns numeric ids to estimation settings and keeps them in a protobuf file next to the mode
 * cache files, so the ids survive restarts. The constructor loads that file and continues
 * numbering after the highest loaded id. GetOrCreateId adds new settings under a lock and notifies
 * a background worker, whose SaveTask rewrites the whole file. Dispose stops the worker and runs
 * SaveTask once more.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using ProtoBuf;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Threading;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// A persisting id provider for estimation settings
    /// </summary>
    public class DiskSettingsIdProvider : IEstimationSettId, IDisposable
    {
        private readonly ConcurrentDictionary<EstimationSettings, long> _dict;
        /// <summary>
        /// The mode cache path is used as a prefix; when that path is empty, the file name is
        /// relative.
        /// </summary>
        private readonly string _modeCachePath = DiskModePersister.GetModeCachePath() + @"_EstimationSettings.pbufdb";

        private readonly object _createLock = new object();
        private readonly object _saveLock = new object();
        private readonly DelayedIdleWorker _bgSaver;
        private static readonly ILog Log = Logger.Get<DiskSettingsIdProvider>();

        public DiskSettingsIdProvider()
        {
            // A missing or unreadable file gives an empty dictionary, and numbering then starts at
            // 1.
            _dict = Load() ?? new ConcurrentDictionary<EstimationSettings, long>();
            _lastId = _dict.Values.DefaultIfEmpty(0L).Max();
            _bgSaver = new DelayedIdleWorker(SaveTask, 5000);
        }

        private ConcurrentDictionary<EstimationSettings, long> Load()
        {
            string filename = _modeCachePath;
            if (!File.Exists(filename))
                return null;
            try
            {
                using (FileStream fileStream = File.OpenRead(filename))
                {
                    // Only the settings list is stored; each id is read back from the setting's
                    // own Id property.
                    List<EstimationSettings> set = Serializer.Deserialize<List<EstimationSettings>>(fileStream);
                    var result = new ConcurrentDictionary<EstimationSettings, long>();
                    foreach (var setting in set)
                        result[setting] = setting.Id;
                    return result;
                }
            }
            catch (Exception exc)
            {
                Log.Error("While loading " + filename, exc);
                return null;
            }
        }

        /// <summary>
        /// Returns settings by their specific numeric identifier
        /// </summary>
        /// <param name="id">Zero identifies the default settings</param>
        /// <returns>null if the identifier is not found</returns>
        public EstimationSettings FindById(long id)
        {
            // Scans every entry in turn, so the cost grows with the number of known settings.
            return _dict.FirstOrDefault((kvp) => kvp.Value == id).Key;
        }

        public long? GetId(EstimationSettings settings)
        {
            long id;
            return _dict.TryGetValue(settings, out id) ? id : (long?)null;
        }

        /// <summary>
        /// Double-checked: the first lookup skips the lock when the settings already have an id,
        /// and the second, inside _createLock, keeps two threads from giving the same new settings
        /// two ids. Notify runs only when the first lookup missed.
        /// </summary>
        public long GetOrCreateId(EstimationSettings settings)
        {
            long rv;
            if (!_dict.TryGetValue(settings, out rv))
            {
                lock (_createLock)
                {
                    if (!_dict.TryGetValue(settings, out rv))
                    {
                        _version++;
                        // Ids start at 1, or after the highest id loaded from disk.
                        rv = ++_lastId;
                        _dict[settings] = rv;
                    }
                }
                _bgSaver.Notify();
            }
            return rv;
        }

        /// <summary>
        /// _version counts created ids; _lastSavedVersion records its value at the last successful
        /// save.
        /// </summary>
        private long _lastId, _version, _lastSavedVersion;
        private void SaveTask()
        {
            // _saveLock keeps a background save and the final save in Dispose from writing the
            // same files at once. The key list is taken from the live dictionary, so an id created
            // during a write is picked up by a later save after its own Notify.
            lock (_saveLock)
            {
                try
                {
                    string filename = _modeCachePath;
                    using (FileStream fileStream = File.Create(filename + ".temp"))
                    {
                        List<EstimationSettings> settings = _dict.Select(kvp => kvp.Key).ToList();
                        Serializer.Serialize(fileStream, settings);
                    }
                    // The existing file is moved aside before the new one takes its name, since
                    // File.Move fails when the destination exists.
                    if (File.Exists(filename))
                        File.Move(filename, filename + ".old");
                    File.Move(filename + ".temp", filename);
                    if (File.Exists(filename + ".old"))
                        File.Delete(filename + ".old");

                    _lastSavedVersion = _version;

                }
                catch (Exception exc)
                {
                    Log.Error("While saving", exc);
                }
            }
        }

        public void Dispose()
        {
            // The worker is disposed before the final SaveTask, which then writes every id created
            // so far.
            _bgSaver.Dispose();
            SaveTask();
        }
    }
}
