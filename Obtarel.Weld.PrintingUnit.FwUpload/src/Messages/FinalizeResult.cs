/*
 * Holds the outcome of a finalize step: a success flag and an error code.
 */
using Obtarel.Conversion;
using Obtarel.Parsing;

// ReSharper disable once CheckNamespace

namespace Obtarel.Weld.PrintingUnit.FwUpload.Messages
{
	internal class FinalizeResult
	{
		public bool Success { get; set; }
		public ushort ErrorCode { get; set; }
	}
}
