// ReSharper disable once CheckNamespace

namespace Obtarel.Weld.PrintingUnit.FwUpload.Messages
{
	/// <summary>
	///  Represents result of Crc checking operation
	/// </summary>
	internal class CrcCheckResult
	{
		public bool Success {get; set;}
		public ushort ErrorCode { get; set; }
	}
}
