/*
 * Downloads and parses a list of records from a device, one at a time. For each entry, a
 * factory-made downloader fetches the record's blocks, with up to four attempts. The blocks are
 * joined into one byte array, raised through RawRecordDataReceived, parsed by a parser chosen for
 * that entry, stamped with download details and collected. Progress from each downloader goes
 * through a wrapper that labels the record and puts in the overall progress. A cancellation, a
 * failed download or a failed parse stops the loop and returns the records parsed so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Obtarel.Async;
using Obtarel.Collections;
using Obtarel.Connections.PortProviders;
using Obtarel.Connections.Ports;
using Obtarel.Parsing;
using Obtarel.Weld.Communication.Messages;
using Obtarel.Weld.Communication.Parsers;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Communication.Procedures
{
    public class RecordDownloadProcedure : AsyncProcedureBase<RecordItemsDownloadResult<IObtarelWeldRecord>>
    {
        /// <summary>
        /// Copied to an array when the procedure is built, so the source sequence is walked only
        /// once and later changes to it have no effect.
        /// </summary>
        private readonly IRecordListEntry[] _recordEntries;
        private readonly bool _downloadInBlocks;

        /// <summary>
        /// Raised with each record's joined raw bytes before parsing, so handlers still get the
        /// data when parsing then fails.
        /// </summary>
        public event Action<IRecordListEntry, IDeviceInfo, byte[]> RawRecordDataReceived;

        public RecordDownloadProcedure(IPortProvider portProvider, IEnumerable<IRecordListEntry> entries, bool downloadInBlocks = true)
            : base(portProvider)
        {
            _recordEntries = entries.ToArray();
            _downloadInBlocks = downloadInBlocks;
        }

        protected override async Task<ProcedureResult<RecordItemsDownloadResult<IObtarelWeldRecord>>> GetResultAsyncInternal(
            Action<IStateInfo> stateChangeListener, INotifyPort port, DeviceInfo deviceInfo)
        {
            var records = new List<IObtarelWeldRecord>();
            // Holds the last state sent through the wrapper; errors report it as LastState.
            IStateInfo capturedState = null;
            var prefix = "Downloading records";
            decimal overallProgress = 0.0m;
            // Keeps the downloader's state name but puts the record prefix in front of it. It
            // replaces the downloader's own progress with overallProgress. The lambda captures
            // prefix and overallProgress, so the loop's updates show up in later reports.
            Action<IStateInfo> stateListenerWrapper = state =>
            {
                state = new StateInfo(prefix + state.Name, overallProgress);
                capturedState = state;
                stateChangeListener(state);
            };

            try
            {
                for (var i = 0; i < _recordEntries.Length; i++)
                {
                    var entry = _recordEntries[i];
                    // The cast comes before the division to avoid integer division. With 4
                    // entries, i = 1 gives 1/4*100 = 25, and the last entry reports 75; 100 is
                    // never reported here.
                    overallProgress = (decimal) i/_recordEntries.Length*100;
                    prefix = $"Rec. {entry.GetFriendlyRecordNumber()} ({i + 1}/{_recordEntries.Length}): ";

                    stateListenerWrapper(new StateInfo("Started download in blocks", overallProgress));
                    IIndexable<RecordDownloadBlock> blocks = IIndexableExt.Empty<RecordDownloadBlock>();
                    // The do-while with a post-decrement runs 4 times at most. The check sees 3,
                    // 2, 1 and then stops at 0. Each attempt builds a fresh downloader.
                    var retryCount = 3;
                    var resultType = PRType.CompleteResult;
                    ProcedureResult<IIndexable<RecordDownloadBlock>> result = null;

                    do
                    {
                        using (var downloader = RecordDownloaderFactory.CreateRecordDownloader(deviceInfo, entry, port, _downloadInBlocks))
                        {
                            // Checked before every attempt. A cancel returns the records already
                            // parsed.
                            if (ShouldCancel(downloader))
                                return new ProcedureResult<RecordItemsDownloadResult<IObtarelWeldRecord>>(PRType.Canceled, new RecordItemsDownloadResult<IObtarelWeldRecord>(deviceInfo, port.ToString(), records.AsIndexable()));

                            result = await downloader.GetResultAsync(stateListenerWrapper);
                            resultType = result.Type;
                            // A canceled download ends the whole procedure at once, with no retry.
                            if (resultType == PRType.Canceled)
                                return ProcedureResult.Canceled(new RecordItemsDownloadResult<IObtarelWeldRecord>(deviceInfo, port.ToString(), records.AsIndexable()));
                            // Blocks are taken only from a complete result; otherwise they stay
                            // empty.
                            if (resultType == PRType.CompleteResult)
                                blocks = result.Value;
                        }

                        if (resultType == PRType.CompleteResult)
                            break;
                    } while (retryCount-- > 0);

                    // Reached after every attempt has failed. It returns the last attempt's result
                    // type and error info, extended with the last state, this procedure's name and
                    // the entry. The loop runs at least once, so result is set here.
                    if (resultType != PRType.CompleteResult)
                        return new ProcedureResult<RecordItemsDownloadResult<IObtarelWeldRecord>>(resultType, new RecordItemsDownloadResult<IObtarelWeldRecord>(deviceInfo, port.ToString(), records.AsIndexable()),
                            result.ErrorInfo.ChangeStateInfo(capturedState).PrependProcedureName(GetType().Name).PrependMessage("While downloading record " + entry));

                    stateListenerWrapper(new StateInfo("Started parsing", overallProgress));

                    // Joins the blocks' Data arrays, in block order, into one array.
                    var mergedBlocks = blocks.Select(b => b.Data).ConcatToSingleArray();
                    OnRawRecordDataReceived(entry, deviceInfo, mergedBlocks);
                    var parser = RecordParserFactory.GetRecordParser(entry);
                    var parserResult = parser.Parse(mergedBlocks.AsIndexable());

                    if (parserResult.Type != ParserResultType.Ok)
                    {
                        return new ProcedureResult<RecordItemsDownloadResult<IObtarelWeldRecord>>(PRType.Error, new RecordItemsDownloadResult<IObtarelWeldRecord>(deviceInfo, port.ToString(), records.AsIndexable()), new ProcedureError()
                        {
                            ShortMessage = "Error while loading record " + entry + ". " + Environment.NewLine + parserResult.Message,
                            Exception = parserResult.Exception,
                            ParserName = parser.GetType().Name,
                            LastState = capturedState,
                            PartialBuffer = mergedBlocks.AsIndexable().Offset(parserResult.NextOffset).Take(512).ToArray(),
                            ProcedureName = GetType().Name
                        });
                    }

                    var record = parserResult.Value;
                    // Stamps the machine and user name, the local time, the port text and this
                    // assembly's version.
                    record.Properties.DownloadedBy = Environment.MachineName + "/" + Environment.UserName;
                    record.Properties.TimeDownloaded = DateTime.Now;
                    record.Properties.PortInformation = port.ToStringSafe();
                    record.Properties.ToolVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                    records.Add(record);
                }

                // An empty entry list also ends here, as a complete result with no records.
                return new ProcedureResult<RecordItemsDownloadResult<IObtarelWeldRecord>>(PRType.CompleteResult, new RecordItemsDownloadResult<IObtarelWeldRecord>(deviceInfo, port.ToString(), records.AsIndexable()));
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown by the state listener or an event handler,
                // is logged. It is returned as an Exception result with a null value, so records
                // already parsed are not returned.
                Log.Error(ex);
                return new ProcedureResult<RecordItemsDownloadResult<IObtarelWeldRecord>>(PRType.Exception,
                    null, new ProcedureError()
                    {
                        ShortMessage = ex.Message,
                        Exception = ex,
                        LastState = capturedState,
                        ProcedureName = GetType().Name,
                    });
            }
        }

        protected virtual void OnRawRecordDataReceived(IRecordListEntry entry, IDeviceInfo devInfo, byte[] mergedBlocks)
        {
            // The null-conditional call makes a run with no subscribers do nothing here.
            RawRecordDataReceived?.Invoke(entry, devInfo, mergedBlocks);
        }
    }
}
