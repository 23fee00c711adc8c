/*
 * Carries the parsed alarm list reply: the counter of the oldest unacknowledged alarm and how many
 * alarms are unacknowledged. A count of zero means there is nothing to fetch.
 */
using Obtarel.Pmu.Concentrator.AlarmTable.Messages;

namespace Obtarel.Pmu.Concentrator.AlarmTable.Messages
{
    internal class AlarmListInfo
    {
        public ushort OldestUnacknowledged { get; set; }
        public ushort UnacknowledgedCount { get; set; }

        public override string ToString()
        {
            return string.Format("Oldest unack: {0}, Unack count: {1}", OldestUnacknowledged, UnacknowledgedCount);
        }
    }
}
