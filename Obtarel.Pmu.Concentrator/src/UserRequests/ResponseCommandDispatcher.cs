/*
 * Passes inter-process command responses to the pipeline's SendCommandResponse until Stop is
 * called. After that, messages are dropped without notice. The flag is volatile, so a Stop made on
 * another thread is seen here without locking.
 */
using Obtarel.Pmu.Concentrator.DevicePipeline;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Concentrator.Watchdog.Commands;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Remoting;
using Obtarel.Threading;
using log4net;
using Obtarel.Connections.Commands;

namespace Obtarel.Pmu.Concentrator.UserRequests
{
	/// <summary>
	/// A dispatcher of command responses to PDS-Client
	/// </summary>
	public class ResponseCommandDispatcher : IStoppable
	{
		private readonly IPmuContext _pmuCtx;
		private readonly IPipelineInternal _pipeline;
		private volatile bool _stopped;

		public ResponseCommandDispatcher(IPmuContext ctx, IPipelineInternal pipeline)
		{
			_pmuCtx = ctx;
			_pipeline = pipeline;
		}		
		/// <summary>
		/// This is a plain check with no lock, so a message racing with Stop may still be sent.
		/// </summary>
		public void SendCommand(IInterProcMessage msg)
		{
			if (!_stopped)
				_pipeline.SendCommandResponse(msg);
		}				

		#region IStoppable Members

		public void Stop()
		{
			_stopped = true;
		}

		#endregion
	}	
}
