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
	/// Definition of communication controller intended for sending table.
	/// </summary>
	public class WriteTableSender : AsyncCommunicator<WriteTableResponse>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="WriteTableSender"/> class.
		/// </summary>
		/// <param name="table">The table.</param>
		/// <param name="port">The port.</param>
		public WriteTableSender(ITable table, INotifyPort port)
			: base(
				port,
				new WriteTableFSM(table, port.GetRecommendedTimeoutInMs()))
		{
			this.Init();
		}

		/// <summary>
		/// Initializes this instance.
		/// </summary>
		private void Init()
		{
			// Messages which are parsed via standard parser.
			this.CommController.AddMessageParser(WrappedParser.CreateFor(new WriteTableResponseParser()));

			this.CommController.AddCommandProducer<WriteTableCommand>(this.Fsm as IProducer<WriteTableCommand>);
			this.CommController.AddMessageConsumer<WriteTableResponse>(this.Fsm as IConsumer<WriteTableResponse>);
		}
	}
}
