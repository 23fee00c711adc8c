/*
 * Uploads firmware through a serial or USB port on a background thread. LoaderStart launches
 * StartLoading. StartLoading may first wait for the USB device and its port name. When the
 * settings ask for core boot, it sends two boot images at 19200 baud, moves to 115200, sends a
 * third loader in checked 256-byte blocks, runs a fixed command exchange and erases internal and
 * external memory. It then writes the internal and external pages, checks each one by checksum and
 * sends the start command. Progress goes to the map view and the result to OnSuccess or OnError,
 * while LoaderStop clears _run, which every stage polls in order to abort.
 */
using System;
using System.Linq;
using System.Threading;

using log4net;

using Obtarel.Connections;
using Obtarel.Connections.Ports;
using Obtarel.Connections.Ports.Ftdi;
using static Obtarel.Connections.SimplePortWrapper;
using Obtarel.Flash;
using Obtarel.Flash.Parsers;
using Obtarel.Flash.Wizard.Controls;
using Obtarel.FirmwareUpload.Loaders;
using Obtarel.Threading;

namespace Obtarel.FirmwareUpload
{

    internal class FlashLoader : BaseFlashLoader
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FlashLoader));
        private readonly IMapView _map;
        private readonly ICommListener _commListener;
        private readonly ILoaderSettings _settings;
        /// <summary>
        /// Set true while StartLoading runs; LoaderStop waits for it to become false again.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// ChangeBaudRate replaces this on every speed change, so it always holds the port
        /// currently in use.
        /// </summary>
        private INotifyPort _commPort;
        private SimplePortWrapper _portWrapper;
        /// <summary>
        /// Cleared by LoaderStop and checked between steps; a cleared flag makes StartLoading throw
        /// with the UserBreak message, so a stop is reported through OnError.
        /// </summary>
        private volatile bool _run = true;

        /// <summary>
        /// Uses the dummy listener and map view, so no traffic or progress is shown.
        /// </summary>
        public FlashLoader(IPort commPort, ILoaderSettings settings) : this(commPort, DummyCommListener.Instance,
            DummyMapView.Instance, settings)
        {
        }

        public FlashLoader(IPort commPort, ICommListener commListener, IMapView map, ILoaderSettings settings)
        {
            _map = map;
            _commListener = commListener;
            _commPort = PortNotifier.CreateNotifierFor(commPort);
            _settings = settings;
        }

        /// <summary>
        /// Null when the current port is not the USB Port type; it is read afresh on each access
        /// because _commPort is replaced on baud changes.
        /// </summary>
        private Port PortAsFtdi => _commPort.GetActualPort() as Port;

        public override void LoaderStart()
        {
            _run = true;
            _running = false;
            // The thread takes the caller's UI culture so that resource messages match the UI
            // language, and it is a background thread so it does not keep the process alive.
            var tr = ThreadManager.CreateNew(StartLoading, "FlashLoader.StartLoading");
            tr.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            tr.IsBackground = true;
            tr.Priority = ThreadPriority.Normal;
            tr.Start();
        }

        public override void LoaderStop()
        {
            _run = false;
            // Blocks the caller, polling every 50 ms, until the finally block of StartLoading
            // clears _running.
            while (_running == true)
                Thread.Sleep(50);
        }

        public void StartLoading()
        {
            _running = true;
            const int timeout = 5000; //ms
            try
            {
                // This first wrapper throws when a reply does not succeed; ChangeBaudRate later
                // replaces it.
                _portWrapper = new SimplePortWrapper(_commPort, _commListener) {ThrowIfNotSuccess = true};

                IFlashRegion region1 = null, region2 = null;
                IFlashData l2 = null;
                // All three embedded images and the firmware are parsed before the port is
                // touched, so a parse error ends the run before any device traffic.
                if (_settings.LoadCoreBoot)
                {
                    Log.Info("Loading core boot loaders");
                    using (var l = new EmbeddedLoaders())
                    {
                        region1 = new IntelHexFileParser(l.Boot32).Parse().GetSingleRegion();
                        region2 = new IntelHexFileParser(l.Loader1).Parse().GetSingleRegion().Resize(2016);
                        // The second loader is merged and then split into 256-byte regions, and
                        // each region is sent as one 'F' block.
                        l2 = new IntelHexFileParser(l.Loader2).Parse().MergeIntoSingleRegion().SplitIntoRegions(256);
                    }
                }
                var fdata = _settings.GetFwFlashData();
                Log.Info("All files loaded");
                //only for USB port
                var port = PortAsFtdi;
                if (port != null)
                {
                    var portName = port.Config.PortName;
                    _map.SetMessage(Properties.Resources.WaitingForUsb);
                    var i = 0;
                    // Waits up to 50 polls of 300 ms, about 15 s, for any USB device to appear;
                    // the post-increment caps it at 50 sleeps.
                    while (Port.GetDeviceNames().Length == 0 && i++ < 50 && _run)
                    {
                        Thread.Sleep(300);
                    }
                    if (!_run) throw new Exception(Properties.Resources.UserBreak);

                    if (Port.GetDeviceNames().Length == 0)
                        throw new InvalidOperationException(Properties.Resources.NoPortsFound);

                    i = 0;
                    // Then waits up to 50 polls of 100 ms, about 5 s, for the configured port name
                    // itself.
                    while (PortDoesNotExist(portName) && i++ < 50 && _run)
                    {
                        Thread.Sleep(100);
                    }
                    if (PortDoesNotExist(portName))
                        throw new Exception(string.Format(Properties.Resources.PortDoesNotExistTemplate, portName));
                }

                _map.SetMessage(Properties.Resources.OpeningPort);
                if (_settings.LoadCoreBoot)
                {
                    // The boot images go out at 19200 baud; ChangeBaudRate reopens the port at
                    // that rate.
                    ChangeBaudRate(19200);
                    if (!_run) throw new Exception(Properties.Resources.UserBreak);
                    if (PortAsFtdi != null)
                    {
                        _map.SetMessage("Port is open, setting FTDI flags");
                        PortAsFtdi.SetProgrammingMode();
                    }
                    if (!_run) throw new Exception(Properties.Resources.UserBreak);
                    _map.SetMessage(Properties.Resources.BaudRateDetect);
                    // Sends a zero byte and expects 0xD5 within 5 s. Every later stage also waits
                    // for one expected reply, and a timeout or a wrong reply throws into the catch
                    // block.
                    _portWrapper.Send((byte) 0x0);
                    _portWrapper.WaitSpecific((byte) 0xd5, timeout);
                    if (!_run) throw new Exception(Properties.Resources.UserBreak);
                    _map.SetMessage("Received 0xD5, waiting 1s");
                    Thread.Sleep(1000);
                    _map.SetMessage(Properties.Resources.LoadingBoot32);
                    _portWrapper.Send(region1.Data);
                    _portWrapper.WaitSpecific((byte) 0x11, timeout);
                    region1 = null;
                    if (!_run) throw new Exception(Properties.Resources.UserBreak);
                    _map.SetMessage("Received 0x11, waiting 1s");
                    Thread.Sleep(1000);
                    _map.SetMessage(Properties.Resources.LoadingLoader1);
                    _portWrapper.Send(region2.Data);
                    _portWrapper.WaitSpecific((byte) 0x22, timeout);
                    region2 = null;
                    if (!_run) throw new Exception(Properties.Resources.UserBreak);
                    _map.SetMessage("Received 0x22, waiting 1s");
                    Thread.Sleep(1000);
                    // After the second image has been acknowledged, the port is reopened at 115200
                    // for the rest of the session.
                    ChangeBaudRate(115200);
                    _map.SetMessage("Changed baud rate to 115200, waiting 1s");
                    Thread.Sleep(1000);
                    if (!_run) throw new Exception(Properties.Resources.UserBreak);
                    Thread.Sleep(100);
                    if (!_run) throw new Exception(Properties.Resources.UserBreak);
                    _map.SetMessage(Properties.Resources.Sync);
                    _portWrapper.Send('S');
                    _portWrapper.WaitSpecific('s', timeout);
                    // The map runs from 0x100000 to the end of the last loader block, in 256-byte
                    // cells.
                    _map.SetMapBounds(0x100000, l2.Regions[l2.Regions.Count - 1].EndAddress, 256);
                    _map.DrawRegionsAsDirty(l2.Regions.ToArray());
                    foreach (var reg in l2.Regions)
                    {
                        Log.Debug("Now sending ", reg.ToString());
                        uint address = reg.StartAddress;
                        // The length sent is half the byte count, so a 256-byte block sends 128.
                        var length = (ushort) (reg.Data.Length / 2);
                        // Each block is sent as 'F', the start address, the length and the data,
                        // and the code waits for 'k'. It then sends 'C' with the same address and
                        // length and waits for the value from GetChecksum.
                        _portWrapper.Send('F');
                        _portWrapper.Send(address);
                        _portWrapper.Send(length);
                        _portWrapper.Send(reg.Data);
                        _portWrapper.WaitSpecific('k', timeout);
                        _portWrapper.Send('C');
                        _portWrapper.Send(address);
                        _portWrapper.Send(length);
                        _portWrapper.WaitSpecific(reg.GetChecksum(), timeout);
                        _map.DrawRegionAsProcessed(reg);
                        if (!_run) throw new Exception(Properties.Resources.UserBreak);
                    }
                    l2 = null;
                    // The exchange is fixed: sync 'S'/'s', 'V' expecting '1', 'r' expecting '2',
                    // sync, 'V' now expecting '2', and sync again. The order must stay as it is
                    // because each reply is checked.
                    _map.SetMessage(Properties.Resources.Sync);
                    _portWrapper.Send('S'); //sync
                    _portWrapper.WaitSpecific('s', timeout);
                    _map.SetMessage(Properties.Resources.Version);
                    _portWrapper.Send('V');
                    _portWrapper.WaitSpecific('1', timeout);
                    _map.SetMessage("'r'");
                    _portWrapper.Send('r');
                    _portWrapper.WaitSpecific('2', timeout);
                    _map.SetMessage(Properties.Resources.Sync);
                    _portWrapper.Send('S'); //sync
                    _portWrapper.WaitSpecific('s', timeout);
                    _map.SetMessage(Properties.Resources.Version);
                    _portWrapper.Send('V');
                    _portWrapper.WaitSpecific('2', timeout);
                    _map.SetMessage(Properties.Resources.Sync);
                    _portWrapper.Send('S'); //sync
                    _portWrapper.WaitSpecific('s', timeout);
                    _map.SetMessage(Properties.Resources.ErasingInternal);
                    // Erases internal blocks 1 through 6 with one 'X' command each, and each
                    // command must be answered with 'O'.
                    byte block = 1; //erase blocks 1-6
                    for (; block <= 6; block++)
                    {
                        _portWrapper.Send('X');
                        _portWrapper.Send(block);
                        _portWrapper.WaitSpecific('O', timeout);
                    }
                    _map.SetMessage(Properties.Resources.ErasingExternal);
                    // The external erase is a single 'x' with 0xFFFF and is given 20 s instead of
                    // 5 s.
                    _portWrapper.Send('x');
                    _portWrapper.Send((ushort) 0xFFFF);
                    _portWrapper.WaitSpecific('O', 20 * 1000); //20s timeout for external erase
                }
                else
                {
                    // Without core boot, no loader is sent and no sync or erase is done; the port
                    // is reopened at 115200 and page writes start at once.
                    ChangeBaudRate(115200);
                    if (!_run) throw new Exception(Properties.Resources.UserBreak);
                }
                // Matches the SplitIntoRegions(256) used by the settings classes, so each region
                // maps to one page.
                const int pageSize = 256;
                // Only data inside the internal range is written here; if nothing falls in it, the
                // internal phase is skipped.
                var internalData = fdata.FilterByAddress(_settings.InternalRange.Start, _settings.InternalRange.End);
                if (internalData.Regions.Count > 0)
                {
                    _map.SetMapBounds(_settings.InternalRange.Start, internalData.Regions[internalData.Regions.Count - 1].EndAddress, pageSize);
                    _map.DrawRegionsAsDirty(internalData.Regions.ToArray());
                    foreach (var region in internalData.Regions)
                    {
                        // The page index is counted from the range start: a region 512 bytes past
                        // the start is page 2. It is sent as a ushort.
                        var page = (uint) ((region.StartAddress - _settings.InternalRange.Start) / pageSize);
                        Log.Debug("Page: ", page.ToString());
                        _portWrapper.Send('P');
                        _portWrapper.Send((ushort) page);
                        _portWrapper.Send(region.Data);
                        // A page write gets five times the timeout, 25 s, to answer 'O'.
                        _portWrapper.WaitSpecific('O', 5 * timeout);
                        Log.Debug("Page OK");
                        Log.Debug("Checksum...");
                        // The checksum request uses the absolute start address, not the page
                        // index.
                        _portWrapper.Send('C'); //Checksum
                        _portWrapper.Send(region.StartAddress);
                        _portWrapper.Send((ushort)(region.Data.Length / 2));
                        _portWrapper.WaitSpecific(region.GetChecksum(), timeout);
                        _map.DrawRegionAsProcessed(region);
                        if (!_run) throw new Exception(Properties.Resources.UserBreak);
                    }
                }
                // Repeats the internal phase for the external range, with a lowercase 'p' as the
                // write command.
                var externalData = fdata.FilterByAddress(_settings.ExternalRange.Start, _settings.ExternalRange.End);
                if (externalData.Regions.Count > 0)
                {
                    _map.SetMapBounds(_settings.ExternalRange.Start, externalData.Regions[externalData.Regions.Count - 1].EndAddress, pageSize);
                    _map.DrawRegionsAsDirty(externalData.Regions.ToArray());
                    foreach (var region in externalData.Regions)
                    {
                        // The external ranges shown span at most 6291456 bytes, which is 24576
                        // pages and fits in the ushort sent.
                        var page = (uint)((region.StartAddress - _settings.ExternalRange.Start) / pageSize);
                        Log.Debug("Page: ", page.ToString());
                        _portWrapper.Send('p');
                        _portWrapper.Send((ushort)page);
                        _portWrapper.Send(region.Data);
                        _portWrapper.WaitSpecific('O', 5 * timeout);
                        Log.Debug("Page OK");
                        Log.Debug("Checksum...");
                        _portWrapper.Send('C'); //Checksum
                        _portWrapper.Send(region.StartAddress);
                        _portWrapper.Send((ushort)(region.Data.Length / 2));
                        _portWrapper.WaitSpecific(region.GetChecksum(), timeout);
                        _map.DrawRegionAsProcessed(region);
                        if (!_run) throw new Exception(Properties.Resources.UserBreak);
                    }
                }
                // No reply is awaited for 'm'; after a 500 ms pause the run reports success, and
                // the finally block then disposes the port.
                _portWrapper.Send('m'); //Start
                Thread.Sleep(500);
                OnSuccess();
            }
            catch (Exception ex)
            {
                // Every failure ends here, including a user break and a failed WaitSpecific.
                Log.Error(ex);
                OnError(ex.Message, ex.ToString());
            }
            finally
            {
                // Clearing _running lets LoaderStop return; the wrapper and port disposed are the
                // latest ones created by ChangeBaudRate.
                _running = false;
                _portWrapper.Dispose();
                _commPort.Dispose();
            }
        }

        /// <summary>
        /// Disposes the wrapper and closes the port, then builds a new port of the same type and
        /// name at the new rate, wraps it and opens it.
        /// </summary>
        private void ChangeBaudRate(int newRate)
        {
            if (_portWrapper != null)
                _portWrapper.Dispose();
            if (_commPort.IsOpen)
                _commPort.Close();
            _commPort = PortFactory.CreateNotifyPort(_commPort.PortType, _commPort.Config.PortName, newRate.ToString(), 30);
            _portWrapper = new SimplePortWrapper(_commPort, _commListener);
            _commPort.Open();
            Log.Debug("Port speed changed to ", newRate.ToString());
        }

        /// <summary>
        /// Reports the port as present when listing devices throws, so the wait loop ends and the
        /// later existence check passes.
        /// </summary>
        private bool PortDoesNotExist(string selectedPortName)
        {
            try
            {
                var devices = new System.Collections.Generic.List<string>(Port.GetDeviceNames());
                return !devices.Contains(selectedPortName);
            }
            catch
            {
                return false;
            }
        }

        public override void Dispose()
        {
        }

    }
}
