/*
 * Pairs a device's info with a Register flag for one request.
 */
namespace Obtarel.Weld.Entities
{
	public class RegisterDeviceArgs
	{
		public IDeviceInfo DeviceInfo { get; set; }
		public bool Register { get; set; }
	}
}
