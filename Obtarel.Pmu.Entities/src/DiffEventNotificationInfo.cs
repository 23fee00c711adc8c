/*
 * Pairs one difference event with the user to notify.
 */
namespace Obtarel.Pmu.Entities
{
    public class DiffEventNotificationInfo
    {
        public DiffEvent Event { get; set; }
        public Contact User { get; set; }
    }
}
