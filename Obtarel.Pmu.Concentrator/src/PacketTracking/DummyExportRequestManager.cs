namespace Obtarel.Pmu.Concentrator.PacketTracking
{
	/// <summary>
	/// Dummy implementation of manager.
	/// </summary>
	public class DummyExportRequestManager : IExportRequestManager
	{
		/// <summary>
		/// Singleton instance.
		/// </summary>
		public static readonly DummyExportRequestManager Instance = new DummyExportRequestManager();

		/// <summary>Gets the number of pending export requests for the given PMU.</summary>
		/// <param name="pmuId">The identifier of the PMU whose requests to count.</param>
		/// <returns>The count of pending export requests for the specified PMU.</returns>
		public int GetNumberOfPendingRequests(int pmuId)
		{
			// Reports no pending requests for any PMU id.
			return 0;
		}

		/// <summary>
		/// Gets the next pending request for file import, or <c>null</c> if none is available.
		/// Always returns <c>null</c> in the dummy implementation.
		/// </summary>
		public ExportDownloadStatus GetNextExportRequestForFileImport()
		{
			return null;
		}

		/// <summary>
		/// Gets the next pending request for a live PMU device, or <c>null</c> if none is available.
		/// Always returns <c>null</c> in the dummy implementation.
		/// </summary>
		/// <param name="deviceId">The device identifier to restrict the request to.</param>
		public ExportDownloadStatus GetNextExportRequestForLivePmu(int deviceId)
		{
			return null;
		}

		/// <summary>
		/// Updates the status of an export request. No-op in the dummy implementation.
		/// </summary>
		/// <param name="request">The request whose status to update.</param>
		public void UpdateExportRequestStatus(ExportDownloadStatus request)
		{
		}
	}
}
