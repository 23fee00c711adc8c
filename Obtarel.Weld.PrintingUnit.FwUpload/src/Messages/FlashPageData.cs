/*
 * A flash page number and size together with the page bytes.
 */
using Obtarel.Weld.PrintingUnit.FwUpload.Messages;

// ReSharper disable once CheckNamespace

namespace Obtarel.Weld.PrintingUnit.FwUpload.Messages
{
	internal class FlashPageData : FlashPageInfo
	{
		public byte[] Data { get; set; }
	}
}
