/*
 * Reads and writes campaigns, the PMUs and contacts linked to them, and the notification
 * recipients derived from those links, all through the session inherited from the base repository.
 * Time-bound queries convert the given UTC time to ticks and treat a campaign or PMU link as
 * active when Started < ticks and Ended is null or greater than ticks. Notification methods merge
 * a cached admin contact list with contacts of active campaigns on the relevant PMUs, then dedupe
 * by Id. CreateCampaign saves the campaign before adding its contact and PMU links.
 */
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.Comparers;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Collections;
using Obtarel.Extensions;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Pmu.Data.Repositories
{
  class CampaignRepo : BaseRepo<Campaign>, ICampaignRepo
  {
    private static readonly ILog Log = Logger.Get<Campaign>(); 

    public CampaignRepo(NhSessionWrapper sessionWrapper) : base(sessionWrapper)
    {
    }

    public IList<Campaign> GetAllCampaignsForCustomer(Customer customer)
    {
      return Session.Query<Campaign>().Where(c => c.ParentCustomer == customer).ToList();
    }

    public IList<Campaign> GetCampaignsForCustomer(Customer customer, DateTime utcTime)
    {
      // Both bounds are strict: with Started=100 and Ended=200, ticks 150 matches, but 100 and 200
      // do not. A null Ended means the campaign is still open.
      var ticks = utcTime.Ticks;

      return
          Session.Query<Campaign>()
              .Where(c => c.ParentCustomer == customer && c.Started < ticks && (c.Ended == null || c.Ended > ticks))
              .ToList();
    }

    public IList<int> GetPmusInCampaign(Campaign campaign)
    {
      return
          Session
              .Query<CampaignPmuDeviceAssociation>()
              .Where(c => c.Campaign == campaign)
              .Select(c => c.PmuId)
              .ToList();
    }

    public IList<int> GetPmusInCampaign(Campaign campaign, DateTime utcTime)
    {
      // The time filter applies to each PMU's link, not to the campaign's own dates.
      var ticks = utcTime.Ticks;

      return
          Session
              .Query<CampaignPmuDeviceAssociation>()
              .Where(c => c.Campaign == campaign && c.Started < ticks && (c.Ended == null || c.Ended > ticks))
              .Select(c => c.PmuId)
              .ToList();
    }

    /// <summary>
    /// A PMU qualifies only when both its link and the campaign are active at the given time.
    /// Results follow the order in which the PMU links started.
    /// </summary>
    public IList<Campaign> GetCampaignsForPmu(int pmuId, DateTime utcTime, NotificationType type)
    {
      var ticks = utcTime.Ticks;

      var query = Session
            .Query<CampaignPmuDeviceAssociation>()
            .Where(c => c.PmuId == pmuId
                && c.Started < ticks && (c.Ended == null || c.Ended > ticks)
                && c.Campaign.Started < ticks && (c.Campaign.Ended == null || c.Campaign.Ended > ticks));

      // NONE skips the blocked-notification filter. Otherwise a campaign is dropped if any bit of
      // type is set in its BlockedNotifications.
      if (type != NotificationType.NONE)
      {
        query = query.Where(c => (c.Campaign.BlockedNotifications & type) == 0);
      }

      return query
            .OrderBy(c => c.Started)
            .Select(c => c.Campaign)
            .ToList();
    }


    public IList<Campaign> GetCampaignsForPmu(int pmuId)
    {
      return
          Session
            .Query<CampaignPmuDeviceAssociation>()
            .Where(c => c.PmuId == pmuId)
            .OrderBy(c => c.Started)
            .Select(c => c.Campaign)
            .ToList();
    }

    /// <summary>
    /// PMUs with no active link are missing from the dictionary rather than mapped to an empty
    /// list. A PMU linked twice to the same campaign gets it twice.
    /// </summary>
    public IDictionary<int, IList<Campaign>> GetCampaignsForPmus(IList<int> pmus, DateTime utcTime, NotificationType type)
    {
      var ticks = utcTime.Ticks;

      var query = Session
        .Query<CampaignPmuDeviceAssociation>()
        .Where(c => pmus.Contains(c.PmuId) && c.Started < ticks && (c.Ended == null || c.Ended > ticks)
                && c.Campaign.Started < ticks && (c.Campaign.Ended == null || c.Campaign.Ended > ticks));

      if (type != NotificationType.NONE)
      {
        query = query.Where(c => (c.Campaign.BlockedNotifications & type) == 0);
      }

      // The lookup is built in memory after ToList, and each PMU's list keeps the link start order
      // set by OrderBy.
      var campaigns = query.OrderBy(c => c.Started)
        .Select(c => new { c.PmuId, c.Campaign })
        .ToList()
        .ToLookup(g => g.PmuId, g => g.Campaign)
        .ToDictionary(g => g.Key, g => (IList<Campaign>)g.ToList());
      return campaigns;
    }

    public IList<Contact> GetContactsForCampaign(Campaign campaign)
    {
      return Session.Query<CampaignContactAssociation>().Where(c => c.Campaign == campaign).Select(c => c.Contact).ToList();
    }

    /// <summary>
    /// Unlike the overload above, this one checks only the campaign's dates, not the PMU links.
    /// Distinct collapses campaigns reached through several PMUs.
    /// </summary>
    public IList<Campaign> GetCampaignsForPmus(IEnumerable<int> pmuIds, DateTime utcTime)
    {
      var ticks = utcTime.Ticks;

      return Session.Query<CampaignPmuDeviceAssociation>()
          .Where(c => pmuIds.Contains(c.PmuId) 
                && c.Campaign.Started < ticks && (c.Campaign.Ended == null || c.Campaign.Ended > ticks))
          .OrderBy(c => c.Campaign.Started)
          .Select(c => c.Campaign)
          .Distinct()
          .ToList();
    }

    public void AddContactToCampaign(Campaign camp, Contact cont)
    {
       // No existing pair is looked up first, so calling this twice saves two association rows.
       Session.Save(new CampaignContactAssociation() { Campaign = camp, Contact = cont });
    }

    public void RemoveContactFromCampaign(Campaign campaign, Contact contact)
    {
      // The bulk HQL delete removes every association row for the pair, including duplicates.
      string qs = "delete from CampaignContactAssociation x where x.Campaign_id = :campaignId and x.Contact_id = :contactId";
      Session.NhSession.CreateQuery(qs)
        .SetParameter("campaignId", campaign.Id)
        .SetParameter("contactId", contact.Id)
        .ExecuteUpdate();
    }

    private void AddPmuToCampaign(Campaign campaign, int pmuId)
    {
      Session.Save(new CampaignPmuDeviceAssociation() { Campaign = campaign, PmuId = pmuId });
    }

    public Campaign CreateCampaign(string name, string createdBy, DateTime createdOn,
                                         Customer customer, IEnumerable<int> pmus, IEnumerable<Contact> contacts)
    {
      // Numbers are per customer: Max+1, or 1 when the customer has none, because the nullable
      // cast makes Max yield null on an empty set. Existing numbers 1, 2, 5 give 6.
      var campaignNumber = Session.Query<Campaign>().Where(c => c.ParentCustomer == customer).Max(c => (int?)c.Number) ?? 0;
      campaignNumber++;

      var campaign = new Campaign { Name = name, CreatedBy = createdBy, Started = createdOn.Ticks,
        ParentCustomer = customer,
        Number = campaignNumber
      };

      // The campaign is saved before the association rows that reference it are created.
      Save(campaign);

      foreach (var contact in contacts)
      {
        AddContactToCampaign(campaign, contact);
      }

      foreach (var pmu in pmus)
      {
        AddPmuToCampaign(campaign, pmu);
      }

      return campaign;
    }

    /// <summary>
    /// This static field is shared by all instances. It is filled on the first GetAdminContacts
    /// call and reused after that without re-querying.
    /// </summary>
    private static IIndexable<Contact> _adminContacts;

    public IIndexable<Contact> GetAdminContacts()
    {
      if (_adminContacts == null)
      {
        _adminContacts = Session.Query<Contact>().Where(c => c.IsAdmin).ToList().AsIndexable();
      }
      return _adminContacts;
    }

    public List<int> GetRefPmusForCampaign(Campaign campaign)
    {
      // Reference PMUs are picked by the IsRefPmu flag on the link, with no time filter.
      return Session
        .Query<CampaignPmuDeviceAssociation>()
        .Where(c => c.Campaign == campaign && c.IsRefPmu)
        .Select(c => c.PmuId)
        .Distinct()
        .ToList();
    }

    /// <summary>
    /// Produces one entry per (campaign, reference PMU) pair. Each entry holds every PMU linked to
    /// that campaign at the timestamp. Campaigns with no reference PMU add nothing.
    /// </summary>
    public List<CampaignRefPmuInfo> GetRefPmuLists(List<int> pmus, DateTime timestamp)
    {
      List<CampaignRefPmuInfo> campRefPmuLists = new List<CampaignRefPmuInfo>();

      // NONE disables the blocked-notification filter. Campaigns shared by several PMUs are
      // flattened and deduped by Id.
      foreach (var camp in GetCampaignsForPmus(pmus, timestamp, NotificationType.NONE).SelectMany(x => x.Value).Distinct(c => c.Id).ToList())
      {
        List<int> refPmus = GetRefPmusForCampaign(camp);
        if (refPmus.Count == 0)
          continue;

        var campPmus = GetPmusInCampaign(camp, timestamp).ToList();   // svi pmu ids u ovoj kampanji

        foreach (int refPmu in refPmus)
        {
          campRefPmuLists.Add(new CampaignRefPmuInfo(camp, refPmu, campPmus.AsIndexable()));
        }
      }
      return campRefPmuLists;
    }

    public IList<DiffEventNotificationInfo> GetNotificationsForDiffEvent(DiffEvent e)
    {
      Log.Info("- GetNotificationsForDiffEvent  ", e.Id);

      // Recipients are computed for both sides of the event at its start time.
      var pmus = new List<int> { e.LeftPmuId, e.RightPmuId };
      var time = e.TimeStarted.ToDateTimeUtc();

      var adminContacts = SessionWrapper.GetRepo<ICampaignRepo>().GetAdminContacts().ToList();
      // Admins are always included; campaign contacts are added only when the event is not hidden.
      if (!e.Hide)
      {
        var contacts = GetNonAdminContactsForPmus(pmus, time.Ticks);
        adminContacts.AddRange(contacts);
      }

      // Admins come first, so when a contact appears in both lists, the admin entry is the one
      // kept.
      adminContacts = adminContacts.Distinct(u => u.Id).ToList(); // - joined admin and pmus user lists

      Log.Info("- Users: ", adminContacts.Select(u => u.Name).StringJoin(","));

      var res = new List<DiffEventNotificationInfo>();
      foreach (var contact in adminContacts)
      {
        res.Add(new DiffEventNotificationInfo { 
          Event = e,
          User = contact
        });
      }

      return res;
    }

    public IList<EventNotificationInfo> GetNotificationsForGroup(EventGroup g)
    {
      Log.Debug("- GetNotificationsForGroup  ", g.Id);

      // Events marked MustNotSend are dropped before the rules and PMUs are gathered.
      var events = SessionWrapper.GetRepo<IEventRepo>()
        .GetEventsInGroup(g)
        .ToList()
        .Where(e => EventGroupRepo.IsReadyToSend(e) != EventGroupRepo.EventDurationState.MustNotSend)
        .ToList();

      var defs = events.Select(e => e.AnalysisRule.LeftValue).ToList();
      var eventsByPmu = events.ToLookup(r => r.PmuId);
      // The group's PMU set comes from each rule's left-value PMU, while events are keyed by the
      // event's own PmuId.
      var rulesByPmu = defs.ToLookup(r => r.PmuId);

      if (Log.IsDebugEnabled)
      {
        Log.Debug("- Rules for group: ", defs.StringJoin(","));
      }

      var groupPmus = rulesByPmu.Select(r => r.Key).Distinct().ToList();

      if (groupPmus.Count == 0)
      {
        Log.Debug("List of pmus for group ", g.Id, " is empty");
        return new List<EventNotificationInfo>();
      }
      else if (MagicConstants.Hardkodirano("EVENT ALERT samo ako je PMU ID >= 100"))
      {
        if (groupPmus.All(id => id < 100))
        {
          Log.Info("Group event pmus not from Oman");
          return new List<EventNotificationInfo>();
        }
      }

      if (Log.IsDebugEnabled)
      {
        Log.Debug("- Pmus for group: ", groupPmus.StringJoin(","));
      }

      var adminContacts = SessionWrapper.GetRepo<ICampaignRepo>().GetAdminContacts().ToList();

      var time = g.FirstTimeStarted.ToDateTimeUtc();

      // Hidden groups notify admins only; otherwise contacts of campaigns active on the group PMUs
      // at the first start time are added.
      if (!g.Hide)
      {
        var contacts = GetNonAdminContactsForPmus(groupPmus, time.Ticks);
        adminContacts.AddRange(contacts);
      }

      adminContacts = adminContacts.Distinct(u => u.Id).ToList(); // - joined admin and pmus user lists

      if (Log.IsDebugEnabled)
      {
        Log.Debug("- Users: ", adminContacts.Select(u => u.Name).StringJoin(","));
      }

      var res = new List<EventNotificationInfo>();
      foreach (var user in adminContacts)
      {
        var userPmus = groupPmus;
        // A user with a PmusEvents list sees only the group PMUs it names. For group [101, 102]
        // and user list [102, 105], that leaves [102].
        if (!user.PmusEvents.IsNullOrEmpty())
        {
          var userEventPmus = user.GetListOfEventPmus();
          userPmus = groupPmus.Where(pmu => userEventPmus.Contains(pmu)).Distinct().Ordered().ToList();
        }

        // Users left with no visible PMU get no notification entry.
        if (userPmus.Count == 0)
          continue;

        // Definitions are deduped and ordered by QuantityPriorityComparer. Events are ordered by
        // start time, with a null start sorting as 0.
        var userVisibleDefs = userPmus.SelectMany(pmu => rulesByPmu[pmu]).Distinct(def => def).OrderBy(def => def, QuantityPriorityComparer.Instance).ToList();
        var userVisibleEvents = userPmus.SelectMany(pmu => eventsByPmu[pmu]).Distinct().OrderBy(e => e.TimeStarted ?? 0L).ToList();
        // The stored flag is the negation of this value: true when none of the user's visible
        // events is MustSend.
        bool notReadyToSend = userVisibleEvents.Any(e => EventGroupRepo.IsReadyToSend(e) == EventGroupRepo.EventDurationState.MustSend);

        res.Add(new EventNotificationInfo { 
          Group = g,
          AllPmus = groupPmus,
          User = user,
          UserVisiblePmus = userPmus,
          UserVisibleDefinitions = userVisibleDefs,
          UserVisibleEvents = userVisibleEvents,
          NotReadyToSend = !notReadyToSend
        });
      }

      return res;
    }

    /// <summary>
    /// Only campaigns that do not block GSM, and whose PMU link and campaign are both active at the
    /// ticks, supply contacts.
    /// </summary>
    public List<Contact> GetNonAdminContactsForPmus(IList<int> pmus, long ticks)
    {
      var campaigns = Session.Query<CampaignPmuDeviceAssociation>()
          .Where(c => pmus.Contains(c.PmuId) && c.Started < ticks && (c.Ended == null || c.Ended > ticks)
                && (c.Campaign.BlockedNotifications & NotificationType.GSM) == 0
                && c.Campaign.Started < ticks && (c.Campaign.Ended == null || c.Campaign.Ended > ticks))
          .OrderBy(c => c.Started)
          .Select(c => c.Campaign)
          .ToList()
          .Distinct(c => c.Id)
          .ToList();

      return
        Session.Query<CampaignContactAssociation>()
          .Where(c => campaigns.Contains(c.Campaign))
          .Select(c => c.Contact)
          .ToList()
          .Distinct(c => c.Id)
          .ToList();
    }
  }
}
