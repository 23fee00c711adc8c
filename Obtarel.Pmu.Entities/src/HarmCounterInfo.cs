/*
 * Holds a PMU id and a counter value as overridable read-write properties.
 */
namespace Obtarel.Pmu.Entities
{
	public class HarmCounterInfo
	{
		public virtual int PmuId
		{
			get;
			set;
		}

		public virtual int Counter
		{
			get;
			set;
		}
	}
}
