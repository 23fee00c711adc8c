/*
 * Drives the remote legacy-GUI screen of a device. It sends key presses, screen-number requests
 * and screen-data requests through the command dispatcher, and turns parsed screen replies into
 * bitmaps stored on the shared screen state. Incoming raw packets act as a tick for
 * StateMachineTransition, which re-sends requests after 10 seconds without a reply. Replies from
 * block-capable devices are collected per request counter into a slot array. They are merged into
 * a 9600-byte screen once every slot is filled, or shown as a padded partial screen meanwhile.
 * Request sending is serialized by one lock and the slot array by another, with 2- and 10-second
 * throttles.
 */
using System;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Connections.Commands;
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.Remote.Commands;
using Obtarel.Pmu.Concentrator.Remote.Messages;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;
using Obtarel.Timers;
using ElapsedTimer = Obtarel.Timers.ElapsedTimer;

namespace Obtarel.Pmu.Concentrator.Remote.Consumers
{
    internal class RemoteDeviceManager : IRemoteDeviceManager, IConsumer<IRawPacket>, IConsumer<IRawScreenInfo>,
        IConsumer<IRemoteDeviceUserCommand>, IProducer<IRemoteScreenCallback>
    {
        private readonly PmuLog Log;

        private readonly IPmuContext _ctx;
        private readonly IScreenStateInternal _screenState;
        private readonly ISimpleCommandDispatcher _commandDispatcher;
        private readonly Keyboard _keyboard = new Keyboard();
        private readonly RawToBitmapScreenConverter _screenConverter = new RawToBitmapScreenConverter();

        public IScreenState ScreenState => _screenState;

        /// <summary>
        /// Each event starts with an empty handler, so the On… methods can invoke them without a
        /// null check.
        /// </summary>
        public event Action<IRemoteDeviceManager> CurrentScreenNumberChanged = a => { };
        public event Action<IRemoteDeviceManager> ScreenDataReceived = a => { };
        public event EventHandler<ProducedItemEventArgs<IRemoteScreenCallback>> ItemProduced = (a, b) => { };

        public RemoteDeviceManager(IPmuContext ctx, IScreenStateInternal screenState, ISimpleCommandDispatcher commandDispatcher)
        {
            _ctx = ctx;
            Log = ctx.CreateLogger(typeof(RemoteDeviceManager));
            _screenState = screenState;
            _commandDispatcher = commandDispatcher;
        }

        /// <summary>
        /// Any raw packet, whatever its content, only triggers StateMachineTransition; nothing is
        /// read from the packet itself.
        /// </summary>
        public void ConsumeItem(IRawPacket item)
        {
            if (!_ctx.Capabilities.SupportsRemoteLegacyGui)
            {
                return;
            }

            StateMachineTransition();
        }

        /// <summary>
        /// Set by a user refresh command and cleared once a whole screen is stored; while it is
        /// set, StateMachineTransition keeps retrying refreshes. It is volatile and read outside
        /// any lock.
        /// </summary>
        private volatile bool _mustRequestScreen;
        /// <summary>
        /// True after a full (FF) block request. It stops block replies from triggering an
        /// immediate per-block follow-up, and together with the 10-second receive timer it
        /// suppresses repeat requests.
        /// </summary>
        private bool _lastRequestWasFullRequest = false;

        /// <summary>
        /// One slot per expected block of the current screen and request counter; null means no
        /// block set has started. It is read and replaced under _blockMergeLock.
        /// </summary>
        private IRawScreenInfo[] _blocks;
        /// <summary>
        /// Copied from each reply: SCR1 replies from ScreenBlockDataParser set it, and SCRN replies
        /// from ScreenDataParser clear it.
        /// </summary>
        private bool _deviceSupportsBlocks;
        /// <summary>
        /// Never cleared in this class, so after the first reply the screen-code polling in
        /// StateMachineTransition stops.
        /// </summary>
        private bool _receivedAnyDataFromDevice;

        public void StateMachineTransition()
        {
            // Until the device has replied at all, the screen code is re-requested whenever the
            // last such request is over 10 seconds old; RequestScreenCode also applies its own
            // 2-second check.
            if (!_receivedAnyDataFromDevice && _screenState.LastTimeScreenCodeRequested.SecondsElapsed > 10)
            {
                RequestScreenCode();
            }

            // Only a pending user refresh is retried, and only after 10 seconds without screen
            // data; SendScreenRequest then applies its own throttles.
            if (_mustRequestScreen && _lastTimeScreenReceived.SecondsElapsed > 10)
            {
                RequestScreenRefresh();
            }
        }

        /// <summary>
        /// Maps the key name to a code through Keyboard and tags it with the screen number the
        /// device last reported. After sending it, the method asks for the screen code so that a
        /// screen change caused by the key is picked up.
        /// </summary>
        public void SendKey(string keyName)
        {
            if (!_ctx.Capabilities.SupportsRemoteLegacyGui)
            {
                return;
            }

            Log.Info("Sending key: ", keyName);
            var keyCode = _keyboard.GetKeyByName(keyName);
            var ksInfo = new KeyInfo { KeyCode = keyCode, ScreenCode = _screenState.CurrentScreenNo };
            _commandDispatcher.SendRequest(new KeyPressCommand(ksInfo));
            RequestScreenCode();
        }

        public void RequestScreenRefresh()
        {
            SendScreenRequest();
        }

        /// <summary>
        /// Request counter sent with every screen request and compared with the RequestId of each
        /// block reply. It is a byte, so it wraps from 255 to 0. It changes only when a full block
        /// request is sent, so per-block follow-ups reuse the value of the last full request, and
        /// non-block devices always get 01.
        /// </summary>
        private byte _currentRequestCounter = 1;
        /// <summary>
        /// Reset on every reply that carries screen data, but not on screen-number-only replies.
        /// </summary>
        private readonly ElapsedTimer _lastTimeScreenReceived = ElapsedTimer.Create();

        /// <summary>
        /// Unless immediately is set, the request is skipped when one went out within 10 seconds,
        /// or when a block device delivered data within 10 seconds after a full request. The
        /// 2-second check inside the lock applies even to immediate calls, so a follow-up block
        /// request made sooner is dropped.
        /// </summary>
        private void SendScreenRequest(bool immediately = false)
        {
            if (!_ctx.Capabilities.SupportsRemoteLegacyGui)
            {
                return;
            }

            if (!immediately)
            {
                if (_screenState.LastTimeScreenRequested.SecondsElapsed < 10)
                {
                    return;
                }

                if (_deviceSupportsBlocks && _lastTimeScreenReceived.SecondsElapsed < 10 && _lastRequestWasFullRequest)
                {
                    return;
                }
            }

            // Holding the lock makes checking and resetting the request timer one step, so two
            // callers cannot both pass the 2-second check.
            lock (_refreshRequestLock)
            {
                if (_screenState.LastTimeScreenRequested.SecondsElapsed < 2)
                {
                    return;
                }

                _screenState.ResetScreenRequestedTimer();

                // For a block device, a missing slot is requested by its index under the current
                // counter. When no slot set exists, or all slots are filled, the counter is
                // increased and all blocks (FF) are requested. Non-block devices get block FF with
                // the counter unchanged.
                int? nextBlockNumber = null;
                if (_deviceSupportsBlocks)
                {
                    nextBlockNumber = GetNextBlockNumber();
                    if (nextBlockNumber == null)
                    {
                        // The counter starts at 1, so the first full request is sent with 2, and
                        // replies still tagged 1 are then dropped in ConsumeItem.
                        _currentRequestCounter++;
                        Log.Info("Device supports blocks, requesting all blocks (FF) with counter ", _currentRequestCounter);
                        _lastRequestWasFullRequest = true;
                    }
                    else
                    {
                        Log.Info("Requesting block ", nextBlockNumber);
                        _lastRequestWasFullRequest = false;
                    }
                }
                else
                {
                    Log.Info("Sending full screen request");
                }

                // The format is always Uncompressed_320x240 here; ScreenRequestCommand sends a
                // null block number as FF.
                var command = new ScreenRequestCommand(ScreenDataFormat.Uncompressed_320x240, _currentRequestCounter, nextBlockNumber);
                Log.Info("Sending block screen request: ReqCounter: ", _currentRequestCounter, ", Block: ", nextBlockNumber, ": ", command.ToString());
                _commandDispatcher.SendRequest(command);
            }
        }
                
        public void RequestScreenCode()
        {
            if (!_ctx.Capabilities.SupportsRemoteLegacyGui)
            {
                return;
            }

            // Limits screen-code requests to one every 2 seconds; this timer is the same one that
            // StateMachineTransition checks against 10 seconds.
            if (_screenState.LastTimeScreenCodeRequested.SecondsElapsed < 2)
            {
                return;
            }

            Log.Info("Requesting current screen code");
            _screenState.ResetScreenCodeRequestedTimer();
            // Built with no counter or block, so it is sent as request id 00 and block FF.
            _commandDispatcher.SendRequest(new ScreenRequestCommand(ScreenDataFormat.CurrentScreenNumberOnly));
        }

        /// <summary>
        /// Handles every parsed screen reply. A changed screen number discards any partly collected
        /// blocks and raises the change events first; screen-number-only replies stop there. Whole
        /// screens from non-block devices are stored at once, while blocks are placed in slots and
        /// then merged fully or partially.
        /// </summary>
        public void ConsumeItem(IRawScreenInfo item)
        {
            Log.Info("Received: ", item.ToString());
            _receivedAnyDataFromDevice = true;
            _deviceSupportsBlocks = item.DeviceSupportsBlocks;

            if (_screenState.CurrentScreenNo != item.ScreenCode)
            {
                Log.Info("Screen number changed");
                // Blocks collected for the previous screen must not be mixed into the new one.
                _blocks = null;
                _screenState.CurrentScreenNo = item.ScreenCode;
                OnCurrentScreenNumberChanged();
            }

            if (item.Format == ScreenDataFormat.CurrentScreenNumberOnly)
            {
                return;
            }

            _lastTimeScreenReceived.Reset();

            if (!_deviceSupportsBlocks)
            {
                Log.Info("Received full screen (device does not support SCR1 blocks)");
                _mustRequestScreen = false;
                _screenState.LastScreenData = _screenConverter.Transform(item);
                OnScreenDataReceived();
                return;
            }

            var blockNo = item.BlockNumber.Value;
            // The slot count follows from the block size: 300-byte blocks give 9600 / 300 = 32
            // slots, and 1200-byte blocks give 8.
            var numBlocks = 9600 / item.Data.Length;
            if (blockNo < 0 || blockNo >= numBlocks)
            {
                Log.Error("Invalid block number: " + blockNo);
                return;
            }

            Log.Info("Received screen block ", item.ToString());

            int currentReqCounter;

            lock (_blockMergeLock)
            {
                var itemReqId = item.RequestId;
                currentReqCounter = _currentRequestCounter;
                // Replies to an older request counter are dropped; a null RequestId never equals
                // the int counter, so such a reply is dropped too.
                if (itemReqId != currentReqCounter)
                {
                    Log.Info("Received item request id (", item.RequestId, ") is different from current request id (", _currentRequestCounter, "), skipping");
                    return;
                }

                // The slot array is sized by the first accepted block of a set. Later blocks are
                // written into it without resizing, after the range check against their own size.
                if (_blocks == null)
                {
                    _blocks = new IRawScreenInfo[numBlocks];
                }
                _blocks[blockNo] = item;
            }

            // MergeScreenData returns a screen only when every slot is filled, and it then clears
            // the slots. Otherwise the partial merge is shown, so the display updates block by
            // block.
            var mergedRawScreen = MergeScreenData();
            if (mergedRawScreen != null)
            {
                Log.Info("Received all blocks, merging");
                _mustRequestScreen = false;
                _screenState.LastScreenData = _screenConverter.Transform(mergedRawScreen);
                OnScreenDataReceived();
                return;
            }

            var mergedPartialRawScreen = MergePartialScreenData();
            if (mergedPartialRawScreen != null)
            {
                Log.Info("Merged partial data");
                _screenState.LastScreenData = _screenConverter.Transform(mergedPartialRawScreen);
                OnScreenDataReceived();
            }

            // After a per-block request, the next missing block is requested at once, bypassing
            // the 10-second throttles; after a full request, no follow-up is sent here.
            if (!_lastRequestWasFullRequest)
            {
                SendScreenRequest(true);
            }
        }

        /// <summary>
        /// Builds a 9600-byte screen from whatever slots are filled and fills each empty slot with
        /// 0xAA bytes. For example, with 32 slots and slot 5 empty, bytes 1500–1799 become 0xAA.
        /// The slots are kept, and the screen code is fixed at 0xffff rather than taken from a
        /// block.
        /// </summary>
        private RawScreenInfo MergePartialScreenData()
        {
            lock (_blockMergeLock)
            {
                var blockArray = _blocks;
                if (blockArray == null)
                {
                    // cannot happen
                    return null;
                }

                if (blockArray.All(b => (b == null)))
                {
                    // this also cannot happen, we wouldn't have received the relevant block to
                    // end up here
                    return null;
                }

                int numBlocks = blockArray.Length;
                int blockSize = 9600 / numBlocks;
                byte[] buffer = new byte[9600];
                const ushort screenCode = 0xffff;

                // use a bit of padding to ensure we see what the uninitialized sections are
                var padding = new byte[blockSize];
                for (int i = 0; i < blockSize; i++)
                {
                    padding[i] = 0xaa;
                }

                for (int i = 0; i < numBlocks; i++)
                {
                    var block = blockArray[i];
                    if (block == null)
                    {
                        Buffer.BlockCopy(padding, 0, buffer, i * blockSize, blockSize);
                        continue;
                    }

                    block = block.Uncompress();
                    // Exactly blockSize bytes are copied, so each block's Data must be at least
                    // that long.
                    Buffer.BlockCopy(block.Data, 0, buffer, i * blockSize, blockSize);
                }

                return new RawScreenInfo(screenCode, ScreenDataFormat.Uncompressed_320x240, buffer, false);
            }
        }

        /// <summary>
        /// Joins all slots in index order; for example, 8 slots of 1200 bytes go to offsets 0,
        /// 1200, … 8400. Clearing _blocks makes the next block set start fresh.
        /// </summary>
        private RawScreenInfo MergeScreenData()
        {
            lock (_blockMergeLock)
            {
                var blockArray = _blocks;
                if (blockArray == null)
                {
                    return null;
                }

                if (blockArray.Any(b => (b == null)))
                {
                    return null;
                }

                // The block size follows from the number of slots held for this screen.
                var numBlocks = blockArray.Length;
                var blockSize = 9600 / numBlocks;
                var buffer = new byte[9600];

                for (int i = 0; i < numBlocks; i++)
                {
                    var block = blockArray[i].Uncompress();
                    Buffer.BlockCopy(block.Data, 0, buffer, i * blockSize, blockSize);
                }

                var screenCode = blockArray[0].ScreenCode;
                _blocks = null;
                return new RawScreenInfo(screenCode, ScreenDataFormat.Uncompressed_320x240, buffer, false);
            }
        }

        private readonly object _blockMergeLock = new object();

        /// <summary>
        /// Returns the index of the first empty slot. It returns null when no set is in progress,
        /// when no block has arrived yet, or when all slots are filled, and a null leads
        /// SendScreenRequest to issue a full request with a new counter.
        /// </summary>
        private int? GetNextBlockNumber()
        {
            IRawScreenInfo[] blockArray;
            lock (_blockMergeLock)
            {
                blockArray = _blocks;
                if (blockArray == null)
                {
                    return null;
                }

                if (blockArray.All(b => (b == null)))
                {
                    return null;
                }

                for (int i = 0; i < blockArray.Length; i++)
                {
                    if (blockArray[i] == null)
                    {
                        return i;
                    }
                }

                Log.Info("All blocks have been received, nothing more to get");
                return null;
            }            
        }

        public void Stop()
        {
        }

        protected virtual void OnCurrentScreenNumberChanged()
        {
            Log.Info("CurrentScreenNumberChanged");
            CurrentScreenNumberChanged.Invoke(this);
            ItemProduced(this, new ProducedItemEventArgs<IRemoteScreenCallback>(new RemoteScreenCodeReceivedCallback()));
        }

        protected virtual void OnScreenDataReceived()
        {
            Log.Info("ScreenDataReceived");
            ScreenDataReceived.Invoke(this);
            ItemProduced(this, new ProducedItemEventArgs<IRemoteScreenCallback>(new RemoteScreenDataReceivedCallback()));
        }

        /// <summary>
        /// Dispatches user commands by their type; any other command type is only logged. A refresh
        /// request also sets _mustRequestScreen, so StateMachineTransition keeps retrying until a
        /// whole screen arrives.
        /// </summary>
        public void ConsumeItem(IRemoteDeviceUserCommand item)
        {
            Log.Info("User command: ", item.ToString());
            if (item is RequestScreenCodeUserCommand)
            {
                RequestScreenCode();
            }
            else if (item is RequestScreenRefreshUserCommand)
            {
                _mustRequestScreen = true;
                RequestScreenRefresh();
            }
            else if (item is SendKeyCodeUserCommand keyCodeCommand)
            {
                SendKey(keyCodeCommand.KeyName);
            }
        }

        private readonly object _refreshRequestLock = new object();
    }
}
