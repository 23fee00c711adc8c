/*
 * Manages the components of one device connection: it holds them in one list, starts the workers
 * among them, and stops all of them once. It also re-raises their events as pipeline events with
 * the pipeline as sender. Two volatile flags and a timed lock keep start, stop and adding
 * components from interleaving. A pipeline is built with its components, may receive more through
 * AddStoppableWorkers, and is then started. It stops when Stop is called or when a producer's port
 * closes, and it raises Stopped once the lock is released.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using log4net;
using Obtarel.Connections.Ports;
using Obtarel.Extensions;
using Obtarel.Log4Net;
using Obtarel.Pmu.Concentrator.PmuState.Consumers;
using Obtarel.Pmu.Concentrator.Watchdog;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Remoting;
using Obtarel.Threading;

#endregion

namespace Obtarel.Pmu.Concentrator.DevicePipeline
{
	#region PipelineInfo

	/// <summary>
	/// Holds a pipeline together with its parent Pdc and the port it serves.
	/// </summary>
	public class PipelineInfo : IPipelineInfo
	{
		public Pipeline Pipeline { get; set; }

		public Pdc ParentPdc { get; set; }

		public IPort Port { get; set; }
	}

	#endregion

	#region PmuPipeline

	/// <summary>
	/// Besides owning its components, it consumes IPdcRequest items by raising them as PdcRequest
	/// events.
	/// </summary>
	public class Pipeline : IPipelineInternal, IConsumer<IPdcRequest>
	{
		#region init

		protected readonly GuidLog Log;
		private readonly IDataStoreFactory _dataStoreFactory;
		/// <summary>
		/// _stopping is set once Stop holds the lock, and _stopped once StopAll has returned.
		/// Neither flag is ever reset, so a stopped pipeline cannot be restarted or given new
		/// components. Being volatile, both can be read outside the lock for the fast early
		/// returns.
		/// </summary>
		private volatile bool _stopping;
		private volatile bool _stopped;
		/// <summary>
		/// Stays -1 until a device id is assigned, so ToString reads "Pipeline [Pmu-1]/..." before
		/// that.
		/// </summary>
		private volatile int _pmuId = -1;
		public int PmuId
		{
			get { return _pmuId; }
			internal set { _pmuId = value; }
		}

		public IDataStoreFactory DataStoreFactory
		{
			get { return _dataStoreFactory; }
		}

		/// <summary>
		/// Every owned component in the order it was added; Workers and GetWorker filter this list,
		/// and Stop passes all of it to StopAll.
		/// </summary>
		private readonly List<IStoppable> _stoppables = new List<IStoppable>();


		public IEnumerable<IWorker> Workers { get { return _stoppables.Where(w => w is IWorker).Cast<IWorker>(); } }

		/// <summary>
		/// Returns the first component assignable to TStoppable; when none matches it logs a
		/// warning and the cast yields null for class or interface types.
		/// </summary>
		public TStoppable GetWorker<TStoppable>() where TStoppable : IStoppable
		{
			var worker = _stoppables.FirstOrDefault(w => w is TStoppable);
			if (worker == null)
			{
				Log.Warn("Pipeline does not contain worker of this type: " + typeof(TStoppable));
			}
			return (TStoppable)worker;
		}

		/// <summary>
		/// Serialises Start, Stop and AddStoppableWorkers; each re-checks the flags after acquiring
		/// it, because a Stop may complete while they wait.
		/// </summary>
		private readonly TimedLock _stopLock = new TimedLock(typeof(Pipeline));

		#endregion

		/// <summary>
		/// Returns without starting anything if stopping has begun; otherwise only IWorker
		/// components are started, under the lock.
		/// </summary>
		public void Start()
		{
			if (_stopping || _stopped)
			{
				Log.Warn("Pipeline was stopped before it was initialized. Port closed immediately?");
				return;
			}

			using (_stopLock.Acquire(20000))
			{
				//Checked again as it might happen that stop was called first while trying to acquire the lock (if 
				//the port closes too fast - usually in test scenarios with local data dump streams)
				if (_stopping || _stopped)
				{
					Log.Warn("Pipeline was stopped before it was initialized. Port closed immediately?");
					return;
				}
				Log.Debug("Starting dispatchers");
				//Now the actual threads are started:
				Workers.ForEach(w => w.Start());
			}
		}

		/// <summary>
		/// Raised outside the lock and only by the first Stop call, because later calls return
		/// before reaching it.
		/// </summary>
		public event Action<IPipeline> Stopped = a => { };

		/// <summary>
		/// The unlocked check lets repeated calls return cheaply; the locked re-check covers a
		/// concurrent Stop that took the lock first.
		/// </summary>
		public virtual void Stop()
		{
			//2nd time stop
			if (_stopping || _stopped)
				return;

			var hasLock = false;
			try
			{
				// hasLock records whether Acquire handed back a lock object, so the finally block
				// releases only a lock that was actually taken.
				hasLock = _stopLock.Acquire(null, log: null, callerMember: "Stop") != null; //if something is consuming all data (takes a while)
				if (_stopped || _stopping)
				{
					Log.Warn("Pipeline is already stopped or stopping (" + ToString() + ")");
					return;
				}
				_stopping = true;

				try
				{
					if (Log.IsDebugEnabled)
						Log.Info("Stopping pipeline from " + new StackTrace());
					else
						Log.Info("Stopping pipeline");

					StopAll(_stoppables);

					Log.Info("Pipeline stopped");
				}

				catch (Exception e)
				{
					// A failure during StopAll is logged and raised as Exception, yet _stopped is
					// still set below, so the pipeline counts as stopped either way.
					Log.Error(e);
					Exception(this, e);
				}
				_stopped = true;
			}
			finally
			{
				if (hasLock)
					_stopLock.Release();
			}

			//Will start a new pipeline if setup
			Stopped(this);
		}


		/// <summary>
		/// Catches each component's failure so the callers' loops go on to the remaining
		/// components. Elapsed ms is ticks / Frequency * 1000; e.g. 25000 ticks at 10,000,000 Hz
		/// logs 2.50 ms.
		/// </summary>
		private void StopItem(IStoppable stoppableItem)
		{
			var type = stoppableItem.GetType().Name;
			Log.Info("Stopping ", type);
			var sw = Stopwatch.StartNew();
			try
			{
				stoppableItem.Stop();
			}
			catch (Exception ex)
			{
				Log.Error("Error while stopping " + type, ex);
				Exception(this, ex);
			}
			sw.Stop();
			Log.Info(" - stopping ", type, " took {0:0.00} ms".FormatWith((sw.ElapsedTicks / (double)Stopwatch.Frequency * 1000d)));
		}

		#region ctor & dctor

		public event ExceptionHandler Exception = delegate { };
		public event PipelineEventHandler<Exception> WorkersException = delegate { };
		public event PipelineEventHandler<MeasurementPacket> FrameParsed = delegate { };
		public event PipelineEventHandler<ContextChangeEventArgs> ValidPmuDeviceConnected = delegate { };
		public event PipelineEventHandler<ContextChangeEventArgs> ContextModeChanged = delegate { };
		public event PipelineEventHandler<TimeoutEventArgs> WatchdogTimeout = delegate { };

		/// <summary>
		/// Captured from TimeProvider when the instance is constructed.
		/// </summary>
		private DateTime _timeCreated = TimeProvider.UtcNow;
		public DateTime TimeCreated { get { return _timeCreated; } }

		public event PipelineEventHandler<IInterProcMessage> CommandResponse = delegate { };

		public event PipelineEventHandler<IPdcRequest> PdcRequest = delegate { };
		public event Action<int> BeforePipelineInit = a => { };

		public Pipeline(IDataStoreFactory dataStoreFactory, params IStoppable[] workers)
		{
			_dataStoreFactory = dataStoreFactory;
			// Log must exist before AddStoppableWorkers, which may log warnings.
			Log = new GuidLog("Pipeline");
			AddStoppableWorkers(workers);
		}

		internal void AddStoppableWorkers(params IStoppable[] stoppables)
		{
			AddStoppableWorkers(stoppables.AsEnumerable());
		}

		/// <summary>
		/// Components that arrive after stopping has begun, or while the lock cannot be taken
		/// within 5000, are stopped at once rather than added, so none is left running outside the
		/// list.
		/// </summary>
		internal void AddStoppableWorkers(IEnumerable<IStoppable> stoppables)
		{
			if (_stopping || _stopped)
			{
				Log.Warn("Pipeline is already stopped, cannot add workers");
				StopAll(stoppables);
				return;
			}

			try
			{
				using (_stopLock.Acquire(5000))
				{
					if (_stopping || _stopped)
					{
						Log.Warn("Pipeline is already stopped, cannot add workers");
						StopAll(stoppables);
						return;
					}

					_stoppables.AddRange(stoppables);
				
					// Attaching inside the lock means a waiting Stop detaches only after these
					// subscriptions exist.
					AttachHandlers(stoppables);
				}
			}
			catch (LockTimeoutException)
			{
				Log.Warn("Unable to acquire lock while adding workers");
				StopAll(stoppables);
			}
		}

		/// <summary>
		/// Producers are stopped and detached first so no new port data enters; then StopItem and
		/// DetachHandlers run over the whole list.
		/// </summary>
		private void StopAll(IEnumerable<IStoppable> stoppables)
		{
			//First the producers - so we can get *some* feedback about stopping
			stoppables.OfType<IPortDataProducer>().ForEach(StopItem);
			DetachHandlers(stoppables.OfType<IPortDataProducer>());
			//Now the rest (including workers)
			stoppables.ForEach(StopItem);
			DetachHandlers(stoppables);
		}

		/// <summary>
		/// A component can match several checks and gets each matching subscription; DetachHandlers
		/// mirrors this list, so an event added here must also be removed there.
		/// </summary>
		private void AttachHandlers(IEnumerable<IStoppable> stoppables)
		{
			foreach (var stoppable in stoppables)
			{
				if (stoppable is IWorker)
				{
					var worker = (IWorker)stoppable;
					worker.Exception += worker_Exception;
				}

				if (stoppable is IPmuContextManager)
				{
					((IPmuContextManager)stoppable).ContextModeChanged += pmuCtxMgr_ContextModeChanged;
					((IPmuContextManager)stoppable).ValidPmuDeviceConnected += pmuCtxMgr_ValidPmuDeviceConnected;
				}

				if (stoppable is IProducer<MeasurementPacket>)
				{
					((IProducer<MeasurementPacket>)stoppable).ItemProduced += frameConverter_ItemProduced;
				}

				if (stoppable is ReceiveWatchdog)
				{
					((ReceiveWatchdog)stoppable).WatchdogTimeout += watchdog_WatchdogTimeout;
				}

				// A closed port stops the whole pipeline through DataSource_PortClosed.
				if (stoppable is IPortDataProducer)
				{
					((IPortDataProducer)stoppable).DataSource.PortClosed += DataSource_PortClosed;
				}
			}
		}

		private void DetachHandlers(IEnumerable<IStoppable> stoppables)
		{
			foreach (var stoppable in stoppables)
			{
				if (stoppable is IWorker)
				{
					var worker = (IWorker)stoppable;
					worker.Exception -= worker_Exception;
				}

				if (stoppable is IPmuContextManager)
				{
					((IPmuContextManager)stoppable).ContextModeChanged -= pmuCtxMgr_ContextModeChanged;
					((IPmuContextManager)stoppable).ValidPmuDeviceConnected -= pmuCtxMgr_ValidPmuDeviceConnected;
				}

				if (stoppable is IProducer<MeasurementPacket>)
				{
					((IProducer<MeasurementPacket>)stoppable).ItemProduced -= frameConverter_ItemProduced;
				}

				if (stoppable is ReceiveWatchdog)
				{
					((ReceiveWatchdog)stoppable).WatchdogTimeout -= watchdog_WatchdogTimeout;
				}

				if (stoppable is IPortDataProducer)
				{
					((IPortDataProducer)stoppable).DataSource.PortClosed -= DataSource_PortClosed;
				}
			}
		}

		/// <summary>
		/// Repeated close events reach Stop, whose flag checks make later calls return early.
		/// </summary>
		private void DataSource_PortClosed(IPort sender, EventArgs args)
		{
			Stop();
		}

		/// <summary>
		/// These handlers re-raise component events with the pipeline as sender, so subscribers
		/// need only the pipeline.
		/// </summary>
		private void pmuCtxMgr_ValidPmuDeviceConnected(object sender, ContextChangeEventArgs e)
		{
			ValidPmuDeviceConnected(this, e);
		}

		private void pmuCtxMgr_ContextModeChanged(object sender, ContextChangeEventArgs e)
		{
			ContextModeChanged(this, e);
		}

		private void worker_Exception(object sender, Exception e)
		{
			WorkersException(this, e);
		}

		private void frameConverter_ItemProduced(object sender, ProducedItemEventArgs<MeasurementPacket> e)
		{
			FrameParsed(this, e.Item);
		}

		private void watchdog_WatchdogTimeout(object sender, TimeoutEventArgs e)
		{
			WatchdogTimeout(this, e);
		}

		#endregion

		public override string ToString()
		{
			return "Pipeline [Pmu" + PmuId + "]/" + Log.Id;
		}


		public void SendCommandResponse(IInterProcMessage msg)
		{
			CommandResponse(this, msg);
		}

		/// <summary>
		/// Raises BeforePipelineInit with the given id.
		/// </summary>
		internal void OnBeforePipelineInit(int id)
		{
			BeforePipelineInit(id);
		}

		/// <summary>
		/// Forwards each consumed request unchanged to PdcRequest subscribers.
		/// </summary>
		public void ConsumeItem(IPdcRequest item)
		{
			PdcRequest(this, item);
		}
	}
	#endregion


}
