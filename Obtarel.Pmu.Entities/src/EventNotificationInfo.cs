/*
 * Extends the base notification data with one event group and the events the user may see.
 */
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities
{
    public class EventNotificationInfo : BaseEventNotificationInfo
    {
        public EventGroup Group { get; set; }
        public List<Event> UserVisibleEvents { get; set; }  
    }
}
