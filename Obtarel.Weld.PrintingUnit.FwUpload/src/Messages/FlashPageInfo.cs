// ReSharper disable once CheckNamespace

namespace Obtarel.Weld.PrintingUnit.FwUpload.Messages
{
	internal class FlashCrcValues
	{
		public ushort Internal { get; set; }
		public ushort External { get; set; }
	}

	internal class FlashPageInfo
	{
		/// <summary>
		/// Page number or beginning
		/// </summary>
		public ushort PageNo { get; set; }


		/// <summary>
		/// Size of single page
		/// </summary>
		public ushort PageSize { get; set; }
	}
}
