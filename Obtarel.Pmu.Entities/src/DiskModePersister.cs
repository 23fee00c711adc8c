/*
 * Persists mode cache entries as one protobuf file per key, in the folder named by the
 * ModeCacheDictPath setting, so a cache can reload and enumerate them. GetFileFromKey encodes the
 * key in the file name and GetKeyFromFile parses it back, and both Enumerate and Load rely on that
 * naming. A save writes a temporary file and swaps it into place. Loading and saving log errors
 * instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using log4net;
using ProtoBuf;
using Obtarel.Caching;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Entities
{
    public class DiskModePersister :IPersister<ModeCacheKey, ModeCacheData>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DiskModePersister));

        /// <summary>
        /// A missing or empty setting yields an empty path. Otherwise the path gets a trailing
        /// backslash, because file names are appended to it directly, and the folder is created.
        /// </summary>
        public static string GetModeCachePath()
        {
            string modeCachePath = ConfigurationManager.AppSettings[@"ModeCacheDictPath"] ?? "";
            if (!modeCachePath.IsNullOrEmpty())
            {
                modeCachePath = modeCachePath.EnsureEnd('\\');
                PathHelper.EnsureFolderExistsForFolder(modeCachePath);
            }
            return modeCachePath;
        }

        static readonly string Ext = ".pbufx";

        private readonly string _modeCachePath = GetModeCachePath();

        /// <summary>
        /// PmuId 42, Timestamp 1000, Quantity 7 and settings id 3 give
        /// P00042-T1000-Q7-E3-modecache; only the PMU id is padded, to five digits.
        /// </summary>
        private string GetFileFromKey(ModeCacheKey key)
        {
            return _modeCachePath + string.Format(@"P{0:00000}-T{1}-Q{2}-E{3}-modecache", key.PmuId, key.Timestamp, key.Quantity, (int)key.EstimationSettingsId);
        }

        /// <summary>
        /// The pattern is not anchored and accepts digits only, so a name with extra text around
        /// the key still matches.
        /// </summary>
        static readonly Regex _keyRegex = new Regex("P(?<pmuid>\\d+)-T(?<time>\\d+)-Q(?<qty>\\d+)-E(?<settid>\\d+)-modecache", RegexOptions.Compiled);

        /// <summary>
        /// A name that does not match gives ModeCacheKey.Invalid. So does a number too large for
        /// int or long, because Parse throws and the catch handles it. The constructor takes the
        /// settings id, time, quantity and PMU id in that order.
        /// </summary>
        private ModeCacheKey GetKeyFromFile(string file)
        {
            string fileName = Path.GetFileNameWithoutExtension(file) ?? "";
            Match m = _keyRegex.Match(fileName);
            if (!m.Success)
                return ModeCacheKey.Invalid;

            try
            {
                int pmuId = int.Parse(m.Groups["pmuid"].Value);
                long time = long.Parse(m.Groups["time"].Value);
                long qty = long.Parse(m.Groups["qty"].Value);
                long settId = long.Parse(m.Groups["settid"].Value);
                return new ModeCacheKey(settId, time, qty, pmuId);
            }
            catch
            {
                return ModeCacheKey.Invalid;
            }
        }

        /// <summary>
        /// Runs lazily: each matching file name is turned back into a key and loaded from its
        /// .pbufx file. Unparsable names are skipped, and a missing or failed load gives null,
        /// which NonNull drops.
        /// </summary>
        public IEnumerable<ModeCacheData> Enumerate()
        {
            return Directory.EnumerateFiles(_modeCachePath)
                .Select(GetKeyFromFile)
                .Where(key => !key.IsInvalid)
                .Select(Load)
                .NonNull();
        }

        /// <summary>
        /// Returns null when the file is absent or cannot be deserialized; the key passed in
        /// becomes the Id of the data.
        /// </summary>
        public ModeCacheData Load(ModeCacheKey key)
        {
            string filename = GetFileFromKey(key) + Ext;
            if (!File.Exists(filename))
                return null;
            try
            {
                using (FileStream fileStream = File.OpenRead(filename))
                {
                    Dictionary<long, ModeList> modesObj = Serializer.Deserialize<Dictionary<long, ModeList>>(fileStream);
                    return new ModeCacheData(key, modesObj);
                }
            }
            catch (Exception exc)
            {
                Log.Error("While loading " + filename, exc);
                return null;
            }
        }

        public void Save(IEnumerable<BorrowedCacheItem<ModeCacheKey, ModeCacheData>> values)
        {
            foreach (var cacheItem in values)
            {
                Save(cacheItem);
            }
        }
        /// <summary>
        /// Passes the item's data to Save(ModeCacheData) through AtomicReadValue.
        /// </summary>
        public void Save(BorrowedCacheItem<ModeCacheKey, ModeCacheData> value)
        {
            value.AtomicReadValue(Save);
        }

        /// <summary>
        /// Errors are logged and swallowed, so the caller is not told when a save fails.
        /// </summary>
        public void Save(ModeCacheData data)
        {
            string filename = GetFileFromKey(data.Id);
            try
            {
                using (FileStream fileStream = File.Create(filename + ".temp", 16384))
                {
                    Serializer.Serialize(fileStream, data.Modes);
                }
                // The existing file is moved aside before the new one takes its name, since
                // File.Move fails when the destination exists; the .old copy is deleted only after
                // the swap.
                if(File.Exists(filename + Ext))
                    File.Move(filename + Ext, filename + ".old");
                File.Move(filename + ".temp", filename + Ext);
                if(File.Exists(filename + ".old"))
                    File.Delete(filename + ".old");
            }
            catch (Exception exc)
            {
                Log.Error($"While serializing {data.Id} ({data.Modes.Count} modes) to {filename}", exc);
            }
        }

        public void Dispose()
        {
        }
    }
}
