/*
 * Supplies fixed option lists for device configuration choices, each entry pairing a stored
 * setting value with the text shown for it. Almost every list is a static field built once when
 * the type is initialised, so every instance and every caller gets the same list object back from
 * its getter. Two results are built per call instead: GetDigitalConfig, whose second label comes
 * from the caller, and GetDefaultUnom, which maps a voltage range to a default nominal value. The
 * frame-rate list is derived at type initialisation from the rates that BaseFpsManager reports for
 * a 50 Hz grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;

namespace Obtarel.Pmu.Remoting.DTOs
{
    public class DeviceConfigGui
    {
        public IIndexable<NameValuePair> GetU4WRanges()
        {
            return _u4wRanges;
        }

        public IIndexable<NameValuePair> GetU3WRanges()
        {
            return _u3wRanges;
        }

        public IIndexable<NameValuePair> GetIRanges()
        {
            return _iRanges;
        }

        public IIndexable<NameValuePair> GetFreqGrid()
        {
            return _gridFreq;
        }

        public IIndexable<NameValuePair> GetFreqSyncChan()
        {
            return _syncChan;
        }

        public IIndexable<NameValuePair> GetFreqCalc()
        {
            return _syncCalc;
        }

        public IIndexable<NameValuePair> GetVTunits()
        {
            return _vtUnit;
        }

        public IIndexable<NameValuePair> GetCTunits()
        {
            return _ctUnit;
        }

        public IIndexable<NameValuePair> GetUwiring()
        {
            return _wiring;
        }

        public IIndexable<NameValuePair> GetCTsecondary()
        {
            return _ctSecondary;
        }

        public IIndexable<NameValuePair> GetIpConfigTypes()
        {
            return _ipConfigs;
        }

        public IIndexable<NameValuePair> GetEthMediumTypes()
        {
            return _ethMediums;
        }

        public IIndexable<NameValuePair> GetC37118CommTypes()
        {
            return _c37118CommTypes;
        }

        public IIndexable<NameValuePair> GetWamLinkTypes()
        {
            return _wamLinkTypes;
        }

        public IIndexable<NameValuePair> GetMobileLinkTypes()
        {
            return _mobileLinkTypes;
        }

        /// <summary>
        /// Any quantity other than Voltage, not only Current, gets the current channel list.
        /// </summary>
        public IIndexable<NameValuePair> GetRewiringSource(QuantityType qtype)
        {
            return qtype == QuantityType.Voltage ? _voltageRewiringChans : _currentRewiringChans;
        }

        public IIndexable<NameValuePair> GetInvertChannels()
        {
            return _invertChannels;
        }

        /// <summary>
        /// Ranges for 4-wire connection, largest first; the label is the value shown for that
        /// range.
        /// </summary>
        private static readonly IIndexable<NameValuePair> _u4wRanges = new[]
        {
            NameValuePair.Create(URange.Range1000, "1000"),
            NameValuePair.Create(URange.Range300, "300"),
            NameValuePair.Create(URange.Range150, "150")
        }.AsIndexable();

        /// <summary>
        /// Same URange values as the 4-wire list with different labels, so a choice made from
        /// either list stores the same range value.
        /// </summary>
        private static readonly IIndexable<NameValuePair> _u3wRanges = new[]
        {
            NameValuePair.Create(URange.Range1000, "1700"),
            NameValuePair.Create(URange.Range300, "520"),
            NameValuePair.Create(URange.Range150, "260")
        }.AsIndexable();

        private static readonly IIndexable<NameValuePair> _iRanges = new[]
        {
            NameValuePair.Create(IRange.Range10Perc, "1A (max 2A rms)"),
            NameValuePair.Create(IRange.Range100Perc, "20A (max 32A rms)")
        }.AsIndexable();

        /// <summary>
        /// Keyed by plain integers in hertz rather than an enum, so the stored value is 50 or 60
        /// itself.
        /// </summary>
        private static IIndexable<NameValuePair> _gridFreq = new[]
        {
            NameValuePair.Create(50, "50 Hz"),
            NameValuePair.Create(60, "60 Hz")
        }.AsIndexable();

        private static readonly IIndexable<NameValuePair> _syncChan = new[]
        {
            NameValuePair.Create(FreqSyncChan.Current, "Current"),
            NameValuePair.Create(FreqSyncChan.Voltage, "Voltage")
        }.AsIndexable();

        private static readonly IIndexable<NameValuePair> _syncCalc = new[]
        {
            NameValuePair.Create(FreqCalcAlgo.Symmetrical, "Symmetrical (3-phase)"),
            NameValuePair.Create(FreqCalcAlgo.SinglePhase, "Single phase (L1)")
        }.AsIndexable();

        private static readonly IIndexable<NameValuePair> _vtUnit = new[]
        {
            NameValuePair.Create(UnitsConfig.None, "V"),
            NameValuePair.Create(UnitsConfig.Kilo, "kV")
        }.AsIndexable();

        private static readonly IIndexable<NameValuePair> _ctUnit = new[]
        {
            NameValuePair.Create(UnitsConfig.None, "A"),
            NameValuePair.Create(UnitsConfig.Kilo, "kA")
        }.AsIndexable();

        private static readonly IIndexable<NameValuePair> _wiring = new []
        {
            NameValuePair.Create(WiringConfig.ThreeWire,  "3W (L12, L23, L31)"),
            NameValuePair.Create(WiringConfig.FourWire, "4W (L1, L2, L3, N)")
        }.AsIndexable();

        private static readonly IIndexable<NameValuePair> _ctSecondary = new[]
        {
            NameValuePair.Create(CTSecondaryMode.Secondary1A, "1A"),
            NameValuePair.Create(CTSecondaryMode.Secondary5A, "5A")
        }.AsIndexable();

        private static readonly IIndexable<NameValuePair> _ipConfigs = new[]
        {
            NameValuePair.Create(DhcpType.StaticIP, "Static IP"),
            NameValuePair.Create(DhcpType.DHCP, "DHCP")
        }.AsIndexable();

        private static readonly IIndexable<NameValuePair> _ethMediums = new[]
        {
            NameValuePair.Create(MediumType.Copper, "Copper"),
            NameValuePair.Create(MediumType.FX, "Fiber optics")
        }.AsIndexable();

        private static readonly IIndexable<NameValuePair> _c37118CommTypes = new[]
        {
            NameValuePair.Create(C37118ConnType.Disabled, "Disabled"),
            NameValuePair.Create(C37118ConnType.TcpCfgTcpData, "TCP Config / TCP Data"),
            NameValuePair.Create(C37118ConnType.TcpCfgUdpData, "TCP Config / UDP Data"),
            NameValuePair.Create(C37118ConnType.UdpCfgUdpData, "UDP Config / UDP Data")
        }.AsIndexable();

        private static readonly IIndexable<NameValuePair> _wamLinkTypes = new[]
        {
            NameValuePair.Create(AlvedexLinkType.Gprs, "Mobile"),
            NameValuePair.Create(AlvedexLinkType.Ethernet, "Ethernet (TCP/IP)")
        }.AsIndexable();

        private static readonly IIndexable<NameValuePair> _mobileLinkTypes = new[]
        {
            NameValuePair.Create(MobileAccessTech.Auto, "Automatic"),
            NameValuePair.Create(MobileAccessTech.GSM_2G, "2G"),
            NameValuePair.Create(MobileAccessTech.UTRAN_3G, "3G"),
            NameValuePair.Create(MobileAccessTech.EUTRAN_4G, "4G")
        }.AsIndexable();

        /// <summary>
        /// 0 and 1 are the stored values for direct and inverted polarity.
        /// </summary>
        private static readonly IIndexable<NameValuePair> _invertChannels = new[]
        {
            NameValuePair.Create(0, "Direct"),
            NameValuePair.Create(1, "Inverted")
        }.AsIndexable();

        /// <summary>
        /// Values are zero-based channel indexes: 0 selects U1 and 3 selects U4; the current list
        /// below uses the same numbering for I1 to I4.
        /// </summary>
        private static readonly IIndexable<NameValuePair> _voltageRewiringChans = new[]
        {
            NameValuePair.Create(0, "U1"),
            NameValuePair.Create(1, "U2"),
            NameValuePair.Create(2, "U3"),
            NameValuePair.Create(3, "U4")
        }.AsIndexable();

        private static readonly IIndexable<NameValuePair> _currentRewiringChans = new[]
        {
            NameValuePair.Create(0, "I1"),
            NameValuePair.Create(1, "I2"),
            NameValuePair.Create(2, "I3"),
            NameValuePair.Create(3, "I4")
        }.AsIndexable();

        /// <summary>
        /// Static initialisers run in textual order when the type is first used; if InitFrameRates
        /// throws here, the type fails to initialise and every later use of the class throws
        /// TypeInitializationException.
        /// </summary>
        private static IIndexable<NameValuePair> _c37118FrameRates = InitFrameRates(50);

        /// <summary>
        /// Builds one entry per valid frame rate for the given grid frequency, fastest first,
        /// valued as a 16-bit integer and labelled with the rate and its frame period in
        /// milliseconds.
        /// </summary>
        private static IIndexable<NameValuePair> InitFrameRates(int gridFreq)
        {
            var fps = BaseFpsManager
                .GetByFrequency(gridFreq);
            var list = new List<NameValuePair>();
            // Descending order puts the highest rate at index 0 of the returned list.
            foreach (var validFps in fps.ValidFPSList.OrderByDescending(_ => _))
            {
                // The period is 1000 divided by the rate, formatted with at most two decimals: a
                // rate of 50 gives 50 frames/second (1/20ms), and a rate of 30 would give
                // 1/33.33ms.
                list.Add(new NameValuePair((Int16)validFps,
                    "{0} frames/second (1/{1:0.##}ms)".FormatWith(validFps, (1000.0/validFps))));
            }

            return list.AsIndexable();
        }

        public IIndexable<NameValuePair> GetC37118FrameRates()
        {
            return _c37118FrameRates;
        }

        /// <summary>
        /// Picks the default nominal voltage by range: Range1000 gives 1195, Range300 gives 400,
        /// and every other value, Range150 included, falls to the default branch and gives 110.
        /// </summary>
        public decimal GetDefaultUnom(WiringConfig wiring, URange range)
        {
            switch (range)
            {
                case URange.Range1000:
                    return 1195;
                case URange.Range300:
                    return 400;
                default:
                    return 110;
            }
        }

        /// <summary>
        /// Builds a new list on every call because the label for the PMU status signal option is
        /// supplied by the caller; the remotely controlled option comes first.
        /// </summary>
        public IIndexable<NameValuePair> GetDigitalConfig(string pmuControlledDesc)
        {
            return new[]
            {
                NameValuePair.Create(DigitalOutputAlarmConfig.AlvedexControlled, "PDC (controlled remotely by PDC)"),
                NameValuePair.Create(DigitalOutputAlarmConfig.PMUStatusSignal, pmuControlledDesc)
            }.AsIndexable();
        }
    }
}
