/*
 * Runs a firmware upload to a device over a command dispatcher. It reads an Intel HEX file, splits
 * it into page-sized regions and queues one page per region in the shared upload state. It then
 * advances a mode kept in _pmuContext.UploadState as device replies arrive: Waiting, an optional
 * erase, SendingPages, RequestingCrcCheck, WaitingFinalizeConfirmation and finally Finished. Start
 * begins the sequence, and the ConsumeItem overloads react to flash responses, state (HELLO)
 * reports, raw data packets and user commands. A watchdog repeats the start request while the mode
 * stays Waiting, and several elapsed timers throttle resends and decide when to restart. _lock
 * guards the page queue, _sendLock serializes sends, and outcomes are reported through the
 * Started, FinishedSuccessfully and Canceled events.
 */
using log4net;
using Obtarel.Checksums;
using Obtarel.Collections;
using Obtarel.Connections.Commands;
using Obtarel.Flash;
using Obtarel.Flash.Parsers;
using Obtarel.Pmu.Concentrator.FlashUpload.Commands;
using Obtarel.Pmu.Concentrator.FlashUpload.Messages;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Concentrator.PmuState.Messages;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;
using Obtarel.Timers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Obtarel.Pmu.Concentrator.FlashUpload.Consumers
{
   /// <summary>
   /// Of the four consumer overloads, three return early unless the context's target mode is
   /// FlashUpload; only the user-command overload acts regardless of target mode.
   /// </summary>
   public class FlashUploadManager : IFlashUploadManager, IStoppable, IDisposable,
      IConsumer<IFlashUploadResponse>, IConsumer<IPmuStateInfo>, IConsumer<IRawPacket>, IConsumer<IFlashUserCommand>
   {
      private readonly PmuLog Log;
      private readonly IPmuContext _pmuContext;
      private readonly ISimpleCommandDispatcher _commandDispatcher;
      /// <summary>
      /// Reset to 0 by Start. In RequestingCrcCheck it is incremented each time the CRC request is
      /// re-sent; once it reaches 5, further non-OK replies go to UnexpectedResponseReceived.
      /// </summary>
      private volatile int _finalCrcRetryCount;

      /// <summary>
      /// Never reset in this class; DeviceNotInUploadMode does nothing while this reads 10 seconds
      /// or less.
      /// </summary>
      private volatile ElapsedTimer _timeConnected = ElapsedTimer.Create(true);
      /// <summary>
      /// Reset by Start and by every SendStartRequest, so the restart gates (30 s in
      /// UnexpectedResponseReceived, 40 s in DeviceNotInUploadMode) count from the latest start
      /// request.
      /// </summary>
      private readonly ElapsedTimer _timeStarted = ElapsedTimer.Create(false);
      /// <summary>
      /// Reset after every dispatched command of any kind; a CRC re-request waits until more than
      /// 20 s have passed since the last send.
      /// </summary>
      private readonly ElapsedTimer _timeLastSent = ElapsedTimer.Create(false);
      /// <summary>
      /// Reset after each page is sent; SendNextPage with dontSendIfRecentlySent skips sending when
      /// less than 7 s have passed.
      /// </summary>
      private readonly ElapsedTimer _timeLastPageSent = ElapsedTimer.Create(true);
      /// <summary>
      /// Limits FLASH ERASE requests to one per 20 seconds when the device keeps reporting that it
      /// is waiting for an erase.
      /// </summary>
      private readonly ElapsedTimer _timeLastEraseReqSent = ElapsedTimer.Create(false);
      /// <summary>
      /// On timeout, WatchdogTimer_WatchdogTimeout re-sends the start request while Mode is
      /// Waiting. It is reset by each start request and each flash response, and stopped by
      /// ChangeUploadMode for every mode except Waiting.
      /// </summary>
      private readonly WatchdogTimer _watchdogTimer = WatchdogTimer.UsingIntervalSec(40);
      /// <summary>
      /// Serializes page-list generation with taking the next page, so SendNextPage never reads a
      /// list that is half rebuilt.
      /// </summary>
      private readonly TimedLock _lock = new TimedLock(nameof(FlashUploadManager));
      /// <summary>
      /// Keeps logging, dispatch and the _timeLastSent reset together as one step.
      /// </summary>
      private readonly object _sendLock = new object();

      /// <summary>
      /// The empty delegates let the events be raised without a null check.
      /// </summary>
      public event Action<FlashUploadManager, FwUploadInfo> Started = delegate { };
      public event Action<FlashUploadManager> FinishedSuccessfully = delegate { };
      public event Action<FlashUploadManager> Canceled = delegate { };

      /// <summary>
      /// The configured address ranges, each with a device type and memory location; used both to
      /// reject out-of-range data and to map regions to pages.
      /// </summary>
      private IEnumerable<FlashUploadRegion> Regions => UploadSettings.Regions;

      /// <summary>
      /// Reading this can parse the file, and it can still return null when no upload info is set
      /// or parsing failed.
      /// </summary>
      private IFlashData FlashData
      {
         get
         {
            //Lazy initialization. FlashData is needed only when going to upload mode, and must not be available (prepared)
            //before. So lazily preparing it when it's needed is quite a logical choice
            PrepareFlashIfNeeded();
            return _flashData;
         }
      }
      private void PrepareFlashIfNeeded()
      {
         if (_flashData == null)
         {
            PrepareFlash();
         }
      }


      /// <summary>
      /// Holds the page-sized regions built by PrepareFlash; set to null again by ReleaseFlashData
      /// after a successful upload or a failed parse.
      /// </summary>
      private IFlashData _flashData;
      private IFlashUploadSettings? _uploadSettings;
      /// <summary>
      /// Normally already set by the constructor and refreshed in Start; the lazy read only covers
      /// a null value from capabilities.
      /// </summary>
      private IFlashUploadSettings UploadSettings
      {
         get
         {
            if (_uploadSettings == null)
            {
               _uploadSettings = _pmuContext.Capabilities.FwUploadSettings;
            }

            return _uploadSettings;
         }
      }
      /// <summary>
      /// Used as the split size in PrepareFlash and as the exact Data length RegionToPage requires
      /// from every region.
      /// </summary>
      private int PageSizeInBytes => UploadSettings.PageSizeInBytes();

      /// <summary>
      /// Once true, Dispose does nothing more and Start throws ObjectDisposedException.
      /// </summary>
      private bool _disposed; //started as false


      public void Dispose()
      {
         Dispose(disposing: true);
      }

      /// <summary>
      /// Unlike CancelWithReason, this neither changes the target mode nor raises Canceled; it only
      /// forces Stopped and tears down the watchdog.
      /// </summary>
      private void Dispose(bool disposing)
      {
         if (_disposed)
         {
            return;
         }

         ChangeUploadMode(FlashUploadMode.Stopped, reason: "External stop request");

         _watchdogTimer.Stop();
         _watchdogTimer.Dispose();

         _disposed = true;
      }

      private void PrepareFlash()
      {
         // The early returns for missing upload info leave _flashData unchanged, and a file that
         // cannot be parsed releases it. Callers must therefore check FlashData for null, not just
         // that this method returned.
         IFlashData? parsedFlashData = null;
         // Set in the shared upload state, for example by the StartFlashUploadCommand handler
         // below.
         var upInfo = _pmuContext.UploadState.FwUploadInfo;

         if (upInfo == null)
         {
            Log.Debug("There is nothing prepared for upload");
            return;
         }

         if (upInfo.Filename == null)
         {
            Log.Debug("Filename is null");
            return;
         }

         Log.Debug("Loading: ", upInfo);

         // A missing or unreadable file throws here; when called from GeneratePageList, that
         // exception is caught there and the upload is canceled.
         using (var sr = new StreamReader(upInfo.Filename))
         {
            IFlashFileParser flashParser = new IntelHexFileParser(sr);
            parsedFlashData = flashParser.Parse();
         }

         // Cancel raises Canceled from inside PrepareFlash, before the caller has seen the null
         // result.
         if (parsedFlashData == null)
         {
            Log.Error("Unable to parse ", upInfo);
            ReleaseFlashData();
            Cancel();

            return;
         }

         Log.Info(string.Format("Preparing flash data for transmission: block size = {0}B, page size = {1}blk ({2}B), format: {3}",
            UploadSettings.BlockSizeInBytes,
            UploadSettings.PageSizeInBlocks,
            PageSizeInBytes,
            UploadSettings.MustSendAsciiData ? "ASCII HEX" : "BINARY"));

         // The merged copy, with gaps of up to 1 byte joined, feeds only the region log below; the
         // split that follows works on parsedFlashData, not on mergedFlashData.
         parsedFlashData = parsedFlashData.ChangeVersion(upInfo.Version.ToSimpleVersion());
         var mergedFlashData = parsedFlashData.MergeAdjacentRegions(driftToleranceInBytes: 1);
         using (var regionsPooledObject = StringBuilderPool.GetPooledObject("DumpInitialRegions"))
         {
            var sb = regionsPooledObject.Object;
            sb.AppendLine("Flash file contains following regions (before splitting into blocks):");
            foreach (var region in mergedFlashData.Regions)
            {
               sb.AppendLine(" - " + region);
            }

            Log.Info(sb.ToString());
         }

         Log.Info(string.Format("Splitting into {0} byte regions", PageSizeInBytes));
         // Every region must come out exactly PageSizeInBytes long, or RegionToPage throws while
         // the page list is built.
         _flashData = parsedFlashData.SplitIntoRegions(PageSizeInBytes);

         var uploadRegions = Regions;
         // A region fits a configured range only when both its start and its end lie between that
         // range's Start and End; regions that fit none of the ranges are collected here.
         var regionsThatDontFit = _flashData.Regions.Where(r => uploadRegions.All(reg => DoesNotFit(r, reg))).ToList();
         if (regionsThatDontFit.Count > 0)
         {
            foreach (var regionThatDoesntFit in regionsThatDontFit)
            {
               // An out-of-range region made only of zero bytes is dropped without comment; a
               // single nonzero byte cancels the upload and throws, so nothing is programmed.
               if (!IsEmpty(regionThatDoesntFit.Data))
               {
                  var msg = $"{regionThatDoesntFit} contains data, but does not fit into defined internal/external/commmodule flash regions! Device will not be programmed!";
                  Log.Error(msg);
                  Log.Error($"Region {regionThatDoesntFit} hex dump (first 64 bytes): {regionThatDoesntFit.Data.AsIndexable().Take(64).ToHexString()}");
                  Cancel();
                  throw new InvalidOperationException(msg);
               }

               // Removing while looping is possible because the loop walks the ToList copy, not
               // _flashData.Regions.
               _flashData.Regions.Remove(regionThatDoesntFit);
            }
         }
      }

      /// <summary>
      /// Also returns true for a zero-length array.
      /// </summary>
      private bool IsEmpty(byte[] data)
      {
         for (int i = 0; i < data.Length; i++)
         {
            if (data[i] != 0)
            {
               return false;
            }
         }

         return true;
      }

      private bool DoesNotFit(FlashRegion r, FlashUploadRegion reg) => DoesNotFit(r, reg.Range.Start, reg.Range.End);
      private bool DoesNotFit(IFlashRegion r, uint from, uint to) =>
         !r.StartsBetween(from, to) || !r.EndsBetween(from, to);

      /// <summary>
      /// Called after FinalizeSuccess and after a failed parse; a later read of FlashData parses
      /// the file again.
      /// </summary>
      private void ReleaseFlashData()
      {
         Log.Debug("Releasing flash data");
         _flashData = null; //if this method is not called reference would be kept even after finished programming. And if file is big this means memory leak
      }

      /// <summary>
      /// Read from the shared upload state, so this and ChangeUploadMode act on the same value
      /// every holder of the context sees.
      /// </summary>
      public FlashUploadMode Mode => _pmuContext.UploadState.Mode;

      /// <summary>
      /// Entering Waiting does not arm the watchdog; only SendStartRequest resets it. Every other
      /// mode stops it, so it never re-sends start requests in the middle of page transfer.
      /// </summary>
      public void ChangeUploadMode(FlashUploadMode newMode, string reason)
      {
         _pmuContext.UploadState.Mode = newMode;

         Log.Debug("UploadState.Mode changed to ", newMode.ToString(), ", reason: ", reason);

         if (newMode != FlashUploadMode.Waiting)
         {
            //Only in Wait mode watchdog timer should be active
            _watchdogTimer.Stop();
         }
      }

      public FlashUploadManager(IPmuContext pmuContext, ISimpleCommandDispatcher commandDispatcher)
      {
         _pmuContext = pmuContext;
         _commandDispatcher = commandDispatcher;
         // Start reads the settings again, so capability changes made after construction are
         // picked up for the next upload.
         _uploadSettings = _pmuContext.Capabilities.FwUploadSettings; //upload settings should not depend on FlashData -> prepare them even if flash is not yet given

         _watchdogTimer.WatchdogTimeout += WatchdogTimer_WatchdogTimeout;
         Log = _pmuContext.CreateLogger("FlashUploadManager");
      }

      /// <summary>
      /// Re-sending the start request also resets the watchdog, so the request repeats at each
      /// timeout for as long as no reply moves Mode out of Waiting.
      /// </summary>
      private void WatchdogTimer_WatchdogTimeout(WatchdogTimer timer)
      {
         if (_pmuContext.TargetMode != PmuMode.FlashUpload)
         {
            Log.Info("Fw watchdog fired, but not in flash upload");
            _watchdogTimer.Stop();
            return;
         }

         if (Mode == FlashUploadMode.Waiting)
         {
            SendStartRequest();
         }
         //if it's e.g. SendingPages, don't send start because device is IN the FlashUpload mode and it would respond with SAP in most cases --> exit flash upload.
      }

      /// <summary>
      /// Start clears and rebuilds the page queue and resets the CRC retry count, so every page is
      /// sent again from the beginning.
      /// </summary>
      private void Restart()
      {
         Log.Warn("Restarting upload");
         Start();
      }

      /// <summary>
      /// The steps run in order: disposal and functionality checks, target mode switch, settings
      /// refresh, then page list build with Mode held at Stopped, then Waiting and the start
      /// request. Any failure ends in CancelWithReason, which raises Canceled.
      /// </summary>
      public void Start()
      {
         if (_disposed)
         {
            throw new ObjectDisposedException(nameof(FlashUploadManager));
         }

         if (!_pmuContext.IsFunctionalityKnown())
         {
            Log.Error("Cannot start firmware upload before HELLO/FUNC has been received");
            CancelWithReason("Device functionality not yet known");
            return;
         }

         _timeStarted.Reset();
         _pmuContext.ChangeTargetMode(PmuMode.FlashUpload, "Flash upload started");

         _uploadSettings = _pmuContext.Capabilities.FwUploadSettings;
         _finalCrcRetryCount = 0;

         // Stopped during generation keeps the watchdog off, and any response that arrives in the
         // meantime goes through the Stopped branch.
         ChangeUploadMode(FlashUploadMode.Stopped, reason: "Page list not yet generated");
         if (GeneratePageList())
         {
            ChangeUploadMode(FlashUploadMode.Waiting, reason: "Page list ok, ready to start upload");

            SendStartRequest();

            // The field is read directly so this check cannot trigger another parse through
            // FlashData.
            if (_flashData != null)
            {
               Log.Info(_pmuContext.UploadState.FwUploadInfo.DeviceType.ToString(),
                  " flash upload started (current version: v", _pmuContext.FwVersion.ToString(), ", upgrading to v",
                  _pmuContext.UploadState.FwUploadInfo.Version.Coalesce(v => v.ToString(), "?.?.?"), ")");
               // Raised only after the start request has been dispatched.
               Started(this, _pmuContext.UploadState.FwUploadInfo);
            }
            else
            {
               CancelWithReason("Flash data is empty");
            }
         }
         else
         {
            CancelWithReason("Unable to generate page list");
         }
      }

      /// <summary>
      /// Resets _timeStarted so that reply timeouts measure from this request, including the
      /// repeats sent by the watchdog.
      /// </summary>
      private void SendStartRequest()
      {
         _timeStarted.Reset();
         _watchdogTimer.Reset();

         var deviceType = _pmuContext.UploadState.FwUploadInfo.DeviceType;
         SendRequest(new FlashStartUpdateComand(deviceType));
      }

      public void Cancel()
      {
         CancelWithReason("Flash upload canceled");
      }

      /// <summary>
      /// Returns the target mode to the packet mode reported by the properties, sets Stopped and
      /// raises Canceled; the parsed flash data is not released here.
      /// </summary>
      private void CancelWithReason(string reason)
      {
         Log.Warn(_pmuContext.UploadState.FwUploadInfo.DeviceType.ToString(), " flash upload canceled: " + reason);

         var targetMode = _pmuContext.Properties.GetObtarelPacketMode();
         _pmuContext.ChangeTargetMode(targetMode, reason);
         ChangeUploadMode(FlashUploadMode.Stopped, reason: "Upload canceled");
         Canceled(this);
      }

      /// <summary>
      /// Runs entirely under _lock. Any exception, including the throws from PrepareFlash and
      /// RegionToPage, is caught, logged and turned into a cancel, so callers only see true or
      /// false.
      /// </summary>
      private bool GeneratePageList()
      {
         using (_lock.Acquire(null, null, "GeneratePageList"))
         {
            _pmuContext.UploadState.ClearPages();

            try
            {
               // Unlike the lazy FlashData read, this call parses the file again on every Start,
               // even when _flashData is already set.
               PrepareFlash(); //done here because ChangeVersion changes the property Modified, which also clears pages. Otherwise the page list would be deleted after every GetNextPage() --> "No more pages" --> FINAL CRC CHECK

               // If PrepareFlash left _flashData null, this property read runs PrepareFlash once
               // more before the null check.
               var localFlash = FlashData;
               if (localFlash == null)
               {
                  ChangeUploadMode(FlashUploadMode.Stopped, reason: "Flash is null in GeneratePageList");
                  return false;
               }

               var i = 1;
               // The builder only collects the region-to-page mapping for the debug log below.
               var sb = new StringBuilder(32000);
               var flashDeviceType = _pmuContext.UploadState.FwUploadInfo.DeviceType;
               foreach (var region in localFlash.Regions)
               {
                  var pageInfo = RegionToPage(region, flashDeviceType);
                  sb.AppendLine(i++ + ". Region: " + region + " -> Page: " + pageInfo);
                  // One page in a memory location that does not belong to the target device type
                  // rejects the whole list; the pages are cleared so no partial queue remains.
                  if (!UploadSettings.IsValidRegion(flashDeviceType, pageInfo.Type))
                  {
                     Log.Warn($"Page {pageInfo} is located in region '{pageInfo.Type}', but target device type is {flashDeviceType}");
                     _pmuContext.UploadState.ClearPages();
                     ChangeUploadMode(FlashUploadMode.Stopped, reason: "Flash region outside expected range");
                     return false;
                  }

                  _pmuContext.UploadState.AddPage(pageInfo);
               }

               Log.Debug("Flash page list generated: ", Environment.NewLine, sb.ToString());

               // A null here means the queue is empty; without this check, the first SendNextPage
               // would jump straight to the final CRC request.
               if (_pmuContext.UploadState.GetNextPage() == null)
               {
                  ChangeUploadMode(FlashUploadMode.Stopped, reason: "Flash file does not contain any pages");
                  return false;
               }

               return true;
            }
            catch (Exception ex)
            {
               Log.Error(ex);
               CancelWithReason("Unable to generate page list: " + ex.Message);
               return false;
            }
         }
      }

      /// <summary>
      /// Expresses the region's address as a block offset from the start of the matching configured
      /// range. Example: range start 0x08000000, block size 256 B and region start 0x08001000 give
      /// (0x1000) / 256 = page start 16, while the page length comes from PageSizeInBlocks.
      /// </summary>
      private IFlashPageInfo RegionToPage(IFlashRegion region, FlashUploadDeviceType device)
      {
         if (region.Data.Length != PageSizeInBytes)
         {
            throw new ArgumentException("Region length must match block size in bytes");
         }

         // The range must both contain the region's start address and belong to the target device
         // type.
         var regionInfo = Regions.FirstOrDefault(r => r.Range.Contains(region.StartAddress) && r.DeviceType == device);

         if (regionInfo == null)
         {
            throw new InvalidOperationException("Loaded flash block [" + region + "] does not fit into known flash regions");
         }

         var startAddress = regionInfo.Range.Start;
         var memoryLocation = regionInfo.Location;
         var settings = UploadSettings;

         var pageStart = (ushort)((region.StartAddress - startAddress) / settings.BlockSizeInBytes);
         var pageSize = settings.PageSizeInBlocks;

         return new FlashPageInfo(memoryLocation, pageStart, pageSize);
      }

      /// <summary>
      /// Reverses RegionToPage: start = PageStart × BlockSizeInBytes + range start. Page 16 from
      /// the example above gives 0x08001000, and the region starting exactly there is returned. The
      /// range is chosen by memory location only.
      /// </summary>
      private IFlashRegion? PageToRegion(IFlashData flashData, IFlashPageInfo page)
      {
         var regionInfo = Regions.First(r => r.Location == page.Type);

         if (regionInfo == null)
         {
            throw new InvalidOperationException("Loaded flash page [" + page + "] does not fit into known flash regions");
         }

         var startAddress = regionInfo.Range.Start;
         var start = (uint)(page.PageStart * UploadSettings.BlockSizeInBytes + startAddress);

         return flashData.Regions.FirstOrDefault(r => r.StartAddress == start);
      }

      /// <summary>
      /// Takes the next page under _lock, then applies two throttles. With dontSendIfRecentlySent
      /// it skips when any page went out less than 7 s ago. It always skips a page that was itself
      /// sent less than 8 s ago (TimeLastSent holds UTC ticks): a page sent 5 s ago is skipped, one
      /// sent 9 s ago is sent again. An empty queue moves to the final CRC request.
      /// </summary>
      private void SendNextPage(bool dontSendIfRecentlySent = false)
      {
         UploadState.SendPageInfo? nextPage = null;

         using (_lock.Acquire(null, null, "SendNextPage"))
         {
            nextPage = _pmuContext.UploadState.GetNextPage();
         }

         if (nextPage != null)
         {
            if (dontSendIfRecentlySent && _timeLastPageSent.SecondsElapsed64 < 7)
            {
               Log.Debug("Not enough time since last page sent, not sending page at this time (waiting for next HELLO)");
               return;
            }

            Log.Debug("Sending flash page: ", nextPage.ToStringWithTimestamp()
               , ", ", Log.IsDebugEnabled ? _pmuContext.UploadState.DumpPageFlags(UploadSettings) : "");

            if ((TimeProvider.UtcNow - new DateTime(nextPage.TimeLastSent, DateTimeKind.Utc)).TotalSeconds < 8)
            {
               Log.Debug("This page was already sent a couple of seconds ago, skipping");
               return;
            }

            var localFlash = FlashData;
            if (localFlash == null)
            {
               Log.Debug("Flash data is null");
               ChangeUploadMode(FlashUploadMode.Stopped, reason: "Flash is null in SendNextPage");
               return;
            }

            // Stamping the page before sending makes the 8-second check above skip it if it is
            // asked for again soon.
            nextPage.ResetTimeLastSent();
            SendRequest(CreatePageData(nextPage.Page, localFlash));
            _timeLastPageSent.Reset();
         }
         else
         {
            SendFinalCrcRequest();
         }
      }

      /// <summary>
      /// The mode changes before the request is sent, so the CRC reply is handled by the
      /// RequestingCrcCheck branch. The same method is also used for the retries in ConsumeItem.
      /// </summary>
      private void SendFinalCrcRequest()
      {
         Log.Debug("No more pages to send, sending final crc check request");
         ChangeUploadMode(FlashUploadMode.RequestingCrcCheck, reason: "All pages sent successfully");

         var localFlash = FlashData;
         if (localFlash == null)
         {
            ChangeUploadMode(FlashUploadMode.Stopped, reason: "Flash is null in SendFinalCrcRequest");
            return;
         }

         SendRequest(CreateCrcCommand(localFlash));
      }

      /// <summary>
      /// The CRC layout depends on the device type. Pmu gets two CRCs, internal and external, each
      /// over its range minus its last 2 bytes. The comm module gets one CRC with the default
      /// 2-byte trim. Both R1 variants get one CRC with no trimming. Any other type throws
      /// NotSupportedException.
      /// </summary>
      private IPortCommand CreateCrcCommand(IFlashData flashData)
      {
         var fwUploadInfo = _pmuContext.UploadState.FwUploadInfo;
         var deviceType = fwUploadInfo.DeviceType;
         if (deviceType == FlashUploadDeviceType.Pmu)
         {
            var internalRange = UploadSettings.GetRegionByLocation(FlashMemoryLocation.Internal).Range;
            var bytesInt = CreateFlashArray(flashData, internalRange.Start, internalRange.End, bytes_to_trim: 2);
            var internalCrc = CrcCCITT.Calculate(bytesInt);

            var externalRange = UploadSettings.GetRegionByLocation(FlashMemoryLocation.External).Range;
            var bytesExt = CreateFlashArray(flashData, externalRange.Start, externalRange.End, bytes_to_trim: 2);
            var externalCrc = CrcCCITT.Calculate(bytesExt);

            return new FlashRequestFinalCrcCommand(internalCrc, externalCrc);
         }

         if (deviceType == FlashUploadDeviceType.XpmuCommModule)
         {
            var range = UploadSettings.GetRegionByLocation(FlashMemoryLocation.CommModule).Range;
            var bytes = CreateFlashArray(flashData, range.Start, range.End);

            var crc1 = CrcCCITT.Calculate(bytes);
            return new FlashRequestFinalCrcCommand(crc1);
         }

         if (deviceType == FlashUploadDeviceType.R1StmPmu || deviceType == FlashUploadDeviceType.R1StmPmuOnObtarelLinkR2Commm)
         {
            var range = UploadSettings.GetRegionByLocation(FlashMemoryLocation.ObtarelPmuR2).Range;
            var bytes = CreateFlashArray(flashData, range.Start, range.End, bytes_to_trim: 0);

            var crc = CrcCCITT.Calculate(bytes);
            return new FlashRequestFinalCrcCommand(crc);
         }

         throw new NotSupportedException("Device type not supported: " + fwUploadInfo.DeviceType);
      }

      /// <summary>
      /// Builds an image of the range from start inclusive to end exclusive, with uncovered
      /// addresses left zero as in a new array, then drops the trailing bytes. Example: start
      /// 0x1000, end 0x1400, trim 2 gives a 1024-byte image and a 1022-byte result.
      /// </summary>
      private byte[] CreateFlashArray(IFlashData flashData, uint start, uint end, int bytes_to_trim = 2)
      {
         if (end <= start)
         {
            throw new ArgumentOutOfRangeException($"Flash region size is 0");
         }

         //related to the function to set program flag for the application; checksum is calculated from app except the last 2 bytes wich are the position of the app_programmed flag
         var size = (int)(end - start);
         // The trim must leave at least one byte, so a 2-byte range with the default trim of 2 is
         // rejected.
         if (size <= bytes_to_trim)
         {
            throw new ArgumentOutOfRangeException($"Flash region size is {size}");
         }

         var bytes = new byte[size];

         var filteredFlashData = flashData.FilterByAddress(start, end);
         foreach (var region in filteredFlashData.Regions)
         {
            Log.Debug("- copying ", region.ToString(), " to ", (region.StartAddress - start).ToString("X8"), ", len = ", region.Data.Length.ToString());
            // Each filtered region is copied at its offset from the range start; a region reaching
            // past end would make Array.Copy throw.
            Array.Copy(region.Data, 0, bytes, region.StartAddress - start, region.Data.Length);
         }

         Array.Resize(ref bytes, size - bytes_to_trim);

         return bytes;
      }

      /// <summary>
      /// The same page bytes are wrapped either in an ASCII or in a binary command, as
      /// UploadSettings.MustSendAsciiData selects.
      /// </summary>
      private IPortCommand CreatePageData(IFlashPageInfo page, IFlashData flashData)
      {
         if (UploadSettings.MustSendAsciiData)
         {
            return new FlashSendPageAsciiCommand(page, GetPageData(flashData, page));
         }
         else
         {
            return new FlashSendPageCommand(page, GetPageData(flashData, page));
         }
      }

      private byte[] GetPageData(IFlashData flashData, IFlashPageInfo page)
      {
         var region = PageToRegion(flashData, page);
         return region.Data;
      }

      /// <summary>
      /// Outside a FlashUpload target mode the reply only stops the watchdog. Otherwise each reply
      /// resets the watchdog, fatal errors cancel the upload, and the rest are dispatched on the
      /// current Mode.
      /// </summary>
      public void ConsumeItem(IFlashUploadResponse item)
      {
         if (_pmuContext.TargetMode != PmuMode.FlashUpload)
         {
            _watchdogTimer.Stop();
            return;
         }

         _watchdogTimer.Reset();

         Log.Debug($"Received flash upload response [{item}], current upload mode is {Mode}");

         // Only logged; handling goes on whatever the device's current mode is.
         if (_pmuContext.CurrentMode != PmuMode.FlashUpload)
         {
            Log.Debug("Current mode is not flash upload");
         }


         // Relies on the enum order: every response type from FwError_StartedByDiffSource upward
         // counts as fatal, and types without a case get the generic message.
         if (item.Type >= FlashResponseType.FwError_StartedByDiffSource)
         {
            var err = "";
            switch (item.Type)
            {
               case FlashResponseType.FwError_StartedByDiffSource:
                  err = "Firwmare upload from different source (WEB/CONFIG TOOL) already in progress";
                  break;
               case FlashResponseType.FwError_PageProgedNewDataDiff:
                  err = "Page was received twice with different CRC";
                  break;
               case FlashResponseType.FwError_PageProgrammedCrc:
                  err = "Page was received twice with different CRC";
                  break;
               case FlashResponseType.FwError_UnexpectedSequence:
                  err = "Device did not expect this FW message";
                  break;
               case FlashResponseType.FwError_DeviceRefusedProgramming:
                  err = "Device kindly prefers not to be programmed at this particular moment";
                  break;
               default:
                  err = "Unknown fatal FW error: " + item.ToString() + " - PLEASE ADVISE";
                  break;
            }


            var msgForAdmin = $"PMU#{_pmuContext.PmuId} {item.Type}";
            // Besides canceling, every fatal error sends the PMU id and error type by SMS to the
            // admin numbers.
            SmsAlerter.Instance.SendSms(SmsAlerter.AdminSmsNumbers, msgForAdmin);

            CancelWithReason(err);
            return;
         }

         switch (Mode)
         {
            case FlashUploadMode.Stopped:
            case FlashUploadMode.Waiting:
            case FlashUploadMode.EraseInProgress:
               // Mode becomes SendingPages before the variant is checked, so a mismatched ready
               // reply leaves that mode set without sending a page. Pmu expects ReadyToReceive,
               // and every other device type expects ReadyToReceiveXmc.
               if (item.Type == FlashResponseType.ReadyToReceive || item.Type == FlashResponseType.ReadyToReceiveXmc)
               {
                  ChangeUploadMode(FlashUploadMode.SendingPages, reason: "Received first 'ready to receive' message");

                  var deviceType = _pmuContext.UploadState.FwUploadInfo.DeviceType;
                  if ((deviceType != FlashUploadDeviceType.Pmu && item.Type != FlashResponseType.ReadyToReceiveXmc) ||
                      (deviceType == FlashUploadDeviceType.Pmu && item.Type != FlashResponseType.ReadyToReceive))
                  {
                     Log.Warn($"Upload target device is {deviceType}, but received a different 'ready' response: {item.Type}");
                     return;
                  }

                  SendNextPage();
                  return;
               }
               else if (item.Type == FlashResponseType.PageReceiveError)
               {
                  // A page error while the device reports FlashUpload mode and no erase is pending
                  // means the upload is already running on the device, so sending resumes with the
                  // 7-second throttle.
                  if (_pmuContext.CurrentMode == PmuMode.FlashUpload && Mode != FlashUploadMode.EraseInProgress)
                  {
                     ChangeUploadMode(FlashUploadMode.SendingPages, reason: "Received Page-receive-error message after start, device is in upload mode, it should receive pages");
                     SendNextPage(dontSendIfRecentlySent: true);
                     return;
                  }

                  UnexpectedResponseReceived(item.Type);
               }
               else if (item.Type == FlashResponseType.R2WaitingEraseRequest)
               {
                  //NOTE: this makes sure the erase request is sent only once within 20 seconds
                  if (_timeLastEraseReqSent.SecondsElapsed64 >= 20)
                  {
                     ChangeUploadMode(FlashUploadMode.EraseInProgress, reason: "Received R2 initial response - sending FLASH ERASE request");
                     _timeLastEraseReqSent.Reset();
                     SendRequest(new FlashRequestFlashClearComand());
                  }
                  else
                  {
                     Log.Warn($"Received WAITING ERASE, but clear req already sent {_timeLastEraseReqSent.SecondsElapsed64}s ago");
                     UnexpectedResponseReceived(item.Type);
                  }
               }
               else
               {
                  UnexpectedResponseReceived(item.Type);
               }
               break;
            case FlashUploadMode.SendingPages:
               // Only a confirmed page leaves the queue; unconfirmed pages come back through
               // GetNextPage after the 8-second resend delay.
               if (item.Type == FlashResponseType.PageReceiveSuccess)
               {
                  var successResponse = item as FlashPageSuccessResponse;
                  _pmuContext.UploadState.RemovePageFromOutputQueue(successResponse.Page);
                  SendNextPage();
               }
               else if (item.Type == FlashResponseType.PageReceiveError || item.Type == FlashResponseType.FwError_PageProgrammedCrc) //if CRC fails, manufacturing mode is not exited!
               {
                  // Resends the pending page, subject to both throttles in SendNextPage.
                  SendNextPage(dontSendIfRecentlySent: true);
               }
               else
               {
                  UnexpectedResponseReceived(item.Type);
               }
               break;
            case FlashUploadMode.RequestingCrcCheck:
               // For devices that reset right after the CRC check, a FinalizeSuccess is built here
               // and passed back into this method, so the upload finishes without waiting for a
               // device reply.
               if (item.Type == FlashResponseType.CrcCheckOk)
               {
                  ChangeUploadMode(FlashUploadMode.WaitingFinalizeConfirmation, reason: "Crc check passed");
                  Log.Info(_pmuContext.UploadState.FwUploadInfo.DeviceType + " flash upload crc ok");
                  SendRequest(new FlashFinalizeAndRebootCommand());
                  var targetDevice = _pmuContext?.UploadState?.FwUploadInfo?.DeviceType ?? FlashUploadDeviceType.Pmu;
                  bool resetsImmediately = _pmuContext.Capabilities.ResetsImmediatelyAfterFlashCrcCheck(targetDevice);
                  if (resetsImmediately)
                  {
                     ConsumeItem(new FlashSimpleResponse(FlashResponseType.FinalizeSuccess));
                  }
               }
               else if (item.Type != FlashResponseType.CrcCheckError && _finalCrcRetryCount < 5)
               {
                  if (_timeLastSent.SecondsElapsed64 > 20)
                  {
                     _finalCrcRetryCount++;
                     // Device is probably in process of calculating CRC, wait and try again.
                     SendFinalCrcRequest();
                  }
               }
               else
               {
                  Log.Warn(_pmuContext.UploadState.FwUploadInfo.DeviceType + " flash upload - unexpected response while checking CRC: " + item.ToString());
                  UnexpectedResponseReceived(item.Type);
               }
               break;
            case FlashUploadMode.WaitingFinalizeConfirmation:
               // Finished releases the parsed file before FinishedSuccessfully is raised; the
               // target mode is left unchanged here.
               if (item.Type == FlashResponseType.FinalizeSuccess)
               {
                  ChangeUploadMode(FlashUploadMode.Finished, reason: "Device received 'Finalize and reboot' request successfully");
                  Log.Info(_pmuContext.UploadState.FwUploadInfo.DeviceType +
                     " flash upload finished (reboot request acknowledged), version after rebooting should be " +
                     _pmuContext.UploadState.FwUploadInfo.Version.Coalesce(v => v.ToString(), "?.?.?"));
                  ReleaseFlashData();
                  FinishedSuccessfully(this);
               }
               else if (item.Type == FlashResponseType.FinalizeError)
               {
                  // A failed finalize starts the whole upload again, including a new parse and
                  // page list.
                  Restart();
               }
               else
               {
                  UnexpectedResponseReceived(item.Type);
               }
               break;
         }
      }

      /// <summary>
      /// Every outgoing command, including pages, CRC and start requests, goes through here, so
      /// _timeLastSent always reflects the most recent send.
      /// </summary>
      private void SendRequest(IPortCommand command)
      {
         lock (_sendLock)
         {
            Log.Debug("Sending: " + command);
            _commandDispatcher.SendRequest(command);
            _timeLastSent.Reset();
         }
      }


      /// <summary>
      /// Called when unexpected message received (for either manual or automatic upload)
      /// Upload is restarted if enough time has passed since it was started
      /// </summary>
      private void UnexpectedResponseReceived(FlashResponseType flashResponseType)
      {
         // Example: an unexpected reply 12 s after the last start request is only logged, while
         // one at 31 s calls Restart, which resets _timeStarted, so the next restart waits another
         // 30 s.
         Log.Error($"Unexpected response received ({flashResponseType}) while in {Mode} mode");
         if (_timeStarted.SecondsElapsed64 >= 30)
         {
            Restart();
         }
      }

      /// <summary>
      /// Which part of the report is read depends on the device type: ObtarelLinkInfo for
      /// R1StmPmuOnObtarelLinkR2Commm, CommState for every other type; reports lacking that part
      /// are ignored.
      /// </summary>
      public void ConsumeItem(IPmuStateInfo item)
      {
         if (_pmuContext.TargetMode != PmuMode.FlashUpload)
            return;

         var isR1Device = _pmuContext.UploadState.FwUploadInfo.DeviceType == FlashUploadDeviceType.R1StmPmuOnObtarelLinkR2Commm;
         if (!isR1Device && item.CommState == null || isR1Device && item.ObtarelLinkInfo == null)
            return;

         Log.Debug("Received HELLO response");
         // A report showing upload mode is replayed as a PageReceiveError, which resends the
         // pending page under the throttles in SendNextPage.
         if ((isR1Device ? item.ObtarelLinkInfo.Mode : item.CommState.Mode) != PmuMode.FlashUpload)
         {
            Log.Debug("Device is not in upload mode");
            DeviceNotInUploadMode();
            return;
         }

         Log.Debug("Page receive error");
         //"PageReceiveError" causes SendNextPage(), which (after checking when the page was last sent) prepares the supposedly 'not-successfully received' page again and re-sends it to the device

         ConsumeItem(new FlashSimpleResponse(FlashResponseType.PageReceiveError));
      }

      /// <summary>
      /// Be careful when using this function.
      /// It can wrongly restart flash upload in case CRC-Ok;
      /// </summary>
      private void DeviceNotInUploadMode()
      {
         // There are three gates: a stopped upload, the first 10 s on _timeConnected, and 40 s
         // from the last start request. Example: a report 25 s after the start request is ignored,
         // while one at 45 s restarts the upload.
         if (_pmuContext.UploadState.Mode == FlashUploadMode.Stopped)
         {
            return;
         }

         if (_timeConnected.SecondsElapsed64 <= 10)
         {
            return;
         }

         const int timeoutInSeconds = 40;

         if (_timeStarted.SecondsElapsed64 <= timeoutInSeconds)
         {
            //Uploading started but there has not been enough time to get response from device
            return;
         }

         Log.Warn($"Device not in Flash Upload mode >{timeoutInSeconds}s after first request, restarting");
         Restart();
      }

      /// <summary>
      /// Any normal data packet during a FlashUpload target mode is taken as a sign that the device
      /// has not entered upload mode.
      /// </summary>
      public void ConsumeItem(IRawPacket item)
      {
         if (_pmuContext.TargetMode != PmuMode.FlashUpload)
         {
            return;
         }

         Log.Debug("Target mode is FlashUpload, but device is still sending packets");
         DeviceNotInUploadMode();
      }

      /// <summary>
      /// Start requests go through even when the target mode is not FlashUpload; other command
      /// types are ignored.
      /// </summary>
      public void ConsumeItem(IFlashUserCommand item)
      {
         Log.Info("Received user command: " + item);
         if (item is StartFlashUploadCommand)
         {
            var cmd = (StartFlashUploadCommand)item;
            //This will read data from disk (for XPMU upload through ETH) upon Web request. XPMU CFG TOOL sends the entire file as the HEX string. See: StartFlashUploadCommand.GetFwUploadInfo()
            _pmuContext.UploadState.FwUploadInfo = cmd.GetFwUploadInfo();

            // The new info stays stored in the upload state even when it is rejected here; the
            // current mode is left unchanged.
            if (_pmuContext.UploadState.FwUploadInfo == null || _pmuContext.UploadState.FwUploadInfo.Filename == null)
            {
               Log.Warn("Invalid upload request");
               return;
            }

            Start();
            return;
         }

         if (item is CancelFlashUploadCommand)
         {
            Cancel();
            return;
         }
      }

      /// <summary>
      /// Stopping disposes the manager, so a later Start throws ObjectDisposedException.
      /// </summary>
      public void Stop()
      {
         Dispose();
      }
   }
}
