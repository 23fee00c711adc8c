/*
 * Answers firmware-dependent protocol questions by comparing the stored build number against fixed
 * thresholds.
 */
namespace Obtarel.Weld.Communication
{
	internal class Capabilities : ICapabilities
	{
		private readonly int _fwBuild;

		public Capabilities(int fwBuild)
		{
			this._fwBuild = fwBuild;
		}

		public bool Comm_DLRC_ReturnsWrongRecordNumber => this._fwBuild < 311;

		public bool Comm_SupportsUploadingModifiedPrintoutRecords => this._fwBuild >= 281;

		public bool Comm_SupportsHeaderListDownload => this._fwBuild >= 398;

		/// <summary>
		/// Below build 420 every id gets 5; from 420 on, ids 2 and 3 get 20 and all others get 5.
		/// </summary>
		public int Comm_GetMaximumTableTransferCount(int id)
		{
			if (this._fwBuild < 420)
			{
				return 5;
			}
			else if (id == 2 || id == 3)
			{
				return 20;
			}
			return 5;
		}
	}
}
