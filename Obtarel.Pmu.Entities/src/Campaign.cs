/*
 * Campaign entities: a campaign record linked to its parent customer, and an immutable pairing of
 * a campaign with one reference PMU and the indexable list of all PMU ids.
 */
namespace Obtarel.Pmu.Entities
{
    public class Campaign
    {
        public virtual long Id { get; protected set; }
        public virtual int Number { get; set; }
        public virtual string Name { get; set; }
        public virtual long? Started { get; set; }
        public virtual long? Ended { get; set; }
        public virtual string CreatedBy { get; set; }
        public virtual byte Fps { get; set; }
        public virtual NotificationType BlockedNotifications { get; set; }

        public virtual Customer ParentCustomer { get; set; }

        /// <summary>
        /// Produces "[key-number] name", with N/A passed as the fallback for the customer key; e.g.
        /// key AB, number 3 and name Test give "[AB-3] Test".
        /// </summary>
        public override string ToString()
        {
            return "[{0}-{1}] {2}".FormatWith(ParentCustomer.Coalesce(p => p.Key, "N/A"), Number, Name);
        }
    }

    public class CampaignRefPmuInfo
    {
        private readonly Campaign _campaign;

        public Campaign Campaign
        {
            get { return _campaign; }
        }

        private readonly int _refPmu;

        public int RefPmu
        {
            get { return _refPmu; }
        }

        private readonly Collections.IIndexable<int> _allPmus;

        public Collections.IIndexable<int> AllPmus
        {
            get { return _allPmus; }
        }

        /// <summary>
        /// All three values are set only here; the fields are readonly and the properties have no
        /// setters, so an instance never changes after construction.
        /// </summary>
        public CampaignRefPmuInfo(Campaign campaign, int refPmu, Collections.IIndexable<int> allPmus)
        {
            _campaign = campaign;
            _refPmu = refPmu;
            _allPmus = allPmus;
        }
    }
}
