/*
 * Turns URLs into short keys and back: UrlMapping.StringToId converts a key to the mapping's
 * numeric id, and IdToString converts an id back to a key. Lookups by URL use a stored hash plus a
 * full URL comparison. The class also builds trend-page URLs from a time range, channel names and
 * device ids.
 */
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.Comparers;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class UrlMappingRepo : BaseRepo<UrlMapping>, IUrlMappingRepo
    {
        public UrlMappingRepo(NhSessionWrapper wrapper) : base(wrapper)
        {
        }

        public UrlMapping GetMappingForKey(string key)
        {
            if (key.IsNullOrEmpty()) return null;
            long urlId = UrlMapping.StringToId(key); // extract ID from key first
            return Find(urlId); // find by id
        }

        public string GetUrlForKey(string key)
        {
            if (key.IsNullOrEmpty()) return null;
            long urlId = UrlMapping.StringToId(key);
            // Projects only the Url column, so the full entity is not loaded the way
            // GetMappingForKey loads it.
            return Session.Query<UrlMapping>().Where(map => map.Id == urlId).Select(map => map.Url).FirstOrDefault();
        }

        public string GetKeyForUrl(string url)
        {
            if (url.IsNullOrEmpty()) return null;
            var urlHash = UrlMapping.CalculateHash(url);
            var urlId = Session.Query<UrlMapping>().Where(map => map.UrlHash == urlHash && map.Url == url).Select(map => (long?)map.Id).FirstOrDefault();
            if (urlId == null) return null;
            return UrlMapping.IdToString(urlId.Value);
        }

        /// <summary>
        /// Returns the existing key when the URL is already mapped; otherwise it saves a new
        /// mapping and returns its Key.
        /// </summary>
        public string GetOrCreateKeyForUrl(string url, string createdBy)
        {
            var key = GetKeyForUrl(url);
            if (key != null) return key;
            var urlMapping = new UrlMapping(url, createdBy);
            Save(urlMapping);
            return urlMapping.Key;
        }

        public string GetTrendUrl(Range<long> range, List<ValueDefinition> rules, List<int> pmus, string trendpage = null, string domain = null)
        {
            // Sorts with QuantityPriorityComparer before Distinct, so prioritized channels lead
            // the comma-separated list and a channel name produced by several definitions appears
            // only once.
            var quantities = rules
                .OrderBy(v => v, new QuantityPriorityComparer()) // ensure that prioritized values are first in list
                .Select(ValueDefNameHelper.GetChannelNameFromDefinition) // Get channel name
                .Distinct()
                .ToList().StringJoin(",");
            return GetTrendUrl(range, quantities, pmus, trendpage, domain);
        }

        public string GetTrendUrl(Range<long> range, string quantities, List<int> pmus, string trendpage = null, string domain = null)
        {
            trendpage = trendpage ?? "trend";
            domain = domain ?? "http://www.pmu-portal.example";

            // Both ends become Unix seconds without milliseconds for the f and t parameters; a
            // pmus list of 3 and 7 becomes "3,7" in pm.
            var fromUnixTime = UnixTimeTag.DateTimeUTCToUnixTimeNoMs(range.Start);
            var toUnixTime = UnixTimeTag.DateTimeUTCToUnixTimeNoMs(range.End);
            var pmusString = pmus.StringJoin(",");
            return $"{domain}/users/{trendpage}/?pm={pmusString}&ch={quantities}&f={fromUnixTime}&t={toUnixTime}&gps=1&pu=1&x";
        }
    }
}
