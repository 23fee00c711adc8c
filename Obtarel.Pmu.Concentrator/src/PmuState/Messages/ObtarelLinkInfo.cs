/*
 * Holds the identity fields a PMU reports in its hello; ToString puts the id, firmware, mode and
 * serial number on one log line.
 */
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.PmuState.Messages
{
	public class ObtarelLinkInfo : IObtarelLinkInfo
	{
		public int PmuId { get; set; }
		public IFwVersion FwVersion { get; set; }
		public PmuMode Mode { get; set; }
		public string SerialNumber { get; set; }
		public ModemFunctions Functions { get; set; }

		public override string ToString()
		{
			return $"OBTARELLink 'hello' PMU#{PmuId} FW{FwVersion} Mode:{Mode} SN{SerialNumber:00000000}";
		}
	}
}
