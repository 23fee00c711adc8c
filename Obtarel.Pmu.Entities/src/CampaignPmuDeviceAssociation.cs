/*
 * Links a PMU id to a campaign over an optional start and end time and marks whether that PMU is
 * the reference one.
 */
namespace Obtarel.Pmu.Entities
{
    public class CampaignPmuDeviceAssociation
    {
        /// <summary>
        /// The setter is protected, so only this class or a subclass can assign the id.
        /// </summary>
        public long Id { get; protected set; }

        public Campaign Campaign { get; set; }

        public int PmuId { get; set; } 

        public long? Started { get; set; } 
        public long? Ended { get; set; }

        public bool IsRefPmu { get; set; }
    }
}
