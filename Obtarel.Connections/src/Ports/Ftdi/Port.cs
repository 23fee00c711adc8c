/*
 * Drives an FTDI USB-to-serial device through the native D2XX library, FTD2XX.dll. Open looks up
 * the configured name in the driver's device list and opens that index. It then applies the baud
 * rate, timeouts, 8N1 data format, USB transfer sizes and latency from Configuration, and purges
 * both queues; if any step fails, the handle is closed and the error rethrown. The static
 * _accessLock serializes device enumeration and opening across all instances, while the
 * per-instance _lock serializes reads, writes and purges on one handle. FTDIPort turns native
 * status codes into exceptions or booleans, and NativeMethods holds the P/Invoke declarations and
 * driver constants.
 */
using System;
using log4net;
using System.Threading;
using Obtarel.Collections;
using Obtarel.Extensions;

namespace Obtarel.Connections.Ports.Ftdi
{
    /// <summary>
    /// USB port - hardware implementation. PortType="Ftdi".
    /// </summary>
    public partial class Port : IPort
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Port));
        /// <summary>
        /// Static, so device enumeration and FT_Open calls from every Port instance are serialized
        /// against each other. Monitor locks are reentrant, which lets GetDeviceNames call
        /// GetNumberOfDevices while it already holds this lock.
        /// </summary>
        private static readonly object _accessLock = new object();
        private readonly Configuration _config;
        /// <summary>
        /// Null until the first successful OpenDevice; ReadData, WriteData, ClearBuffers and the
        /// bit-mode methods use it directly, so they need Open to have succeeded first.
        /// </summary>
        private FTDIPort _ftdiPort;
        /// <summary>
        /// Volatile so that IsOpen, read from other threads, sees the latest value; OpenDevice sets
        /// it from the FT_Open status, and Close clears it only when FT_Close reports success.
        /// </summary>
        private volatile bool _isOpen;

        /// <summary>
        /// Binds configuration with device name already. This way driver does not have to assume what port should be opened.
        /// </summary>
        public IConfiguration Config { get { return _config; } }
        /// <summary>
        /// The explicit implementation exposes the same Configuration object through
        /// IPortConfiguration, alongside the IConfiguration view above.
        /// </summary>
        IPortConfiguration IPort.Config { get { return _config; } } 

        public Port(Configuration config)
        {
            _config = config;
        }

        public PortType PortType { get { return PortType.Ftdi; } }

        public void Open()
        {
            if (IsOpen)
            {
                throw new InvalidOperationException("Port is already open");
            }

            // Resolves the name to its position in the driver's current device list, which is the
            // index FT_Open expects; throws PortNotFoundException if the device is no longer
            // listed.
            var id = GetDeviceIdByName(_config.PortName);
            Log.Info($"Opening: {_config.PortName}, Idx: {id}");

            // OpenDevice sets _isOpen and _ftdiPort itself; a false result means FT_Open returned
            // a non-OK status, which OpenDevice has already logged.
            if (!OpenDevice(id))
            {
                throw new PortCannotOpenException("Error! FTDI driver did not open");
            }

            // Each setter throws PortCannotOpenException on a non-OK driver status, so the first
            // failing step skips the rest and goes to the catch below.
            try
            {
                _ftdiPort.SetBaudRate((uint)_config.BaudRate);
                _ftdiPort.SetTimeout(_config.ReadTimeout, _config.WriteTimeout);
                // These arguments equal FT_BITS_8, FT_STOP_BITS_1 and FT_PARITY_NONE: eight data
                // bits, one stop bit, no parity.
                _ftdiPort.SetDataFormat(8, 0, 0);
                // The same size is used for the USB in and out transfers; WriteData also uses it
                // as its chunk size.
                _ftdiPort.SetBufferSize(_config.BufferSize, _config.BufferSize);
                _ftdiPort.SetLatency(_config.Latency);

                // Discards anything already queued in either direction before the caller gets the
                // port as usable.
                ClearBuffers();
            }
            catch (Exception ex)
            {
                Log.Error(ex);

                // Errors from Close are logged and swallowed, so the caller receives the
                // configuration error rather than the close error.
                try
                {
                    Log.Info("Unable to configure, closing...");
                    Close();
                }
                catch (Exception ex2)
                {
                    Log.Error(ex2);
                }

                // A bare throw keeps the original exception and its stack trace.
                throw;
            }
        }

        public void Close()
        {
            // When the flag is clear, returns without touching _ftdiPort, so repeated calls, or a
            // call before any Open, do nothing.
            if (!_isOpen) return;
            // If FT_Close fails, FTDIPort.Close logs the error and returns false, and the port
            // stays flagged as open.
            if (_ftdiPort.Close()) _isOpen = false;
        }

        public bool IsOpen { get { return _isOpen; } }

        /// <summary>
        /// Per-instance lock that keeps reads, writes and purges on this handle from interleaving;
        /// it is independent of the static _accessLock.
        /// </summary>
        object _lock = new object();
        public byte[] ReadData()
        {
            lock (_lock)
            {
                // Asks the driver how many bytes are waiting and requests exactly that many, so
                // the read only asks for data already queued; with nothing queued it returns
                // PortHelper.EmptyBuffer instead of allocating.
                var rxDataLength = _ftdiPort.GetInputBufferLength();
                if (rxDataLength == 0)
                    return PortHelper.EmptyBuffer;

                var rxDataBuffer = new byte[rxDataLength];

                uint dataBytesReceived = 0;
                _ftdiPort.ReadInputBytes(rxDataLength, rxDataBuffer, ref dataBytesReceived);

                return rxDataBuffer;
            }
        }

        public void WriteData(byte[] data)
        {
            lock (_lock)
            {
                // If large transfer
                // for instance sending entire firmware, should be broken into smaller parts
                // because can take long and port might timeout or TX queue goes out of sync
                if (data.Length > _config.BufferSize)
                {
                    Log.Warn($"Sent data length ({data.Length}) is larger than the output buffer size ({_config.BufferSize})");

                    // Example with the default BufferSize of 32768 and 70000 bytes of data: the
                    // loop writes 32768, 32768 and 4464 bytes, leaving remaining at 0 and offset
                    // at 70000.
                    var maxChunk = _config.BufferSize;
                    var remaining = data.Length;
                    var src = data.AsIndexable();
                    var offset = 0;
                    while (remaining > 0)
                    {
                        // Math.Min receives an int and a uint, so it compares them as long values;
                        // the result is never above remaining, so the cast back to int holds it.
                        var localRx = (int) Math.Min(remaining, maxChunk);
                        // Takes localRx bytes starting at offset from the indexable view of data
                        // and passes them to the driver as their own array.
                        var slice = src.Offset(offset, localRx);
                        _ftdiPort.Write(slice.ToArray());

                        offset += localRx;
                        remaining -= localRx;
                    }
                }
                else
                {
                    _ftdiPort.Write(data); 
                }
            }
        }

        public void ClearBuffers()
        {
            lock (_lock)
            {
                // Purges the receive and transmit queues in one driver call by OR-ing both masks;
                // a non-OK status throws PortCannotOpenException.
                _ftdiPort.Purge(NativeMethods.FT_PURGE_RX | NativeMethods.FT_PURGE_TX);
            }
        }

        private bool OpenDevice(uint deviceNumber)
        {
            lock (_accessLock)
            {
                if (_ftdiPort != null) Close();// to prevent resource leak

                var handle = IntPtr.Zero;
                // FT_Open opens the device by its index in the driver's list and returns the
                // native handle through handle.
                var status = NativeMethods.FT_Open(deviceNumber, ref handle);
                Log.Info("FT_Open({0}) returned status {1}, devId {2}".FormatWith(deviceNumber, status, handle));

                // The flag is set from the status while _accessLock is held, and a new FTDIPort
                // replaces the old one only when the open succeeds.
                _isOpen = (status == NativeMethods.FT_STATUS.FT_OK);
                if (_isOpen)
                    _ftdiPort = new FTDIPort(handle);

                return _isOpen;
            }
        }

        /// <summary>
        /// Queries only the number of attached devices (FT_LIST_NUMBER_ONLY) and returns it through
        /// numberOfDevices; a non-OK status is logged and reported as false, leaving the response
        /// to the caller.
        /// </summary>
        private static bool GetNumberOfDevices(ref uint numberOfDevices)
        {
            lock (_accessLock)
            {
                var status = NativeMethods.FT_ListDevices(ref numberOfDevices, null,
                    NativeMethods.FT_LIST_NUMBER_ONLY);
                if (status != NativeMethods.FT_STATUS.FT_OK)
                    Log.Error("Error while calling GetNumberOfDevices: " + status);

                return status == NativeMethods.FT_STATUS.FT_OK;
            }
        }

        private uint GetDeviceIdByName(string name)
        {
            var devices = GetDeviceNames();
            // The position in the freshly queried list is the driver index. For example, with
            // devices ["A", "B"] and name "B", i is 1 and FT_Open receives 1.
            var i = devices.IndexOf(name);
            if (i < 0)
            {
                throw new PortNotFoundException(string.Format("UsbToSerial port '{0}' does not exist, check Options", name));
            }

            return Convert.ToUInt32(i);
        }

        /// <summary>
        /// Get names of all connected FTDI devices
        /// </summary>
        /// <returns></returns>
        // ReSharper disable once InconsistentNaming
        public static string[] GetDeviceNames()
        {
            // Every failure path returns an empty array, never null; the whole enumeration runs
            // under _accessLock, so it cannot interleave with another instance's FT_Open.
            lock (_accessLock)
            {
                uint numberOfDevices = 0;
                if (!GetNumberOfDevices(ref numberOfDevices))
                {
                    Log.Warn("Unable to call GetNumberOfDevices");
                    return new string[0];
                }

                if (numberOfDevices == 0) return new string[0];

                var devices = new string[numberOfDevices];
                // If the name lookup fails for any one index, the whole list is discarded instead
                // of returning a partly filled array.
                for (uint index = 0; index < numberOfDevices; index++)
                {
                    if (!GetDeviceName(index, out devices[index]))
                    {
                        Log.Warn("Unable to get device name for device " + index);
                        return new string[0];
                    }
                }

                return devices;
            }
        }

        /// <summary>
        /// Reset device
        /// </summary>
        public void ResetDevice()
        {
            // Two bit-mode writes separated by a 1 ms pause, made straight through the native call
            // on the open handle and outside _lock; this needs Open to have succeeded first.
            NativeMethods.FT_SetBitMode(_ftdiPort.DeviceID, 0xF2, 0x20);
            Thread.Sleep(1);
            NativeMethods.FT_SetBitMode(_ftdiPort.DeviceID, 0xF8, 0x20);
        }

        public void SetProgrammingMode()
        {
            // Three bit-mode writes, each followed by a one-second pause, so this call blocks its
            // thread for about three seconds.
            NativeMethods.FT_SetBitMode(_ftdiPort.DeviceID, 0xF0, 0x20);
            Thread.Sleep(1000);
            NativeMethods.FT_SetBitMode(_ftdiPort.DeviceID, 0xF1, 0x20);
            Thread.Sleep(1000);
            NativeMethods.FT_SetBitMode(_ftdiPort.DeviceID, 0x00, 0x20);
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Return supported baud rates
        /// </summary>
        /// <returns></returns>
        public static int[] GetBaudRates()
        {
            // Ten rates from 2400 to 921600; the Configuration default of 921600 is the highest.
            return new[] { 2400, 4800, 9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600 };
        }

        public override string ToString()
        {
            // Example: PortName "A" at 921600 gives "FTDI/USB port A/921600bps".
            return "FTDI/USB port {0}/{1}bps".FormatWith(_config.PortName, _config.BaudRate);
        }

        public static bool IsDriverInstalled()
        {
            // A successful count query means FTD2XX.dll loaded and answered; if the library cannot
            // be loaded, the P/Invoke call throws, and the exception is logged and turned into
            // false.
            try
            {
                var x = 0U;
                if (GetNumberOfDevices(ref x))
                    return true;
            }
            catch (Exception e)
            {
                Log.Error(e);
            }

            return false;
        }

        /// <summary>
        /// Wraps the native handle returned by FT_Open. The configuration setters turn non-OK
        /// statuses into PortCannotOpenException so that Open can close the port again, and Close
        /// reports failure as false.
        /// </summary>
        private class FTDIPort
        {
            public IntPtr DeviceID { get; private set; }
            public FTDIPort(IntPtr deviceId)
            {
                DeviceID = deviceId;
            }

            public void SetBaudRate(uint baudRate)
            {
                // Set baud rate
                NativeMethods.FT_STATUS ftStatus = NativeMethods.FT_SetBaudRate(DeviceID, baudRate);
                if (ftStatus != NativeMethods.FT_STATUS.FT_OK)
                    throw new PortCannotOpenException("Failed while setting baud rate " + ftStatus);
            }

            public void Purge(uint mask)
            {
                // Clearing any buffers
                NativeMethods.FT_STATUS ftStatus = NativeMethods.FT_Purge(DeviceID, mask);
                if (ftStatus != NativeMethods.FT_STATUS.FT_OK)
                    throw new PortCannotOpenException("Failed while purging buffers " + ftStatus);
            }

            /// <summary>
            /// D2XX timeouts are in milliseconds; the defaults give reads 1 ms and writes 10000 ms.
            /// </summary>
            public void SetTimeout(uint readTimeout, uint writeTimeout)
            {
                // Set read/write times (max wait time
                NativeMethods.FT_STATUS ftStatus = NativeMethods.FT_SetTimeouts(DeviceID, readTimeout, writeTimeout);
                if (ftStatus != NativeMethods.FT_STATUS.FT_OK)
                    throw new PortCannotOpenException("Failed while setting timeouts " + ftStatus);
            }

            public void SetDataFormat(byte wordLen, byte stopBits, byte parity)
            {
                // Configure Char parameters
                NativeMethods.FT_STATUS ftStatus = NativeMethods.FT_SetDataCharacteristics(DeviceID, wordLen, stopBits, parity);
                if (ftStatus != NativeMethods.FT_STATUS.FT_OK)
                    throw new PortCannotOpenException("Failed while setting data format (stop bits, parity) " + ftStatus);
            }

            /// <summary>
            /// Sets the USB in and out transfer sizes through FT_SetUSBParameters; Open passes
            /// Configuration.BufferSize for both.
            /// </summary>
            public void SetBufferSize(uint readBuffer, uint writeBuffer)
            {
                NativeMethods.FT_STATUS ftStatus = NativeMethods.FT_SetUSBParameters(DeviceID, readBuffer, writeBuffer);
                if (ftStatus != NativeMethods.FT_STATUS.FT_OK)
                    throw new PortCannotOpenException("Failed while setting buffer size " + ftStatus);
            }

            /// <summary>
            /// The D2XX latency timer is in milliseconds; the default configuration uses 1.
            /// </summary>
            public void SetLatency(byte latency)
            {
                NativeMethods.FT_STATUS ftStatus = NativeMethods.FT_SetLatencyTimer(DeviceID, latency);
                if (ftStatus != NativeMethods.FT_STATUS.FT_OK)
                    throw new PortCannotOpenException("Failed while setting latency " + ftStatus);
            }

            public void Write(byte[] data)
            {
                var bytesWritten = 0U;
                NativeMethods.FT_Write(DeviceID, data, Convert.ToUInt32(data.Length), ref bytesWritten);
            }

            /// <summary>
            /// FT_GetStatus also reports the transmit queue length and the event status; these are
            /// read into locals and dropped, and only the receive count is returned.
            /// </summary>
            public uint GetInputBufferLength()
            {
                var rxDataLength = 0U;
                var txDataLength = 0U;
                var ftEventStatus = 0U;
                NativeMethods.FT_GetStatus(DeviceID, ref rxDataLength, ref txDataLength, ref ftEventStatus);

                return rxDataLength;
            }

            public void ReadInputBytes(uint rxDataLength, byte[] buffer, ref uint bytesReceived)
            {
                NativeMethods.FT_Read(DeviceID, buffer, rxDataLength, ref bytesReceived);
            }

            /// <summary>
            /// Returns false instead of throwing, so Port.Close can keep the port flagged open when
            /// the handle did not close.
            /// </summary>
            public bool Close()
            {
                var status = NativeMethods.FT_Close(DeviceID);
                if (status != NativeMethods.FT_STATUS.FT_OK)
                {
                    Log.Error("Error while closing " + DeviceID + ": " + status);
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// P/Invoke declarations and constants for FTD2XX.dll; each declared call returns an
        /// FT_STATUS, where FT_OK means success.
        /// </summary>
        private static class NativeMethods
        {
            /// <summary>
            /// Values count up from FT_OK = 0 in declaration order, so each name maps to its
            /// position in the list.
            /// </summary>
            internal enum FT_STATUS
            {
                FT_OK = 0,
                FT_INVALID_HANDLE,
                FT_DEVICE_NOT_FOUND,
                FT_DEVICE_NOT_OPENED,
                FT_IO_ERROR,
                FT_INSUFFICIENT_RESOURCES,
                FT_INVALID_PARAMETER,
                FT_INVALID_BAUD_RATE,
                FT_DEVICE_NOT_OPENED_FOR_ERASE,
                FT_DEVICE_NOT_OPENED_FOR_WRITE,
                FT_FAILED_TO_WRITE_DEVICE,
                FT_EEPROM_READ_FAILED,
                FT_EEPROM_WRITE_FAILED,
                FT_EEPROM_ERASE_FAILED,
                FT_EEPROM_NOT_PRESENT,
                FT_EEPROM_NOT_PROGRAMMED,
                FT_INVALID_ARGS,
                FT_OTHER_ERROR
            };

            internal const UInt32 FT_BAUD_300 = 300;
            internal const UInt32 FT_BAUD_600 = 600;
            internal const UInt32 FT_BAUD_1200 = 1200;
            internal const UInt32 FT_BAUD_2400 = 2400;
            internal const UInt32 FT_BAUD_4800 = 4800;
            internal const UInt32 FT_BAUD_9600 = 9600;
            internal const UInt32 FT_BAUD_14400 = 14400;
            internal const UInt32 FT_BAUD_19200 = 19200;
            internal const UInt32 FT_BAUD_38400 = 38400;
            internal const UInt32 FT_BAUD_57600 = 57600;
            internal const UInt32 FT_BAUD_115200 = 115200;
            internal const UInt32 FT_BAUD_230400 = 230400;
            internal const UInt32 FT_BAUD_460800 = 460800;
            internal const UInt32 FT_BAUD_921600 = 921600;


            /// <summary>
            /// Flags for FT_ListDevices; GetNumberOfDevices uses FT_LIST_NUMBER_ONLY to get just
            /// the device count.
            /// </summary>
            internal const UInt32 FT_LIST_NUMBER_ONLY = 0x80000000;
            internal const UInt32 FT_LIST_BY_INDEX = 0x40000000;
            internal const UInt32 FT_LIST_ALL = 0x20000000;

            internal const UInt32 FT_OPEN_BY_SERIAL_NUMBER = 1;
            internal const UInt32 FT_OPEN_BY_DESCRIPTION = 2;

            internal const byte FT_BITS_8 = (byte)8;
            internal const byte FT_BITS_7 = (byte)7;
            internal const byte FT_BITS_6 = (byte)6;
            internal const byte FT_BITS_5 = (byte)5;

            internal const byte FT_STOP_BITS_1 = (byte)0;
            internal const byte FT_STOP_BITS_1_5 = (byte)1;
            internal const byte FT_STOP_BITS_2 = (byte)2;

            internal const byte FT_PARITY_NONE = (byte)0;
            internal const byte FT_PARITY_ODD = (byte)1;
            internal const byte FT_PARITY_EVEN = (byte)2;
            internal const byte FT_PARITY_MARK = (byte)3;
            internal const byte FT_PARITY_SPACE = (byte)4;

            internal const ushort FT_FLOW_NONE = 0x0000;
            internal const ushort FT_FLOW_RTS_CTS = 0x0100;
            internal const ushort FT_FLOW_DTR_DSR = 0x0200;
            internal const ushort FT_FLOW_XON_XOFF = 0x0400;

            /// <summary>
            /// Mask bits for FT_Purge; ClearBuffers ORs them to clear both queues in one call.
            /// </summary>
            internal const byte FT_PURGE_RX = 1;
            internal const byte FT_PURGE_TX = 2;

            internal const UInt32 FT_EVENT_RXCHAR = 1;
            internal const UInt32 FT_EVENT_MODEM_STATUS = 2;

            // Device information
            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_ListDevices(ref UInt32 pvArg1, string pvArg2, UInt32 dwFlags);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static unsafe extern FT_STATUS FT_ListDevices(UInt32 pvArg1, void* pvArg2, UInt32 dwFlags);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_Open(UInt32 uiPort, ref IntPtr ftHandle);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static unsafe extern FT_STATUS FT_OpenEx(void* pvArg1, UInt32 dwFlags, ref IntPtr ftHandle);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_Close(IntPtr ftHandle);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_Read(IntPtr ftHandle, byte[] lpBuffer, UInt32 dwBytesToRead, ref UInt32 lpdwBytesReturned);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_Write(IntPtr ftHandle, byte[] lpBuffer, UInt32 dwBytesToRead, ref UInt32 lpdwBytesWritten);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_SetBaudRate(IntPtr ftHandle, UInt32 dwBaudRate);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_SetDataCharacteristics(IntPtr ftHandle, byte uWordLength, byte uStopBits, byte uParity);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_SetFlowControl(IntPtr ftHandle, char usFlowControl, byte uXon, byte uXoff);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_GetStatus(IntPtr ftHandle, ref UInt32 lpdwAmountInRxQueue, ref UInt32 lpdwAmountInTxQueue, ref UInt32 lpdwEventStatus);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_Purge(IntPtr ftHandle, UInt32 dwMask);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_SetTimeouts(IntPtr ftHandle, UInt32 dwReadTimeout, UInt32 dwWriteTimeout);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_ResetDevice(IntPtr ftHandle);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_SetUSBParameters(IntPtr ftHandle, uint dwInTransferSize, uint dwOutTransferSize);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_SetDtr(IntPtr ftHandle);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_ClrDtr(IntPtr ftHandle);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_SetRts(IntPtr ftHandle);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_ClrRts(IntPtr ftHandle);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_GetModemStatus(IntPtr ftHandle, ref UInt32 lpdwModemStatus);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_SetChars(IntPtr ftHandle, byte uEventCh, byte uEventChEn, byte uErrorCh, byte uErrorChEn);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_GetQueueStatus(IntPtr ftHandle, ref uint lpdwAmountInRxQueue);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_SetBreakOn(IntPtr ftHandle);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_SetBreakOff(IntPtr ftHandle);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static unsafe extern FT_STATUS FT_SetEventNotification(IntPtr ftHandle, UInt32 dwEventMask, void* pvArg);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_SetDivisor(IntPtr ftHandle, char usDivisor);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_GetLatencyTimer(IntPtr ftHandle, ref byte pucTimer);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_SetLatencyTimer(IntPtr ftHandle, byte ucTimer);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_GetBitMode(IntPtr ftHandle, ref byte pucMode);

            [System.Runtime.InteropServices.DllImport("FTD2XX.dll")]
            internal static extern FT_STATUS FT_SetBitMode(IntPtr ftHandle, byte ucMask, byte ucEnable);

        }

    }
}
