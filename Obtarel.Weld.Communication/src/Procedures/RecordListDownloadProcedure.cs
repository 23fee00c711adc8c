/*
 * Downloads a device's record list and, where the device supports it, the per-record header list,
 * joining them by position. GetResultAsyncInternal runs a RecordDownloader, merges the block data,
 * raises RawRecordListDataReceived and parses it with RecordListParser. For a non-empty list on a
 * capable device, GetHeaderList downloads header blocks and parses them with HeaderListParser. It
 * then sets each entry's ExtendedInfo from the header at the same index. Every failure returns a
 * ProcedureResult with the device info and the list held at that point, plus a ProcedureError that
 * carries the last reported state.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Obtarel.Async;
using Obtarel.Collections;
using Obtarel.Connections.Ports;
using Obtarel.Connections.PortProviders;
using Obtarel.Parsing;
using Obtarel.Weld.Communication.Messages;
using Obtarel.Weld.Communication.Parsers;
using Obtarel.Weld.Entities;
using log4net;

namespace Obtarel.Weld.Communication.Procedures
{
	public class RecordListDownloadProcedure : AsyncProcedureBase<RecordItemsDownloadResult<RecordListEntry>>
	{
		public RecordListDownloadProcedure(IPortProvider portProvider)
			: base(portProvider)
		{
		}

		protected override async Task<ProcedureResult<RecordItemsDownloadResult<RecordListEntry>>> GetResultAsyncInternal(Action<IStateInfo> stateChangeListener, INotifyPort port, DeviceInfo deviceInfo)
		{
			IStateInfo capturedState = null;
			// The wrapper remembers the last state so that any later error can report where the
			// procedure stopped.
			Action<IStateInfo> stateListenerWrapper = state =>
				{
					capturedState = state;
					stateChangeListener(state);
				};
			try
			{
				// The list starts empty, so a cancel or a download failure returns an empty list
				// rather than null.
				var recList = IIndexableExt.Empty<RecordListEntry>();
                var blocks = IIndexableExt.Empty<RecordDownloadBlock>();
				using (var downloader =
					new RecordDownloader(deviceInfo, 0, port, true))
				{
					// A cancel is checked before the download starts and returns Cancelled with
					// the empty list.
					if (ShouldCancel(downloader))
					{
						return new ProcedureResult<RecordItemsDownloadResult<RecordListEntry>>(
							PRType.Cancelled,
                            new RecordItemsDownloadResult<RecordListEntry>(deviceInfo, port.ToString(), recList));
					}

					var result = await downloader.GetResultAsync(stateListenerWrapper);
					if (result.Type != PRType.OK)
					{
						// The downloader's own result type is passed on unchanged. Its error gains
						// the captured state, this procedure's name and a context message.
						return new ProcedureResult<RecordItemsDownloadResult<RecordListEntry>>(
							result.Type,
                            new RecordItemsDownloadResult<RecordListEntry>(deviceInfo, port.ToString(), recList),
							result.ErrorInfo
							      .ChangeStateInfo(capturedState)
							      .PrependProcedureName(GetType().Name)
							      .PrependMessage("While downloading record list"));
					}

					blocks = result.Value;
				}

				// Block payloads are joined in block order into one array. The raw event fires
				// before parsing, so listeners get the bytes even when parsing fails.
				var mergedBlocks = blocks.SelectProjected(b => b.Data).ConcatToSingleArray();
				OnRawRecordListDataReceived(deviceInfo, mergedBlocks);
				var parser = new RecordListParser();
				stateListenerWrapper(new StateInfo(String.Format("Parsing {0} bytes", mergedBlocks.Length), 0));
				var parserResult = parser.Parse(mergedBlocks.AsIndexable());
				if (parserResult.Type != ParserResultType.OK)
				{
					// A parse failure becomes GotResultButError. PartialBuffer holds at most the
					// first 512 merged bytes.
					return new ProcedureResult<RecordItemsDownloadResult<RecordListEntry>>(
						PRType.GotResultButError,
                        new RecordItemsDownloadResult<RecordListEntry>(deviceInfo, port.ToString(), recList),
						new ProcedureError
						{
							ShortMessage = parserResult.Message,
							Exception = parserResult.Exception,
							LastState = capturedState,
							ParserName = parser.GetType().Name,
							ProcedureName = GetType().Name,
							PartialBuffer = mergedBlocks.Take(512).ToArray()
						});
				}

				recList = parserResult.Value;

				// With no records, or no header-list support, the simple list is returned as OK
				// and no header request is sent.
				if (recList.Length == 0 || !CapabilitiesFactory.CreateFor(deviceInfo).Comm_SupportsHeaderListDownload)
				{
					return new ProcedureResult<RecordItemsDownloadResult<RecordListEntry>>(
						PRType.OK,
                        new RecordItemsDownloadResult<RecordListEntry>(deviceInfo, port.ToString(), recList));
				}

				
					// The caller's listener is passed on, not the wrapper. GetHeaderList keeps its
					// own captured state.
					return await GetHeaderList(recList, stateChangeListener, port, deviceInfo);
			}
			catch (Exception e)
			{
				Log.Error(e);
				// Any exception becomes ExceptionOccurred with a null value. The last state
				// captured before the throw is attached.
				return new ProcedureResult<RecordItemsDownloadResult<RecordListEntry>>(
					PRType.ExceptionOccurred,
					null,
					new ProcedureError
					{
						ShortMessage = e.Message,
						Exception = e,
						LastState = capturedState,
						ProcedureName = GetType().Name
					});
			}
		}

		private async Task<ProcedureResult<RecordItemsDownloadResult<RecordListEntry>>> GetHeaderList(IIndexable<RecordListEntry> recList, Action<IStateInfo> stateChangeListener, INotifyPort port,
			DeviceInfo deviceInfo)
		{
			IStateInfo capturedState = null;
			Action<IStateInfo> stateListenerWrapper = state =>
			{
				capturedState = state;
				stateChangeListener(state);
			};
			try
			{
                var blocks= IIndexableExt.Empty<HeaderListDownloadBlock>();
				using (var downloader = new HeaderListDownloader(deviceInfo, recList, port, true))
				{
					if (ShouldCancel(downloader))
					{
						return new ProcedureResult<RecordItemsDownloadResult<RecordListEntry>>(
							PRType.Cancelled,
                            new RecordItemsDownloadResult<RecordListEntry>(deviceInfo, port.ToString(),recList));
					}

					var result = await downloader.GetResultAsync(stateListenerWrapper);
					if (result.Type != PRType.OK)
					{
						return new ProcedureResult<RecordItemsDownloadResult<RecordListEntry>>(
							result.Type,
                            new RecordItemsDownloadResult<RecordListEntry>(deviceInfo, port.ToString(), recList),
							result.ErrorInfo
								  .ChangeStateInfo(capturedState)
								  .PrependProcedureName(GetType().Name)
								  .PrependMessage("While downloading extended record list"));
					}

					blocks = result.Value;
				}

				var mergedBlocks = blocks.SelectProjected(b => b.Data).ConcatToSingleArray();
				// The event is raised a second time, now with header bytes, so subscribers see
				// both downloads through one event.
				OnRawRecordListDataReceived(deviceInfo, mergedBlocks);
				var parser = new HeaderListParser(recList);
				stateListenerWrapper(new StateInfo(String.Format("Parsing extended rec. list ({0} bytes)", mergedBlocks.Length), 0));
				var parserResult = parser.Parse(mergedBlocks.AsIndexable());
				if (parserResult.Type != ParserResultType.OK)
				{
					return new ProcedureResult<RecordItemsDownloadResult<RecordListEntry>>(
						PRType.GotResultButError,
                        new RecordItemsDownloadResult<RecordListEntry>(deviceInfo, port.ToString(), recList),
						new ProcedureError
						{
							ShortMessage = parserResult.Message,
							Exception = parserResult.Exception,
							LastState = capturedState,
							ParserName = parser.GetType().Name,
							ProcedureName = GetType().Name,
							PartialBuffer = mergedBlocks.Skip(parserResult.NextOffset).Take(512).ToArray()
						});
				}

				var extendedRecList = parserResult.Value;

				// Headers are joined to records only by position, so a count mismatch is refused.
				// The simple list is still returned, without extended info.
				if (recList.Length != extendedRecList.Length)
				{
					return new ProcedureResult<RecordItemsDownloadResult<RecordListEntry>>(
						PRType.GotResultButError,
                        new RecordItemsDownloadResult<RecordListEntry>(deviceInfo, port.ToString(), recList),
						new ProcedureError
						{
							ShortMessage = "Extended (header) list length different from simple list length",
							LastState = capturedState,
							ParserName = parser.GetType().Name,
							ProcedureName = GetType().Name
						});
				}

				// Finally
				for (int ix = 0; ix < recList.Length; ++ix)
				{
					// Entry ix gets header block ix, which relies on both lists sharing one order.
					recList[ix].ExtendedInfo = extendedRecList[ix];
				}

				return new ProcedureResult<RecordItemsDownloadResult<RecordListEntry>>(
					PRType.OK,
                    new RecordItemsDownloadResult<RecordListEntry>(deviceInfo, port.ToString(), recList));
			}
			catch (Exception e)
			{
				Log.Error(e);
				return new ProcedureResult<RecordItemsDownloadResult<RecordListEntry>>(
					PRType.ExceptionOccurred,
					null,
					new ProcedureError
					{
						ShortMessage = e.Message,
						Exception = e,
						LastState = capturedState,
						ProcedureName = GetType().Name
					});
			}
		}

		protected virtual void OnRawRecordListDataReceived(IDeviceInfo deviceInfo, Byte[] mergedBlocks)
		{
			// The handler is copied to a local first, so an unsubscribe between the null check and
			// the call cannot cause a null call.
			var handler = RawRecordListDataReceived;
			if (handler != null)
			{
				handler(deviceInfo, mergedBlocks);
			}
		}

		public event Action<IDeviceInfo, Byte[]> RawRecordListDataReceived;
	}
}
