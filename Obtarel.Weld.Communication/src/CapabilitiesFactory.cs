/*
 * Turns device info into a Capabilities object keyed only on its firmware build number.
 */
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Communication
{
	internal class CapabilitiesFactory
	{
		public static ICapabilities CreateFor(IDeviceInfo deviceFwInfo)
		{
			var firmwareBuild = deviceFwInfo.GetFwBuildOnly();

			ICapabilities capabilities = new Capabilities(firmwareBuild);

			return capabilities;
		}
	}
}
