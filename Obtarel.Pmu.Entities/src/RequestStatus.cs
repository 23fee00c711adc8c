using System;

namespace Obtarel.Pmu.Entities
{
	/// <summary>
	/// Flags, but Requested is 0: a fresh request has no bits set, and HasFlag(Requested) is always
	/// true.
	/// </summary>
	[Flags]
	public enum RequestStatus
	{
		Requested					= 0,
		Examined					= 1,
		InProgress					= 2,

		SdDataTransfered			= 0x04,
		RemoteDataDownloaded		= 0x08,
		/// <summary>
		/// 0x0F = Examined|InProgress|SdDataTransfered|RemoteDataDownloaded, so all four stages
		/// must be set for the download to count as finished.
		/// </summary>
		AllDownloadFinished			= 0x0F,

		/// <summary>
		/// Can cancel refresh request only if the user has no filters, or data bigger than some max allowed size -
		/// -- in either of these cases refresh should be allowed to start, i.e. status >= RemoteDataDownloaded
		/// </summary>
		Canceled					= 0x10,
		/// <summary>
		/// Archive and terminal states use bits above the download bits, so they can be tested
		/// separately from download progress.
		/// </summary>
		CreatingArchive = 0x20,
		ArchiveReady = 0x40,
		Error = 0x80,
		Retired = 0x100,
		None = Requested,
		New = Requested,
		Finished = AllDownloadFinished,
		DecodingFinished = AllDownloadFinished,
		ArchiveCreationFinished = ArchiveReady,
		Failed = Error,
		Released = Canceled | ArchiveReady | Error,
		Ok = Requested,
		ExportCompletedInDatabase = Examined,
		ExportCompletedOnDevice = RemoteDataDownloaded,
		ExportCompletedFromStorage = SdDataTransfered,
		DeviceComplete = RemoteDataDownloaded,
		DiskFileComplete = SdDataTransfered,
		AllBits = RemoteDataDownloaded | SdDataTransfered,
		ExportCompletedFully = AllDownloadFinished,
		ExportFinished = AllDownloadFinished,
		ExportCanceled = Canceled,
		AnyStop = Canceled | Error,
	}
}
