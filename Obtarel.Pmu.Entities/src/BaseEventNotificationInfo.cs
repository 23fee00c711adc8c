/*
 * Plain data holder for an event notification: the recipient user, PMU id lists, visible value
 * definitions and a not-ready flag.
 */
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities
{
    public class BaseEventNotificationInfo
    {
        public List<int> AllPmus { get; set; }
        public Contact User { get; set; }
        public List<int> UserVisiblePmus { get; set; }
        public List<ValueDefinition> UserVisibleDefinitions { get; set; }
        public bool NotReadyToSend { get; set; }
    }
}
