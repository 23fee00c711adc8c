/*
 * Runs a firmware upload to one printing unit on a worker thread. StartLoading waits for an FTDI
 * device when the port is FTDI, takes the unit info from the settings, and decodes replies through
 * two parser chains. It then sends a prepare command, every page of the filtered flash image, a
 * CRC check and a finalize command. Each request goes through a SendAndWait method that resends up
 * to a retry count and waits on a shared AutoResetEvent, which the parser callback sets after
 * storing the decoded reply in _lastReceivedResult. LoaderStop clears _run, wakes the worker and
 * spins until the worker's finally block clears _running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Obtarel.Checksums;
using Obtarel.Collections;
using Obtarel.Connections.Commands;
using Obtarel.Flash;
using Obtarel.Flash.Parsers;
using Obtarel.Flash.Wizard.Controls;
using Obtarel.Weld.PrintingUnit.FwUpload.Commands;
using Obtarel.Weld.PrintingUnit.FwUpload.Messages;
using Obtarel.Weld.PrintingUnit.FwUpload.Parsers;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.PrintingUnit.FwUpload
{
	internal class FlashLoader : BaseFlashLoader
	{
		#region Fields and Construction

		private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(FlashLoader));

		private readonly IMapView _map;
		readonly Connections.SimplePortWrapper.ICommListener _commListener;
		Connections.Ports.PortSnifferProxy _commPort;

		/// <summary>
		/// Resolves the real port behind the notifier and sniffer wrappers; null when it is not an
		/// FTDI port (and, below, not a UDP broadcast port).
		/// </summary>
		private Connections.Ports.Ftdi.Port PortAsFtdi => Connections.Ports.PortNotifier.GetActualPort(_commPort.ParentPort) as Connections.Ports.Ftdi.Port;
		private Connections.Ports.UdpBroadcast.Port PortAsUDP => Connections.Ports.PortNotifier.GetActualPort(_commPort.ParentPort) as Connections.Ports.UdpBroadcast.Port;
		
		readonly ILoaderSettings _settings;
		/// <summary>
		/// True from LoaderStart until the worker's finally block runs; LoaderStop and Dispose poll
		/// it.
		/// </summary>
		volatile bool _running;

		public FlashLoader(Connections.Ports.IPort commPort, ILoaderSettings settings) : this(commPort, Connections.SimplePortWrapper.DummyCommListener.Instance, DummyMapView.Instance, settings) { }

		public FlashLoader(Connections.Ports.IPort commPort, Connections.SimplePortWrapper.ICommListener commListener, IMapView map, ILoaderSettings settings)
		{
			_map = map;
			_commListener = commListener;
			// The sniffer logs every sent and received buffer as hex and forwards it to the comm
			// listener before the loader sees the data.
			_commPort = new Connections.Ports.PortSnifferProxy(Connections.Ports.PortNotifier.CreateNotifierFor(commPort), LogTx, LogRx);
			_settings = settings;
		}

		void LogRx(Byte[] data)
		{
			Log.Debug("Received ", data.Length, " bytes:\r\n", data.AsIndexable().DumpToFormattedHexString());
			_commListener.BytesReceived(data);
		}

		void LogTx(Byte[] data)
		{
			Log.Debug("Sent ", data.Length, " bytes:\r\n", data.AsIndexable().DumpToFormattedHexString());
			_commListener.BytesSent(data);
		}

		#endregion

		#region Implementation of IFlashLoader

		public override void LoaderStart()
		{
			// Both flags are set before the thread starts, so a LoaderStop issued right after this
			// call finds _running true and waits for the worker.
			_run = true;
			_running = true;
			Threading.ThreadManager.CreateNew(StartLoading, "FlashLoader.StartLoading").Start();
		}

		public override void LoaderStop()
		{
			_run = false;
			// Wakes any WaitOne in the worker so it sees _run false at once instead of after the
			// full timeout.
			_receiveEvent.Set();
			// Blocks the calling thread until the worker's finally block has run.
			while (_running)
			{
				Thread.Sleep(10);
			}
		}
		#endregion

		#region Main Worker
		public void StartLoading()
		{
			// 10 s per attempt, used for each page, the CRC check and finalize.
			const int crcCheckTimoeout = 10000;

			try
			{
				var flashData = _settings.GetFwFlashData();

				if (!_commPort.IsOpen)
					_commPort.Open();

				// Drops a stale signal so the first wait below really waits.
				_receiveEvent.Reset();

				if (PortAsFtdi != null)
				{
					var selectedPortName = PortAsFtdi.Config.PortName;

					_map.SetMessage(Resource.WaitingForUsb);

					var count = 0;
					// Polls up to 50 times at up to 300 ms, about 15 s, for any FTDI device; a
					// stop sets the event and ends the wait early.
					while ((Connections.Ports.Ftdi.Port.GetDeviceNames().Length == 0) && (count++ < 50) && _run)
					{
						_receiveEvent.WaitOne(300);
					}

					if (!_run)
						throw new Exception(Resource.UserBreak);

					if (Connections.Ports.Ftdi.Port.GetDeviceNames().Length == 0)
						throw new InvalidOperationException(Resource.NoPortsFound);

					count = 0;
					// Then waits up to 50 × 100 ms for the configured port name itself to be
					// listed.
					while (PortDoesNotExist(selectedPortName) && (count++ < 50) && _run)
					{
						_receiveEvent.WaitOne(100);
					}
					if (PortDoesNotExist(selectedPortName))
						throw new Exception(String.Format(Resource.PortDoesNotExistTemplate, selectedPortName));
				}

				_map.SetMessage(Resource.DetectingPrinterUnits);
				var unitInfo =_settings.PrinterUnit;

				if (!_run)
					throw new Exception(Resource.UserBreak);

				// A null unit means nothing was detected and is reported as a ping timeout.
				if (unitInfo == null)
					throw new Exception(Resource.PingTimeout);

				var udpPort = PortAsUDP;
				if (udpPort != null)
				{
					var adapters = Connections.Ports.UdpBroadcast.UdpBroadcastListener.GetLocalAddresses();

					// Broadcasts are limited to the local adapter the unit was found through.
					udpPort.TargetNetworkAdapters = () => new[] { unitInfo.LocalIPAddress };
				}

				_map.SetMessage(Resource.DetectedPrinterUnit.FormatWith(unitInfo.SerialNumber, unitInfo.GetFullVersionString()));
				// Pauses up to 1 s before uploading; a stop ends the pause early.
				_receiveEvent.WaitOne(1000);
				if (!_run)
					throw new Exception(Resource.UserBreak);

				var pageSize = _settings.PageSize;

				// Inner chain decodes an unwrapped payload into one of four reply types; each
				// successful parse stores the value and signals the waiting sender.
				var mainParserConsumer = new Parsing.CompositeParserConsumer(false);
				mainParserConsumer.AddParser<Messages.UnitReady>(new ReadyResponseParser());
				mainParserConsumer.AddParser<FlashPageInfo>(new FlashPageSuccessParser());
				mainParserConsumer.AddParser<CrcCheckResult>(new CrcCheckResponseParser());
				mainParserConsumer.AddParser<FinalizeResult>(new FinalizeResponseParser());

				mainParserConsumer.SuccessfullyParsed += (data, parser, result) =>
				{
					Log.Info("Parser " + parser + " " + result.Type);

					if (result.Type != Parsing.ParserResultType.Success) return;

					_lastReceivedResult = result.Value;
					_receiveEvent.Set();
				};

				// Outer chain strips the "PUFU" wrapper; packets from another serial number are
				// shown on the map and dropped, the rest go to the inner chain.
				var wrapperRemover = new Parsing.CompositeParserConsumer(false);
				wrapperRemover.AddParser<Messages.PrinterMsg<Collections.IIndexable<byte>>>(new ParserWrapper("PUFU"));
				wrapperRemover.AddConsumer<Messages.PrinterMsg<Collections.IIndexable<byte>>>(new Threading.DelegateConsumer<Messages.PrinterMsg<Collections.IIndexable<byte>>>(i => 
				{
					if (i.SerialNo != unitInfo.SerialNumber)
					{
						_map.SetMessage("Current SN is {0}, but received {1}".FormatWith(unitInfo.SerialNumber.ToStringSafe(), i.SerialNo.ToStringSafe()));
						return;
					}

					mainParserConsumer.ConsumeItem(i.Data.ToArray()); 
				}));

				// Kept in a variable so the same delegate can be unsubscribed after finalize.
				EventHandler<DataEventArgs> eh = (s, e) => wrapperRemover.ConsumeItem(e.Buffer);

				_commPort.NewDataReceived += eh;

				_map.SetMessage(Resource.InitiatingFwUpload.FormatWith(unitInfo.SerialNumber));
				var prepareCommand = new PrepareForFwUploadCommand(unitInfo.SerialNumber);

				// Up to 3 attempts of 14 s each for the unit to report ready.
				if (!SendAndWaitSpecificResponse<UnitReady>(prepareCommand, 14000, 3))
					throw new Exception(Resource.StartTimeout);
				if (!_run)
					throw new Exception(Resource.UserBreak);

				// Only bytes inside the internal range are uploaded; the map spans from the range
				// start to the end of the last region.
				var dataToSend = flashData.FilterByAddress(_settings.InternalRange.Start, _settings.InternalRange.End);
				if (dataToSend.Regions.Count > 0)
				{
					_map.SetMapBounds(_settings.InternalRange.Start, dataToSend.Regions[dataToSend.Regions.Count - 1].EndAddress, pageSize);
					_map.DrawRegionsAsDirty(dataToSend.Regions);

					// A region leaves this list only after the unit echoes its page number and
					// size; otherwise it stays at the head and is sent again, so the loop ends
					// only when all pages are acknowledged or an exception is thrown.
					var list = dataToSend.Regions.ToList();

					while (list.Count > 0)
					{
						var region = list[0];
						// Page number is the offset from the range start divided by the page size;
						// a region at 0x0400 with start 0x0000 and page size 256 becomes page 4.
						var realPageNo = (uint)((region.StartAddress - _settings.InternalRange.Start) / pageSize);

						var pkt = new FlashPageData { PageNo = (UInt16)realPageNo, PageSize = (UInt16)pageSize, Data = region.Data, };

						Log.Info("Sending region ", region.ToString(), " as page ", realPageNo);

						var cmd = new SendPageCommand(unitInfo.SerialNumber, pkt);
						// Any reply type ends the wait, so the checks below decide whether it was
						// this page's echo.
						if (!SendAndWaitAnyResponse(cmd, crcCheckTimoeout, 3))
							throw new Exception(Resource.SendTimeout);
						if (!_run)
							throw new Exception(Resource.UserBreak);

						// Null when the reply was of another type.
						var resultPacket = _lastReceivedResult as FlashPageInfo;
						if (resultPacket == null)
						{
							Log.Warn("Page ", realPageNo, " was not received by PU");
						}
						else if (resultPacket.PageNo == pkt.PageNo && resultPacket.PageSize == pkt.PageSize)
						{
							Log.Info("Page ", realPageNo, " OK");
							_map.DrawRegionAsProcessed(region);
							list.Remove(region);
						}
						else
						{
							Log.Info("Page ", realPageNo, " not sent (received echo for page ", resultPacket.PageNo, ")");
						}
					}
				}

				Log.Info("Checking CRC");
				_map.SetMessage(Resource.FinalCrcCheck);
				CheckCrc(crcCheckTimoeout, unitInfo, dataToSend.Regions);

				Log.Info("Finalizing");
				_map.SetMessage(Resource.SendingPROG);
				Finalize(crcCheckTimoeout, unitInfo);

				_commPort.NewDataReceived -= eh;

				_map.SetMessage(Resource.FinishedSuccesfully);
				OnSuccess();
			}
			catch (Exception x)
			{
				Log.Error(x);
				OnError(x.Message, x.ToString());
			}
			finally
			{
				// Clearing _running first releases LoaderStop; the port is closed and disposed
				// whether the upload succeeded, failed or was stopped.
				_running = false;
				_commPort.Close();
				_commPort.Dispose();
			}
		}

		/// <summary>
		/// Sends finalize with up to 3 attempts and throws on timeout, on stop, or when the unit
		/// reports failure with an error code.
		/// </summary>
		void Finalize(int timeout, Weld.Entities.PrinterUnitInfo unitInfo)
		{
			var finalizeCommand = new FinalizeCommand(unitInfo.SerialNumber);
			if (!SendAndWaitSpecificResponse<FinalizeResult>(finalizeCommand, timeout, 3))
				throw new Exception(Resource.FinalizeTimeout);
			// The SendAndWait methods return true when stopped, so this check is what turns a stop
			// into a user-break error.
			if (!_run)
				throw new Exception(Resource.UserBreak);

			var result = _lastReceivedResult as FinalizeResult;
			if (result == null)
				throw new Exception(Resource.FinalizeTimeout);

			if (!result.Success)
				throw new Exception(Resource.FinalizeError.FormatWith(result.ErrorCode));
		}

		/// <summary>
		/// Concatenates the data of all regions in order, ignoring gaps between their addresses,
		/// pads with zeros to 0x040000 bytes and sends the CRC-CCITT as the internal value with
		/// external 0. Regions of 0x100 and 0x200 bytes give 0x300 data bytes followed by 0x3FD00
		/// zeros; more than 0x040000 bytes makes the pad count negative and Enumerable.Repeat
		/// throws.
		/// </summary>
		void CheckCrc(int timeout, Weld.Entities.PrinterUnitInfo unitInfo, IEnumerable<FlashRegion> regions)
		{
			//Calculate Checksum
			var fullImage = regions.SelectMany(r => r.Data).ToList();
			fullImage.AddRange(Enumerable.Repeat((byte)0, 0x040000 - fullImage.Count));
			var checksum = CrcCCITT.Calculate(fullImage.AsIndexable());
			
			var values = new FlashCrcValues { Internal = checksum, External = 0x0 };
			var crcCheckCommand = new CheckCrcCommand(unitInfo.SerialNumber, values);

			if(!SendAndWaitSpecificResponse<CrcCheckResult>(crcCheckCommand, timeout, 3))
				throw new Exception(Resource.CrcCheckTimeout);
			if (!_run)
				throw new Exception(Resource.UserBreak);

			var result = _lastReceivedResult as CrcCheckResult;
			if (result == null)
				throw new Exception(Resource.CrcCheckTimeout);

			if (!result.Success)
				throw new Exception(Resource.FinalCrcMismatch.FormatWith(result.ErrorCode, values.Internal));
		}

		/// <summary>
		/// Sends, then waits up to timeout, repeating while no reply arrived and retries remain;
		/// with 3 retries and 10 s that is at most 3 sends and about 30 s. Returns true when any
		/// reply arrived or when stopped.
		/// </summary>
		bool SendAndWaitAnyResponse(Connections.Commands.IPortCommand command, int timeout, int retryCount)
		{
			_receiveEvent.Reset();
			_lastReceivedResult = null;

			while (_run && (_lastReceivedResult == null) && retryCount-- > 0)
			{
				command.SendTo(_commPort);

				WaitForReceiveSignal(timeout);
			}

			return !_run || (_lastReceivedResult != null);
		}

		private void WaitForReceiveSignal(int timeout)
		{
			_receiveEvent.WaitOne(timeout);
		}

		/// <summary>
		/// Like SendAndWaitAnyResponse, but a reply of another type is discarded and the command
		/// resent; returns true when stopped or when a T arrived.
		/// </summary>
		bool SendAndWaitSpecificResponse<T>(Connections.Commands.IPortCommand command, int timeout, int retryCount)
		{
			_receiveEvent.Reset();
			_lastReceivedResult = null;

			while (_run && ((_lastReceivedResult == null) || !(_lastReceivedResult is T)) && retryCount-- > 0)
			{
				if (_lastReceivedResult != null && !(_lastReceivedResult is T))
					_lastReceivedResult = null;

				command.SendTo(_commPort);

				WaitForReceiveSignal(timeout);
			}

			return !_run || _lastReceivedResult is T;
		}

		/// <summary>
		/// Any exception while listing devices counts as the port existing, which ends the wait
		/// loop and passes the check after it.
		/// </summary>
		bool PortDoesNotExist(String selectedPortName)
		{
			try
			{
				var list = new List<String>(Connections.Ports.Ftdi.Port.GetDeviceNames());
				return !list.Contains(selectedPortName);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Cleared by LoaderStop; every wait loop and send loop checks it.
		/// </summary>
		private volatile bool _run = true;
		/// <summary>
		/// Signalled by the parse callback on a decoded reply and by LoaderStop.
		/// </summary>
		private AutoResetEvent _receiveEvent = new AutoResetEvent(false);
		/// <summary>
		/// Written by the data-received handler, read by the worker after each wait.
		/// </summary>
		private Object _lastReceivedResult;
		#endregion

		/// <summary>
		/// Stops a running upload first, blocking until the worker ends, then frees the event.
		/// </summary>
		public override void Dispose()
		{
			if (_running)
				LoaderStop();

			_receiveEvent.Dispose();
		}
	}
}
