using Obtarel.Async;
using Obtarel.Collections;
using Obtarel.Connections.Ports;
using Obtarel.Threading;
using Obtarel.Weld.Communication.Commands;
using Obtarel.Weld.Communication.Messages;
using Obtarel.Weld.Communication.Parsers;
using Obtarel.Weld.Communication.StateMachines;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Communication
{
	/// <summary>
	/// Definition of communication controller intended for downloading record list.
	/// </summary>
	public class HeaderListDownloader : AsyncCommunicator<IIndexable<HeaderListDownloadBlock>>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="HeaderListDownloader" /> class.
		/// </summary>
		/// <param name="fwInfo">The firmware info.</param>
		/// <param name="port">The port.</param>
		public HeaderListDownloader(IDeviceInfo fwInfo, IIndexable<RecordListEntry> recList, INotifyPort port, bool forceDownloadInBlocks = true)
			: base(
				port,
				new HeaderListDownloadFSM(fwInfo, recList, port.GetRecommendedTimeoutInMs(), forceDownloadInBlocks))
		{
			this.Init();
		}

		/// <summary>
		/// Initializes this instance.
		/// </summary>
		private void Init()
		{
			// Messages which are parsed via standard parser.
			this.CommController.AddMessageParser(WrappedParser.CreateFor(new HeaderListDownloadBlockParser()));

			this.CommController.AddCommandProducer<HeaderListRequestCommand>(this.Fsm as IProducer<HeaderListRequestCommand>);
			this.CommController.AddMessageConsumer<HeaderListDownloadBlock>(this.Fsm as IConsumer<HeaderListDownloadBlock>);
		}
	}
}
