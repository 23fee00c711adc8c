/*
 * Carries the PMU context and port of a receive watchdog that timed out. Both are set once in the
 * constructor and exposed read-only to event handlers.
 */
using System;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Entities;
using Obtarel.Connections.Ports;

namespace Obtarel.Pmu.Concentrator.Watchdog
{
	public class TimeoutEventArgs : EventArgs
	{		
		private readonly IPmuContext _pmuContext;
		private readonly IPortDataProducer _port;
		public IPmuContext PmuContext
		{
			get { return _pmuContext; }
		}
		public IPortDataProducer Port
		{
			get { return _port; }
		}

		public TimeoutEventArgs(IPmuContext ctx, IPortDataProducer port)
		{
			_pmuContext = ctx;
			_port = port;
		}
	}
}
