using Obtarel.Async;
using Obtarel.Connections.Ports;
using Obtarel.Threading;
using Obtarel.Weld.Communication.Commands;
using Obtarel.Weld.Communication.Messages;
using Obtarel.Weld.Communication.Parsers;
using Obtarel.Weld.Communication.StateMachines;

namespace Obtarel.Weld.Communication
{
	/// <summary>
	/// Simple definition of communication controller intended for clear tables.
	/// </summary>
	public class ClearTableSender : AsyncCommunicator<ClearTableResponse>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ClearTableSender"/> class.
		/// </summary>
		/// <param name="port">The port.</param>
		public ClearTableSender(INotifyPort port)
			: base(
				port,
				new ClearTableFSM(port.GetRecommendedTimeoutInMs()))
		{
			this.Init();
		}

		/// <summary>
		/// Initializes this instance.
		/// </summary>
		private void Init()
		{
			// Messages which are parsed via standard parser.
			this.CommController.AddMessageParser(WrappedParser.CreateFor(new ClearTableResponseParser()));

			this.CommController.AddCommandProducer<ClearTableCommand>(this.Fsm as IProducer<ClearTableCommand>);
			this.CommController.AddMessageConsumer<ClearTableResponse>(this.Fsm as IConsumer<ClearTableResponse>);
		}
	}
}
