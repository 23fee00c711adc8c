/*
 * Wraps an alarm entry as a pipeline request; the alarm manager creates it only after the entry
 * was saved and the acknowledgement sent.
 */
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.AlarmTable.Messages
{
    internal class CreateNewDbEventRequest : Obtarel.Pmu.Concentrator.DevicePipeline.IPdcRequest
    {
        private readonly PmuAlarmEntry _entry;
        public PmuAlarmEntry Entry { get { return _entry; } }

        public CreateNewDbEventRequest(PmuAlarmEntry entry)
        {
            _entry = entry;
        }
    }
}
