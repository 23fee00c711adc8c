/*
 * Links one campaign to one contact.
 */
namespace Obtarel.Pmu.Entities
{
    public class CampaignContactAssociation
    {
        public long Id { get; protected set; }
        public Campaign Campaign { get; set; }
        public Contact Contact { get; set; }
    }
}
