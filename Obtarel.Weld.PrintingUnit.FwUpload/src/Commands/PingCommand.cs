using Obtarel.Conversion;

namespace Obtarel.Weld.PrintingUnit.FwUpload.Commands
{
	/// <summary>
	/// Command to identify printer using network id.
	/// Should return something like:
	/// FW0101A001NID13
	/// </summary>
	public class PingCommand : ConfigCommandWrapper
	{
		private readonly byte _networkId;

		public PingCommand (byte networkId)
		{
			_networkId = networkId;
		}

		protected override string GetActualMessage()
		{
			return "WHO?{0:X2}".FormatWith(_networkId);
		}

		public override string ToString()
		{
			return "PingRequest (nID {0})".FormatWith (_networkId);
		}
	}
}
