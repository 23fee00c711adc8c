/*
 * Extension helpers over ICampaignRepo that answer campaign, contact and PMU questions. Each one
 * works either at the current UTC time from TimeProvider or at a given time.
 */
using Obtarel.Pmu.Entities.Comparers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public static class CampaignRepoExt
    {
        public static IList<Campaign> GetCurrentCampaignsForCustomer(this ICampaignRepo repo, Customer customer)
        {
            return repo.GetCampaignsForCustomer(customer, TimeProvider.UtcNow);
        }

        public static IList<Campaign> GetCurrentCampaignsForPmu(this ICampaignRepo repo, int pmuId, NotificationType type)
        {
            return repo.GetCampaignsForPmu(pmuId, TimeProvider.UtcNow, type);
        }

        public static IList<Contact> GetCurrentContactsForPmu(this ICampaignRepo repo, int pmuId, NotificationType type)
        {
            return GetContactsForPmu(repo, pmuId, TimeProvider.UtcNow, type);
        }

        public static IList<Contact> GetContactsForPmu(this ICampaignRepo repo, int pmuId, DateTime utcTime,
            NotificationType type)
        {
            // Contacts from every matching campaign are flattened and passed through Distinct with
            // default equality. A contact reached through two campaigns therefore appears once
            // only if its type's own equality treats the two copies as equal.
            return repo.GetCampaignsForPmu(pmuId, utcTime, type).SelectMany(campaign => repo.GetContactsForCampaign(campaign)).Distinct().ToList();
        }

        public static IList<int> GetSiblingPmusFromCampaigns(this ICampaignRepo repo, int pmuId, DateTime utcTime)
        {
            // Seeding the set with pmuId keeps the PMU itself in the result even when it belongs
            // to no campaign. The set also drops PMUs shared by several campaigns.
            var result = new HashSet<int>() { pmuId };
            foreach (var pmu in repo.GetCampaignsForPmu(pmuId, utcTime, NotificationType.None).SelectMany(campaign => repo.GetPmusInCampaign(campaign, utcTime)))
            {
                result.Add(pmu);
            };

            return result.ToList();
        }
    }
}
