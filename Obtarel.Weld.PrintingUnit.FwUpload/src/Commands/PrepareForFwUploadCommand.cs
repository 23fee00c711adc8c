/*
 * Sends START in the SWFU frame; for serial 12345678 the data PU12345678START is 15 characters,
 * giving header length 15+2+4+4 = 0x0019.
 */
using Obtarel.Checksums;
using Obtarel.Collections;
using Obtarel.Conversion;


namespace Obtarel.Weld.PrintingUnit.FwUpload.Commands
{
	internal class PrepareForFwUploadCommand : CommandWrapper
	{
		public PrepareForFwUploadCommand (string serialNo)
			: base(serialNo)
		{
		}

		/// <summary>
		///		To prepare for firmware upload
		/// </summary>
		protected override string GetActualMessage()
		{
			return "START";
		}
	}
}
