/*
 * Links campaigns with customers, PMUs, contacts and reference PMUs. GetPmusInCampaign and
 * GetCampaignsForPmu each have a form without time and a form taking a DateTime, and the PMU form
 * with time also takes a NotificationType. GetCampaignsForPmus maps each PMU id to its campaigns.
 * Contacts are added or removed per campaign, CreateCampaign builds a campaign from its fields,
 * and notification info is read per event group or diff event. GetNonAdminContactsForPmus takes
 * the time as long ticks, not as a DateTime.
 */
using System;
using System.Collections.Generic;
using Obtarel.Collections;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
	public interface ICampaignRepo : IRepo<Campaign>
	{
		IList<Campaign> GetAllCampaignsForCustomer(Customer customer);
		IList<Campaign> GetCampaignsForCustomer(Customer customer, DateTime utcTime);
		IList<int> GetPmusInCampaign(Campaign campaign);
		IList<int> GetPmusInCampaign(Campaign campaign, DateTime utcTime);
		IDictionary<int, IList<Campaign>> GetCampaignsForPmus(IList<int> pmus, DateTime utcTime, NotificationType type);
		IList<Campaign> GetCampaignsForPmu(int pmuId);
		IList<Campaign> GetCampaignsForPmu(int pmuId, DateTime utcTime, NotificationType type);
		IList<Contact> GetContactsForCampaign(Campaign campaign);
		void AddContactToCampaign(Campaign campaign, Contact contact);
		void RemoveContactFromCampaign(Campaign campaign, Contact contact);
		Campaign CreateCampaign(string name, string createdBy, DateTime createdOn, Customer customer, IEnumerable<int> pmus, IEnumerable<Contact> contacts);
		IIndexable<Contact> GetAdminContacts();
		List<CampaignRefPmuInfo> GetRefPmuLists(List<int> pmus, DateTime timestamp);
		List<int> GetRefPmusForCampaign(Campaign c);
		List<Contact> GetNonAdminContactsForPmus(IList<int> pmus, long ticks);
		IList<EventNotificationInfo> GetNotificationsForGroup(EventGroup g);
		IList<DiffEventNotificationInfo> GetNotificationsForDiffEvent(DiffEvent evt);
	}
}
