/*
 * Downloads the raw blocks of one record, chosen by its number, from a device. A RecordDownloader
 * does the port work, and its outcome is wrapped in a RecordItemsDownloadResult that carries the
 * device info and the port's string form.
 */
using System;
using System.Threading.Tasks;
using Obtarel.Async;
using Obtarel.Collections;
using Obtarel.Connections.PortProviders;
using Obtarel.Connections.Ports;
using Obtarel.Weld.Communication.Messages;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Communication.Procedures
{
    public class RecordBlocksDownloadProcedure : AsyncProcedureBase<RecordItemsDownloadResult<RecordDownloadBlock>>
    {
        private readonly int _recordNumber;
        /// <summary>
        /// Passed unchanged to RecordDownloader, and true by default.
        /// </summary>
        private readonly bool _downloadInBlocks;

        public RecordBlocksDownloadProcedure(IPortProvider portProvider, int recordNumber, bool downloadInBlocks = true)
            : base(portProvider)
        {
            _recordNumber = recordNumber;
            _downloadInBlocks = downloadInBlocks;
        }

        protected override async Task<ProcedureResult<RecordItemsDownloadResult<RecordDownloadBlock>>> GetResultAsyncInternal(
            Action<IStateInfo> stateChangeListener, INotifyPort port, DeviceInfo deviceInfo)
        {
            using (var downloader = new RecordDownloader(deviceInfo, _recordNumber, port, _downloadInBlocks))
            {
                // A cancellation found before the download starts still returns a result object,
                // with an empty block list rather than null.
                if (ShouldCancel(downloader))
                    return new ProcedureResult<RecordItemsDownloadResult<RecordDownloadBlock>>(PRType.Canceled, new RecordItemsDownloadResult<RecordDownloadBlock>(deviceInfo, port.ToString(), IIndexableExt.Empty<RecordDownloadBlock>()));

                var result = await downloader.GetResultAsync(stateChangeListener);
                // The downloader's result type is kept. A null value, as an unsuccessful download
                // may give, becomes an empty list, so the wrapped result never holds a null
                // collection.
                return new ProcedureResult<RecordItemsDownloadResult<RecordDownloadBlock>>(result.Type, new RecordItemsDownloadResult<RecordDownloadBlock>(deviceInfo, port.ToString(), result.Value ?? IIndexableExt.Empty<RecordDownloadBlock>()));
            }
        }
    }
}
