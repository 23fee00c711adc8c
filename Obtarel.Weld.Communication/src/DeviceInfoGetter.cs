using Obtarel.Async;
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
	/// Definition of communication controller.
	/// </summary>
	public class DeviceInfoGetter : AsyncCommunicator<DeviceInfo>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="DeviceInfoGetter"/> class.
		/// </summary>
		/// <param name="port">The port.</param>
		public DeviceInfoGetter(INotifyPort port, int timeoutMs)
			: base(
				port,
				new DeviceInfoFSM(timeoutMs))
		{
			this.Init();
		}

		public DeviceInfoGetter(INotifyPort port)
			: this(port, port.GetRecommendedTimeoutInMs())
		{
		}

		/// <summary>
		/// Initializes this instance.
		/// </summary>
		private void Init()
		{
			// Messages which are parsed via standard parser.
			this.CommController.AddMessageParser(WrappedParser.CreateFor(new DeviceInfoResponseParser()));

			this.CommController.AddCommandProducer<DeviceInfoRequestCommand>(this.Fsm as IProducer<DeviceInfoRequestCommand>);
			this.CommController.AddMessageConsumer<DeviceInfo>(this.Fsm as IConsumer<DeviceInfo>);
		}
	}
}
