/*
 * Declares mapping between keys and URLs, with lookups in both directions and a get-or-create of a
 * key that also takes the creator's name.
 */
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Core;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public interface IUrlMappingRepo : IRepo<UrlMapping>
    {
        UrlMapping GetMappingForKey(string key);
        string GetUrlForKey(string key);
        string GetKeyForUrl(string url);
        string GetOrCreateKeyForUrl(string url, string createdBy);

        /// <summary>
        /// Both GetTrendUrl overloads take a time range and a list of devices. This one takes
        /// ValueDefinition rules, the next takes a quantities string. In both, trendpage and domain
        /// default to null.
        /// </summary>
        string GetTrendUrl(
        Range<long> range,
        List<ValueDefinition> rules,
        List<int> pmus,
        string trendpage = null,
        string domain = null
        );
        string GetTrendUrl(
            Range<long> range,
            string quantities,
            List<int> pmus,
            string trendpage = null,
            string domain = null);
    }
}
