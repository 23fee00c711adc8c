/*
 * Drives the download screen. View events start either a record-list download or a download of the
 * selected records on a thread-pool task, and the _running flag lets only one run at a time. Each
 * run builds a procedure and registers it so Cancel can reach it. It writes every raw data block
 * it receives to a CRC-tagged .bin file in the Binary folder, then awaits the result while
 * reporting progress. On failure it shows a localized error; on success it passes the items to the
 * view. Every run ends by releasing the port provider and clearing _running, and Dispose waits on
 * that.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obtarel.Async;
using Obtarel.Checksums;
using Obtarel.Collections;
using Obtarel.Connections.PortProviders;
using Obtarel.Extensions;
using Obtarel.Weld.Communication.Messages;
using Obtarel.Weld.Communication.Procedures;
using Obtarel.Weld.Configurator.Forms;
using Obtarel.Weld.Configurator.Model;
using Obtarel.Weld.Configurator.Properties;
using Obtarel.Weld.Entities;
using Obtarel.Weld.Files;

namespace Obtarel.Weld.Configurator.Controllers {
    internal class RecordDownloadController : IDisposable {
        private static readonly log4net.ILog Log
            = log4net.LogManager.GetLogger(typeof(RecordDownloadController));

        /// <summary>
        /// Held while the cancel flag is checked or set and the worker is registered, so a Cancel
        /// cannot land between the check and the registration.
        /// </summary>
        private readonly object _cancelLock = new object();
        private readonly object _runLock = new object();
        private readonly object _disposeLock = new object();

        private readonly IDownloadForm _view;
        /// <summary>
        /// Reset at each start; volatile so the lock-free read in Cancel sees writes from other
        /// threads.
        /// </summary>
        private volatile bool _shouldCancel;
        private IPortProvider _portProvider;
        /// <summary>
        /// The procedure of the current run, stored by ShouldCancel so Cancel can stop it
        /// mid-transfer.
        /// </summary>
        private volatile ICancellable _currentCancellableWorker;
        private volatile bool _running;
        private bool _disposed;

        public RecordDownloadController(IDownloadForm view) {
            _view = view;
            AttachHandlers();
        }

        private void AttachHandlers() {
            // Each request asks the view for a fresh port provider, because every run stops and
            // disposes the one it used.
            _view.UserRecordListDownloadRequest += () =>
            {
                StartRecordListDownload(_view.GetPortProvider());
            };
            _view.UserRecordDownloadRequest += () =>
            {
                StartRecordDownload(_view.GetPortProvider());
            };
            _view.UserCancelRequest += Cancel;
        }

        public bool Running => _running;

        private void StartRecordDownload(IPortProvider portProvider) {
            // Quick check without the lock; StartRecordDownloadAsync checks again under _runLock
            // before it commits.
            if (_running) return;

            _portProvider = portProvider;
            _shouldCancel = false;

            // The target is an async void method, so the returned task completes at its first
            // await, not when the download ends.
            Task.Factory.StartNew(StartRecordDownloadAsync);
        }

        public void StartRecordListDownload(IPortProvider portProvider) {
            if (_running) return;
            _portProvider = portProvider;
            _shouldCancel = false;
            Task.Factory.StartNew(StartRecordListDownloadAsync);
        }

        public async void StartRecordDownloadAsync() {
            // Testing and setting inside the lock makes sure two starts cannot both get past this
            // point.
            lock (_runLock) {
                if (_running) return;
                _running = true;
            }

            try {
                var timeSpans = _view.GetSelectedRecords();
                _view.StartDownload();

                RecordItemsDownloadResult<IObtarelWeldRecord> result = null;

                using (var procedure = new RecordDownloadProcedure(_portProvider, timeSpans, true)) {
                    // A Cancel issued before this point ends the run here; the finally block still
                    // releases the port and resets the view.
                    if (ShouldCancel(procedure)) return;

                    // Runs once for each raw record received. The file name holds the record
                    // number, the serial zero-padded to nine digits (1234 gives 000001234), the
                    // start address as eight hex digits, the CRC as four hex digits, and eight
                    // GUID characters so repeated downloads never overwrite each other.
                    procedure.RawRecordDataReceived += (entry, dev, data) => {
                        var dir = FixedStorage.Instance.Folder.EnsureEnd("\\") + @"Binary\";
                        var crc = CrcCCITT.Calculate(data);

                        // The trailing backslash is trimmed before the folder is created.
                        PathHelper.EnsureFolderExistsForFolder(dir.TrimEnd('\\'));

                        using (var fs = new FileStream(dir + $"R{entry.GetFriendlyRecordNumber()}_SN{dev.SerialNumber:000000000}_ADDR{entry.RawStartAddress:x8}_CRC{crc:x4}_GUID{Guid.NewGuid().ToString().Substring(0, 8)}.bin", FileMode.Create, FileAccess.Write, FileShare.Read, 32768)) {
                            fs.Write(data, 0, data.Length);
                        }
                    };

                    var proc = await procedure.GetResultAsync(ReportProgress);
                    // On failure the localized message and title go to the view and the method
                    // returns, so result stays null and Success is never called.
                    if (proc.Type != PRType.Success) {
                        var info = new Obtarel.Weld.Communication.Localization().GetProcedureResult(proc.Type, proc.ErrorInfo);
                        _view.ShowErrorMessage(proc.Type, info.Message, info.Title, proc.ErrorInfo.GetDescription());
                        return;
                    }

                    result = proc.Value;
                }

                _view.Success(result.Items.ToArray<IObtarelWeldRecord>());
            } finally {
                // Runs on success, failure and cancel alike. _running is cleared last, so
                // Dispose's wait loop ends only after the port has been stopped and disposed.
                _view.FinishDownload();
                if (_portProvider != null) {                
                    _portProvider.Stop();                    
                    _portProvider.Dispose();                    
                }
                _running = false;
            }
        }

        /// <summary>
        /// Progress is logged to one decimal place, so 42.26 is written as 42.3.
        /// </summary>
        private void ReportProgress(IStateInfo s) {
            _view.SetProgress(s.Name, (double) s.Progress);
            Log.Info($"State changed to {s.Name}, progress {s.Progress:0.0}%");
        }

        public async void StartRecordListDownloadAsync() {
            lock (_runLock) {
                if (_running) return;
                _running = true;
            }
            try {
                // Clearing the list first means a failed or cancelled run leaves the grid empty
                // instead of showing stale entries.
                _view.ClearItems();
                _view.StartDownload();
                IIndexable<RecordListEntry> result = IIndexableExt.Empty<RecordListEntry>();

                using (var procedure = new RecordListDownloadProcedure(_portProvider)) {
                    if (ShouldCancel(procedure)) return;

                    procedure.RawRecordListDataReceived += (dev, data) =>
                    {
                        var dir = FixedStorage.Instance.Folder.EnsureEnd("\\") + @"Binary\";
                        var crc = CrcCCITT.Calculate(data);

                        PathHelper.EnsureFolderExistsForFolder(dir);

                        // The list dump also records the firmware build as four hex digits.
                        using (var fs = new FileStream(dir + $"RLIST_SN{dev.SerialNumber:000000000}_FW{dev.FwBuildRaw:x4}_CRC{crc:x4}_GUID{Guid.NewGuid().ToString().Substring(0, 8)}.bin", FileMode.Create, FileAccess.Write, FileShare.Read, 32768))
                        {
                            fs.Write(data, 0, data.Length);
                        }
                    };

                    var proc = await procedure.GetResultAsync(ReportProgress);
                    if (proc.Type != PRType.Success) {
                        var info = new Obtarel.Weld.Communication.Localization().GetProcedureResult(proc.Type, proc.ErrorInfo);
                        _view.ShowErrorMessage(proc.Type, info.Message, info.Title, proc.ErrorInfo.GetDescription());
                        return;

                    }

                    result = proc.Value.Items;
                }

                // Each entry becomes one grid row built by CreateDataGridRecListInfo.
                _view.SetRecordList(result.Select(CreateDataGridRecListInfo).ToArray());
            } finally {
                _view.FinishDownload();
                if (_portProvider != null) {
                    _portProvider.Stop();
                    _portProvider.Dispose();
                }
                _running = false;
            }
        }

        /// <summary>
        /// Rows start unselected and keep the entry for later download. Sentinel times and
        /// durations become null, and the firmware text is prefixed with "v1.0.".
        /// </summary>
        private RecordListInfo CreateDataGridRecListInfo(RecordListEntry r) {
            var ret = new RecordListInfo {
                IsSelectedForDownload = false,
                ActualRecordEntry = r,
                RecordType = r.RecordType,
                ChannelType = r.ChannelType,
                ID = r.GetFriendlyRecordNumber(),
                TorchNumber = r.TorchNumber,
                FwBuildNumber = "v1.0." + r.GetFullVersionString(),
                StartTime = !IsValid(r.StartTime) ? (DateTime?)null : r.StartTime,
                StopTime = !IsValid(r.StopTime) ? (DateTime?)null : r.StopTime,
                Duration = !IsValid(r.Duration()) ? (TimeSpan?)null : r.Duration(),
                RecordFlags = r.RecordFlags
            };
            var parsed = r.ExtendedInfo;
            // Extended header fields exist only on some entries; when present, each empty value is
            // replaced with the localized not-available text.
            if (parsed != null) {
                ret.ContainsExtendedHeaderInfo = true;
                ret.ChannelName = ValueOrNA(parsed.ChannelName);
                ret.ProjectCode = ValueOrNA(parsed.ProjectCode);
                ret.ProjectName = ValueOrNA(parsed.ProjectName);
                ret.ProcedureCode = ValueOrNA(parsed.ProcedureCode);
                ret.ProcedureName = ValueOrNA(parsed.ProcedureName);
                ret.WeldCode = ValueOrNA(parsed.WeldCode);
                ret.WelderCode = ValueOrNA(parsed.WelderCode);
                ret.WelderName = ValueOrNA(parsed.WelderName);
                ret.JobCode = ValueOrNA(parsed.JobCode);
                ret.Method = ValueOrNA(parsed.Method);
                ret.Consumables = ValueOrNA(parsed.Consumables);
                ret.Direction = ValueOrNA(parsed.Direction);
                ret.Position = ValueOrNA(parsed.Position);
                ret.Pass = ValueOrNA(parsed.Pass);
                ret.Gas = ValueOrNA(parsed.Gas);
            }

            return ret;
        }

        private string ValueOrNA(string value) {
            return value.IsNullOrEmpty() ? Resources.NotAvailable : value;
        }

        private bool IsValid(TimeSpan timeSpan) {
            // A duration counts only if strictly positive and not a min/max sentinel, so a
            // zero-length record shows no duration.
            return timeSpan != TimeSpan.MinValue && timeSpan != TimeSpan.MaxValue && timeSpan.TotalSeconds > 0 ;
        }

        private bool IsValid(DateTime dateTime) {
            // The Unix epoch minimum and the DateTime extremes are treated as "no time recorded".
            return dateTime != UnixTimeTag.MinUnixDateTime && dateTime != DateTime.MinValue && dateTime != DateTime.MaxValue;
        }

        /// <summary>
        /// Returns true if a cancel is already pending; otherwise it registers the procedure so a
        /// later Cancel reaches it.
        /// </summary>
        protected bool ShouldCancel(ICancellable currentCancellable) {
            lock (_cancelLock) {
                if (_shouldCancel) return true;
                _currentCancellableWorker = currentCancellable;
                return false;
            }
        }

        public void Cancel() {
            // Repeated cancels return early. The flag stays set until the next start resets it.
            if (_shouldCancel) return;
            lock (_cancelLock) {
                _shouldCancel = true;
                var currentCancellableWorker = _currentCancellableWorker;
                currentCancellableWorker?.Cancel();
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
            // Only the explicit Dispose path does work; no finalizer calls this with false.
            if (_disposed || !disposing) return;

            lock (_disposeLock) {
                // Checked again inside the lock so concurrent Dispose calls do the work only once.
                if (_disposed) return;

                Cancel();
                // Polls _running up to 10 times at 50 ms, about 500 ms in all, then disposes the
                // port provider whether or not the run has finished.
                var iterations = 10;
                while (_running && iterations-- > 0) {
                    Thread.Sleep(50);
                }

                _portProvider?.Dispose();

                _disposed = true;
            }
        }

    }
}
