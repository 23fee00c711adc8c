using Obtarel.Collections;
using Obtarel.Connections.Ports;
using Obtarel.Weld.Communication.Commands;
using Obtarel.Weld.Communication.Messages;
using Obtarel.Weld.Communication.Parsers;
using Obtarel.Weld.Communication.StateMachines;
using Obtarel.Weld.Entities;
using Obtarel.Threading;
using Obtarel.Async;

namespace Obtarel.Weld.Communication
{
	/// <summary>
	/// Respresents communication object for downloading full record.
	/// </summary>
	public class RecordDownloader : AsyncCommunicator<IIndexable<RecordDownloadBlock>>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="RecordDownloader"/> class.
		/// </summary>
		/// <param name="fwInfo">The firmware info.</param>
		/// <param name="recNo">The record number.</param>
		/// <param name="port">The port.</param>
		public RecordDownloader(IDeviceInfo fwInfo, int recNo, INotifyPort port, bool forceDownloadInBlocks = true)
			: base(
				port,
				new RecordDownloadFSM(fwInfo, recNo, port.GetRecommendedTimeoutInMs(), forceDownloadInBlocks, 528))
		{
			this.Init();
		}

		public RecordDownloader(IDeviceInfo fwInfo, IRecordListEntry entry, INotifyPort port, bool forceDownloadInBlocks = true)
			: base(
				port,
				new RecordDownloadFSM(fwInfo, entry, port.GetRecommendedTimeoutInMs(), forceDownloadInBlocks))
		{
			this.Init();
		}

		/// <summary>
		/// Initializes this instance.
		/// </summary>
		private void Init()
		{
			// Messages which are parsed via standard parser.
			this.CommController.AddMessageParser(WrappedParser.CreateFor(new DownloadBlockParser()));

			this.CommController.AddCommandProducer<RecordRequestCommand>(this.Fsm as IProducer<RecordRequestCommand>);
			this.CommController.AddMessageConsumer<RecordDownloadBlock>(this.Fsm as IConsumer<RecordDownloadBlock>);
		}
	}

	public static class RecordDownloaderFactory
	{
		public static RecordDownloader CreateRecordDownloader(IDeviceInfo deviceInfo, IRecordListEntry entry, INotifyPort port, bool forceDownloadInBlocks)
		{
			return new RecordDownloader(deviceInfo, entry, port, forceDownloadInBlocks);
		}
	}
}
