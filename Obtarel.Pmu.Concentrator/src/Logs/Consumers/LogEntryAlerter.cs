using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.Logs.Commands;
using Obtarel.Pmu.Concentrator.Logs.Messages;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Concentrator.PmuState.Messages;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.Logs.Consumers
{
    internal class LogEntryAlerter : IConsumer<IDeviceLogEntry>, IStoppable
    {
        private readonly PmuLog Log;
        private readonly IPmuContext _pmuCtx;
        private readonly Dictionary<Int32, DateTime> _repeatedLogs;
        private readonly IBusyErrorStatusInternal _busyStatus;

        private static readonly ConcurrentDictionary<Int32, Dictionary<Int32, DateTime>> _logDictionaries = new ConcurrentDictionary<Int32, Dictionary<int, DateTime>>();

        private static readonly String[] _busyDescriptors = InitBusyDescriptors();

        public LogEntryAlerter(IPmuContext pmuCtx, IBusyErrorStatusInternal busyErrorStatus)
        {
            Log = pmuCtx.CreateLogger("LogEntryAlerter");

            _pmuCtx = pmuCtx;
            _repeatedLogs = _logDictionaries.GetOrCreate(pmuCtx.PmuId, () => new Dictionary<Int32, DateTime>());

            _busyStatus = busyErrorStatus;
        }

        public void ConsumeItem(IDeviceLogEntry item)
        {
            try
            {
                if (!item.MessageNumber.HasValue)
                {
                    Log.Warn("Unable to parse message number for log message '", item.Message ?? "null", "'");
                }
                else
                {
                    if (_repeatedLogs.ContainsKey(item.MessageNumber.Value))
                    {
                        _repeatedLogs.Remove(item.MessageNumber.Value);

                        item.ReceivedMoreThanOnce = true;
                    }
                    else
                    {
                        _repeatedLogs.Add(item.MessageNumber.Value, TimeProvider.UtcNow);
                    }

                    // clear list if large
                    if (_repeatedLogs.Count > 256)
                    {
                        foreach (var log in _repeatedLogs.OrderBy(kvp => kvp.Value).Select(kvp => kvp.Key).Take(128).ToList())
                            _repeatedLogs.Remove(log);
                    }
                }

                if (!item.ReceivedMoreThanOnce)
                {
                    if (IsCalibLog(item))
                    {
                        DumpCalibLog(item);
                    }

                    if (ShouldBeMarkedAsError(item))
                    {
                        _busyStatus.LastTimeBusyReceived = TimeProvider.UtcNow;

                        // parse bt info
                        var btExtracted = TryParseBtInfo(item);

                        if (btExtracted != null)
                            Log.Error(item, btExtracted);
                        else
                            Log.Error(item.ToString());
                    }
                    else
                    {
                        Log.Info(item.ToString());
                    }

                }
                else
                {
                    Log.Info(item.ToString());
                }

            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        private void DumpCalibLog(IDeviceLogEntry item)
        {
            // The idea of this is to be able to look back if calibration fails due to some issue in device,
            // for 2 reasons:
            // 1. we are able to see if the system properties change before or after calibration is performed.
            // 2. if something happens where processor is not able to finish calibration, the device may still
            //    be in calibration mode (faulty) mode and have to be restarted manually.
            //    the question is whether we can restart device remotely.

            try
            {
                var folder = System.IO.Path.GetDirectoryName(Settings.Current.SettingsFileName).EnsureEnd('\\');
                var intId = _pmuCtx.PmuId;
                var calibFolder = folder + "calibration";
                PathHelper.EnsureFolderExistsForFolder(calibFolder);

                var file = calibFolder +
                           String.Format("\\PMU_SN{0}_ID{1}_", _pmuCtx.SerialNumber, intId.ConvertToStringNoHash()) +
                           TimeProvider.UtcNow.ToString("yyyyMMdd") + ".calib.log";

                var msg = item.Message;
                if (msg.Contains("autocalib started")) // add split line
                    msg = Environment.NewLine + "--------------------------------" + Environment.NewLine + msg;

                // ensure end of line at end of message
                msg += Environment.NewLine;

                System.IO.File.AppendAllText(file, msg, Encoding.ASCII);
            }
            catch (Exception ex)
            {
                Log.Error("Unable to persist calib dump, please retry CALDUMP", ex);
            }
        }

        private bool IsCalibLog(IDeviceLogEntry item)
        {
            return item.Message.IndexOf("acal.", StringComparison.Ordinal) >= 0;
        }

        private string TryParseBtInfo(IDeviceLogEntry item)
        {
            // example mesage:
            // " loop1001 new sys time wp1 Bt:70"

            var pos = item.Message.IndexOf(" Bt:", StringComparison.Ordinal);
            if (pos < 0)
                return null;

            if (item.Message.Length < pos + 6) // not a full message!
                return null;

            var busyCode = item.Message.ToHexByte(pos + 4);
            if (busyCode >= _busyDescriptors.Length)
                return null;

            return _busyDescriptors[busyCode];
        }

        private static bool ShouldBeMarkedAsError(IDeviceLogEntry item)
        {
            if (item.Message.Contains(" Bt:"))
                return true;

            if (item.Message.Contains(" XMC:ER"))
                return true;

            if (item.Message.Contains(" OV1 ERR!"))
                return true;

            if (item.Message.Contains("RX: Initialization") || item.Message.Contains("RX: Connected"))
                return false;

            return item.Message.Contains("ERROR");
        }

        public void Stop()
        {

        }

        private static string[] InitBusyDescriptors()
        {
            var strategy = @"
#define BUSY_00		0x00	 // new group
#define BUSY_01		0x01	 //	PMU calculation not finished in T1int
#define BUSY_02		0x02	 //	PMU_PPS_BUSY not cleared in rmsInt
#define BUSY_03		0x03	 //	1ms interrupt not finished on time
#define BUSY_04		0x04	 //	keyInt interrupt not finished on time
#define BUSY_05		0x05	 //	getLogNumber: invalid interrupt 
#define BUSY_06		0x06	 //	logMsgStart: recursive call
#define BUSY_07		0x07	 // previous PMU request not served
#define BUSY_08		0x08	 //	internal ADC not ready in keyInt 
#define BUSY_09		0x09	 //	getLogNumber: invalid log in RMS interrupt
#define BUSY_0C		0x0C	 //	RTC sync just ended
#define BUSY_0D		0x0D	 //	UPDTIME_REQ active (must not happened)!
#define BUSY_0E		0x0E	 //	SCAN_SetCorrConstants request
#define BUSY_0F		0x0F	 //	getLogNumber: invalid log in PMU interrupt
#define BUSY_10		0x10	 //	getLogNumber: invalid log in main task
#define BUSY_11		0x11	 //	prediction GPS time BUG1
#define BUSY_12		0x12	 //	prediction GPS time BUG2
#define BUSY_13		0x13	 //	PMU flash save not finished in PMUint
#define BUSY_16		0x16	 //	no GPS message. GPS_MSG_TIME_VALID valid in previous cycle
#define BUSY_17		0x17	 // T1Time 32 bit overflow prevention in rmsInt
#define BUSY_1B		0x1B	 //	set rtcTime request - correction 1
#define BUSY_1C		0x1C	 // set rtcTime request - correction 2
#define BUSY_1D		0x1D	 // RTC and GPS duration: extreme difference 
#define BUSY_1E		0x1E	 // GPS PPS signal I (time not valid - noise on input or low GPS signal)
#define BUSY_1F		0x1F	 // GPS PPS signal II
#define BUSY_21		0x21	 // GPS_RTC_SYNC_INT request set 
#define BUSY_22		0x22	 //	invalid frequency I
#define BUSY_23		0x23	 // invalid frequency II
#define BUSY_25		0x25	 //	RTC correction - systime
#define BUSY_26		0x26	 //	RTC correction - T1time to low
#define BUSY_27		0x27	 // RTC correction - T1time to high
#define BUSY_28		0x28	 //	rtcRead in RTC correction failed
#define BUSY_29		0x29	 //	rtcRead value in RTC correction wrong
#define BUSY_2A		0x2A	 //	calcT1reloadCorrection - ms too big
#define BUSY_2B		0x2B	 //	calcT1reloadCorrection - ms too small
#define BUSY_2C		0x2C	 //	missing GPS pulse - GPS_PPS_VALID = 1
#define BUSY_2D		0x2D	 // missing GPS pulse - GPS_PPS_VALID = 0
#define BUSY_2E		0x2E	 //	change from external GPS pulse to internal time
#define BUSY_2F		0x2F	 // rtcRead TCX0 not restarted 
#define BUSY_30		0x30	 //	multiple PPS in PECdata buffer
#define BUSY_31		0x31	 // PPS buffer overflow 
#define BUSY_32		0x32	 //	new PPS sequence 
#define BUSY_33		0x33	 //	ovo je neki djumbus. stavi alarm
#define BUSY_37		0x37	 // MAX_UPDPPS_BUF reached in fillPPSbiffer
#define BUSY_38		0x38	 // MAX_UPDPPS_SAMPLE reached in fillPPSbiffer I
#define BUSY_39		0x39	 //	MAX_UPDPPS_SAMPLE reached in fillPPSbiffer II
#define BUSY_3A		0x3A	 //	MAX_UPDPPS_SAMPLE reached in fillPPSbiffer III
#define BUSY_3B		0x3B	 //	MAX_UPDPPS_BUF reached in newPPSbuffer
#define BUSY_3C		0x3C	 // MAX_UPDPPS_SAMPLE reached in updatePPSsamples
#define BUSY_41		0x41	 // invalid PPSpos in newPPSbuffer
#define BUSY_42		0x42	 // PMUTimeInt not served
#define BUSY_43		0x43	 //	PPS at the start of PPS buffer
#define BUSY_45		0x45	 // MAX_UPDPPS_BUF reached in addInvalidSamplesToPPSbuffer
#define BUSY_46		0x46	 // MAX_UPDPPS_SAMPLE reached in addInvalidSamplesToPPSbuffer
#define BUSY_49		0x49	 //	new GPS message: too short message received
#define BUSY_4A		0x4A	 //	new GPS message: flushing too long message
#define BUSY_4B		0x4B	 //	new PMU time match wihout previousy clearing flag
#define BUSY_4E		0x4E	 // RTC diff invalid in normal run - kurcslus
#define BUSY_4F		0x4F	 //	List of unsaved frames full (frame didn't enter the list)
#define BUSY_50		0x50	 //	next_pps_time < int_time 
#define BUSY_51		0x51	 //	RTC correction - T1time to low - narrow limit
#define BUSY_52		0x52	 // RTC correction - T1time to high - narrow limit
#define BUSY_54		0x54	 // IP_START_REQ fired
#define BUSY_57		0x57	 // next_pps_timeoverflow without pps detection
#define BUSY_60		0x60	 // PPSInt overwrites frame before saving to sd
#define BUSY_63		0x63	 // gpsHeaderDump problem	
#define BUSY_64		0x64	 //	PMUTime timeout detection
#define BUSY_65		0x65	 //	new PMUtimeTab not used
#define BUSY_66		0x66	 //	PMUtimeTab generation error 
#define BUSY_70		0x70	 // ASC0 RX circ. buffer overflow
#define BUSY_71		0x71	 // ?ASC0 TX FIFO not empty
#define BUSY_72		0x72	 // ?Invalid message len
#define BUSY_73		0x73	 // ?Invalid cookie
#define BUSY_74		0x74	 // Number of bytes in rx ISR equal or greater of 4
#define BUSY_75		0x75	 // ?PmutTimeInt called with serial comm timer flag
#define BUSY_80		0x80	 //	GPS status logging - code + sysTime
#define BUSY_81		0x81	 // ADC reload correction
#define BUSY_82		0x82	 // new sys time request
#define BUSY_83		0x83	 // sample number 
#define BUSY_84		0x84	 //	inter_calcNewPpsTime - time overflow
#define BUSY_85		0x85	 //	inter_calcNewPpsTime - time underflow
#define BUSY_86		0x86	 //	symmetry calculation check 
#define BUSY_8E		0x8E	 // calculation next_pps_time error
#define BUSY_90		0x90	 //	T1Time 32 bit overflow prevention in T1int
#define BUSY_91		0x91	 //	RMSINT_BUSY not cleared in T7int
#define BUSY_95		0x95	 //	i2c bus busy 
#define BUSY_9C		0x9C	 // GPS_MULTPPS_REQ issued 
#define BUSY_9D		0x9D	 // purge accumulated pps values due to GPS_MULTPPS_REQ  
#define BUSY_9E		0x9E	 // total number of multiple GPS PPS in 1 s
#define BUSY_9F		0x9F	 //	Accumulated GPS not valid msg time
#define BUSY_A0		0xA0	 //	max. delay in ccT1Int start 
#define BUSY_A1		0xA1	 //	max. length of ccT1Int 
#define BUSY_A2		0xA2	 //	gps timing/prediction error
#define BUSY_A3		0xA3	 // time jump in GPS message 
#define BUSY_A4		0xA4	 // RTC pulse logging
#define BUSY_A5		0xA5	 // DI/DO table error
#define BUSY_A6		0xA6	 // rtcAgging fine correction
#define BUSY_A7		0xA7	 // second '$' in GPS message-> missing 0x0A
#define BUSY_A8		0xA8	 // bytes received before $
#define BUSY_A9		0xA9	 // gps message bytes flushed
#define BUSY_AA		0xAA	 //	new GPS message: invalid message received
#define BUSY_AB		0xAB	 //	GPS parser: begin-end check
#define BUSY_AC		0xAC	 //	GPS msgtimeout 
#define BUSY_AD		0xAD	 //	Watchdog error - should be transfered to hard core dump
#define BUSY_AE		0xAE	 //	Adc checking in T1 int
#define BUSY_AF		0xAF	 //	Adc timing error correction counter
#define BUSY_B0		0xB0	 // led indicator error
#define BUSY_B1		0xB1	 //	DIO storage sequence failure
#define BUSY_B2		0xB2	 //	DIO storage sequence buffer invalid
#define BUSY_B3		0xB3	 //	PMUTimeTab entry skipped
#define BUSY_B4		0xB4	 //	New algorithm check
#define BUSY_B5		0xB5	 // podebljaj me busy
#define BUSY_B6		0xB6	 //	invalid PPS buffer number or size 
#define BUSY_B7		0xB7	 //	pmu window check
#define BUSY_B8		0xB8	 //	phasor rounding overflow (scan.c)
#define BUSY_C0		0xC0	 // error while parsing in comm 20ms tx handler
#define BUSY_C1		0xC1	 // initiating 20ms tx handler in cct1Int 
#define BUSY_C2		0xC2	 // 20 ms tx handler called before previous data sent
#define BUSY_C3		0xC3	 // new c37118 data taken ove in 1ms int
#define BUSY_C4		0xC4	 // DOUT priority message
#define BUSY_C5		0xC5	 // PmuTimeInt new max duration
#define BUSY_C6		0xC6	 // missing window
#define BUSY_C7		0xC7	 // PmuTimeInt calculation delay additional log
#define BUSY_C8		0xC8	 // ASC0 ISR
#define BUSY_C9		0xC9	 // max rx bytes in ms reached";

            var grp = new Regex(@"^#define\s+BUSY_([A-Za-z0-9]{2})\s+0x(?<busyno>[A-Za-z0-9]{2})\s+\/\/\s(?<descript>.*)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

            var map = new Dictionary<byte, string>();

            foreach (var s in strategy.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var m = grp.Match(s);
                if (!m.Success)
                    continue;

                var bno = m.Groups["busyno"].Value.ToHexByte(0);
                var dsc = m.Groups["descript"].Value;
                map[bno] = " // " + dsc;
            }

            var arr = new String[map.Keys.Max() + 1];
            foreach (var kvp in map)
                arr[kvp.Key] = kvp.Value;

            return arr;
        }
    }
}
