/*
 * Builds the settings object for the protection box (PBSettings) from repository data: enabled
 * non-virtual C37.118 link configs, power lines and online analysis rules. The session overload
 * first collects ports already taken on the supervisor side, then adds power lines and their
 * differential triggers, then one link per config with a command stream and an optional separate
 * data stream. Local ports come from GetUnusedLocalPort, which reads and grows one shared set, so
 * the order of configs decides which link gets which port. Last, absolute and relative analysis
 * rules are grouped into triggers, one threshold per rule.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Obtarel.Core;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Pmu.Remoting.CSockets;
using Obtarel.Extensions;
using Obtarel.Conversion;

namespace Obtarel.Pmu.Concentrator.CSockets
{
    public class PBSettingsFactory
    {
        /// <summary>
        /// Shared by all instances; every creation step logs what it finds and adds through it.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(PBSettingsFactory));
        /// <summary>
        /// Used only by the parameterless CreatePBSetting, which opens its own session from it.
        /// </summary>
        private IRepoFactory _repoFactory;
        /// <summary>
        /// Stream PMU ids that get an extra supervisor-side PDC link on each of their streams, at
        /// ports from GetDoublePdcLinkPort.
        /// </summary>
        private static readonly HashSet<int> _doublePdcLinks = new HashSet<int>() { 202, 203, 204, 205, 209 };

        public PBSettingsFactory(IRepoFactory repoFactory)
        {
            this._repoFactory = repoFactory;
        }

        /// <summary>
        /// Converts dotted address text to the UInt32 form used in every PBPortCfg and in the
        /// supervisor comparisons below. IPAddress.Parse throws FormatException when the text is
        /// not an address.
        /// </summary>
        public static UInt32 IpToUint32(string ip)
        {
            var addr = IPAddress.Parse(ip).GetAddressBytes();
            return LittleEndian.ToUInt32(addr, 0);
        }

        /// <summary>
        /// The session is disposed when the overload returns, so it lives only while the settings
        /// are being read.
        /// </summary>
        public PBSettings CreatePBSetting()
        {
            PBSettings settings = new PBSettings();
            using (var s = _repoFactory.OpenSession())
            {
                return CreatePBSetting(s);
            }
        }

        public PBSettings CreatePBSetting(IRepoSession s)
        {
            Log.Info("Creating PB settings");
            // Computed once: it is the address of every PDC link and is compared with each
            // config's endpoints to find ports the supervisor already uses.
            UInt32 supervisorIpUint32 = IpToUint32(Settings.Current.C37118.CoreSocketsSupervisorIp);
            var settings = new PBSettings();
            settings.Revision = 3;
            // All later steps work on this list, so virtual links get no power line, link or
            // trigger.
            var c37configs = s.GetRepo<IC37linkConfigRepo>().GetAllEnabledLinks().Where(c => !c.IsVirtual).ToList();
            var lines = s.GetRepo<IC37powerLineRepo>().FindAll().ToList();

            Log.Info("Found configs: ");
            foreach (var config in c37configs)
            {
                Log.Info(" - PMU#" + config.StreamPmuId + " @ " + config.DataIpAddress + ":" + config.DataPort);
            }

            Log.Info("Found lines: ");
            foreach (var line in lines)
            {
                Log.Info(" - " + line);
            }

            // Keys on cfg address, cfg port and stream PMU id; a later config with the same triple
            // is logged as a duplicate and skipped.
            var local_port_links = new HashSet<Tuple<string, int, int>>();
            // Seeded with cfg and data ports of every endpoint that is loopback or equals the
            // supervisor address, so GetUnusedLocalPort never hands them out again. Ports it
            // assigns are added as well.
            var super_master_used_ports = new HashSet<int>();
            foreach (var item in c37configs)
            {
                if (IsIpAddressLocal(item.CfgIpAddress) || supervisorIpUint32 == IpToUint32(item.CfgIpAddress))
                    super_master_used_ports.Add(item.CfgPort);
                if (IsIpAddressLocal(item.DataIpAddress) || supervisorIpUint32 == IpToUint32(item.DataIpAddress))
                    super_master_used_ports.Add(item.DataPort);
            }

            foreach (var line in lines)
            {
                Log4NetExt.Info(Log, "Now adding powerline ", line);

                // A line needs an enabled config for both its left and right PMU; otherwise it
                // gets neither a power line entry nor a differential trigger. This check also
                // guarantees the First lookups below find a config.
                bool has_configs_for_both_pmus = c37configs.Any(c => c.StreamPmuId == line.LeftPmuId) && c37configs.Any(c => c.StreamPmuId == line.RightPmuId);
                if (!has_configs_for_both_pmus)
                {
                    Log.Info("   - there are no enabled PMUs for this powerline, skipping");
                    continue;
                }

                settings.Powerlines.Add(new PBPowerLine() { Id = (uint)line.Id,
                        LeftPmuId = (uint)line.LeftPmuId,
                        RightPmuId = (uint)line.RightPmuId, NominalCurrent = (float)line.NominalCurrent.ToDoubleMultiplied() });
                if (line.IsDiffProtectionEnabled)
                {
                    // The differential threshold has fixed values (level 0.5, falling, no
                    // hysteresis, no delays) and reuses the line id as its id.
                    var threshold = new PBTriggerThreshold()
                    {
                        Id = (uint)line.Id,
                        TriggerLevel = 0.5f,
                        Direction = PBThresholdDirection.Fall,
                        ReleaseHysteresis = 0,
                        TriggerDelayMs = 0,
                        ReleaseDelayMs = 0
                    };
                    // Output A acts on the left PMU and output B on the right one; an output value
                    // outside 1..4 adds no action.
                    ApplyOutputAction(threshold, line.NativePmuAOutput, line.LeftPmuId);
                    ApplyOutputAction(threshold, line.NativePmuBOutput, line.RightPmuId);
                    // Both ends compare the positive-sequence current phasor, at the index
                    // GetPosSymIdx gives for Current (IposChannelIndex, or 9 when unset).
                    settings.DiffTriggers.Add(new PBDiffTriggerSettings()
                    {
                        Threshold = threshold,
                        PowerlineId = (uint)line.Id,
                        LeftPmu = new PBPmuTriggerSettings()
                        {
                            PmuId = (uint)line.LeftPmuId,
                            Def = new PBChannelDef()
                            {
                                ChannelType = PBChannelType.Phasor,
                                Quantity = PBQuantity.Current,
                                Vector = PBVector.Positive
                            },
                            ChannelIdx = (uint)GetPosSymIdx(c37configs.First(c => c.StreamPmuId == line.LeftPmuId), PBQuantity.Current)
                        },
                        RightPmu = new PBPmuTriggerSettings()
                        {
                            PmuId = (uint)line.RightPmuId,
                            Def = new PBChannelDef()
                            {
                                ChannelType = PBChannelType.Phasor,
                                Quantity = PBQuantity.Current,
                                Vector = PBVector.Positive
                            },
                            ChannelIdx = (uint)GetPosSymIdx(c37configs.First(c => c.StreamPmuId == line.RightPmuId), PBQuantity.Current)
                        },
                        Id = (uint)line.Id,
                        IdMin = (float)line.IdMin,
                        EndS1 = (float)line.EndSection1,
                        EndS2 = (float)line.EndSection2,
                        SlopeS2 = (float)line.SlopeSection2,
                        SlopeS3 = (float)line.SlopeSection3
                    });
                }
            }

            foreach (var config in c37configs)
            {
                Log4NetExt.Info(Log, "Now adding pmu ", config.StreamPmuId);
                var key = Tuple.Create(config.CfgIpAddress, config.CfgPort, config.StreamPmuId);
                if (local_port_links.Contains(key))
                {
                    Log.Error(String.Format("DUPLICATE C37.118 SETTINGS FOR LINK {0}, this connection will be skipped", config));
                    continue;
                }
                local_port_links.Add(key);
                // Looked up by AlvedexPmuId; without a measurement setup the nominal voltage
                // defaults to 230.
                var measurement_setup = s.GetRepo<IMeasurementSetupRepo>().GetLastMeasurementSetupForDevice(config.AlvedexPmuId);
                var link = new PBLinkSettings();
                link.ParentLinkConfig = config;
                link.SourceId = (uint)config.StreamPmuId;
                link.AlvedexId = (uint)config.AlvedexPmuId;
                // koristi se da se ne generise "null package" jednom kad se kreira konekcija!
                bool isDms = config.DeviceType == C37DeviceType.IED; // dms ie ied
                // IED links start with the low four output bits set (0xF) and expose
                // ControllableDigitalsMask; every other device type starts with sixteen bits set
                // and no controllable outputs.
                link.DefaultOutputState = (uint)(isDms ? 0xF : 0xFFFF);
                link.ControllableOutputs = (uint)(isDms ? config.ControllableDigitalsMask : 0);
                link.ReportingRate = (uint)config.Fps;
                link.NominalVoltage = measurement_setup == null ? 230 : (float)measurement_setup.ReferenceVoltage;
                link.MinPercentVoltageForAngleTriggering = 20; // %
                link.DeviceType = (PBDevType)config.DeviceType;
                link.InvertedCurrent = config.InvertCurrents;
                // Command port is allocated first. The data stream shares it unless cfg and data
                // endpoints differ in port, type or address; then a second port is taken. For
                // example AlvedexPmuId 42 gets 10042 for commands, and since 10042 is now used,
                // the data port becomes the first free port from 11000 upward.
                var cmdPort = GetUnusedLocalPort(config.AlvedexPmuId, super_master_used_ports);
                var dataPort = cmdPort;
                //Ne koristi se separatntna data konekcija onda kada su iste IP adrese i portovi i iste konekcije nad kojima se izvrsava komanda i dobavljaju podaci!
                if (config.CfgPort != config.DataPort || config.CfgType != config.DataType || config.CfgIpAddress != config.DataIpAddress)
                {
                    dataPort = GetUnusedLocalPort(config.AlvedexPmuId, super_master_used_ports);
                }

                var streamCmdCfg = new PBStreamSettings()
                {
                    StreamType = PBPmuStreamType.Cmd
                };
                // The PMU side points at the device's cfg endpoint; its type comes from
                // GetPmuLinkType.
                streamCmdCfg.PmuLink = new PBPortCfg()
                {
                    IpAddress = IpToUint32(config.CfgIpAddress), Port = (uint)config.CfgPort, 
                    Type = GetPmuLinkType(config, config.CfgType)
                };

                // The supervisor side uses the supervisor address and the allocated cmdPort.
                streamCmdCfg.PdcLink.Add(new PBPortCfg()
                {
                    IpAddress = supervisorIpUint32, Port = (uint)cmdPort,
                    Type = GetPdcLinkType(config, config.CfgType)
                });
                
                // Added only when MagicConstants.Hardkodirano returns true for that text and the
                // stream PMU id is in _doublePdcLinks; e.g. id 202 gets port 30202. This port is
                // not put into super_master_used_ports.
                if (MagicConstants.Hardkodirano("dupli pdc linkovi / rasterecenje") && ShouldCreateDoublePdcLinks(config.StreamPmuId))
                {
                    PBPortCfg doublepdc = new PBPortCfg()
                    {
                        IpAddress = supervisorIpUint32,
                        Port = GetDoublePdcLinkPort(config.StreamPmuId),
                        Type = GetPdcLinkType(config, config.CfgType)
                    };
                    streamCmdCfg.PdcLink.Add(doublepdc);
                    
                    Log.Info($"Dupli PDC link dodan za PMU {config.StreamPmuId} CFG port na portu {doublepdc.Port}");
                }
                
                

                link.Streams.Add(streamCmdCfg); // cmd stream - used also for communication


                // Same condition as for the second port above, so a data stream exists exactly
                // when dataPort was allocated separately.
                if (config.CfgPort != config.DataPort || config.CfgType != config.DataType || config.CfgIpAddress != config.DataIpAddress)
                {
                    var streamData = new PBStreamSettings()
                    {
                        StreamType = PBPmuStreamType.Data
                    };
                    
                    streamData.PmuLink = new PBPortCfg()
                    {
                        IpAddress = IpToUint32(config.DataIpAddress), Port = (uint)config.DataPort,
                        Type = GetPmuLinkType(config, config.DataType)
                    };

                    streamData.PdcLink.Add(new PBPortCfg()
                    {
                        IpAddress = supervisorIpUint32, Port = (uint)dataPort,
                        Type = GetPdcLinkType(config, config.DataType)
                    });
                    
                    // The data stream's extra port is 5000 above the command one, e.g. id 202 gets
                    // 35202.
                    if (MagicConstants.Hardkodirano("dupli pdc linkovi / rasterecenje") && ShouldCreateDoublePdcLinks(config.StreamPmuId))
                    {
                        PBPortCfg doublepdc = new PBPortCfg()
                        {
                            IpAddress = supervisorIpUint32,
                            Port = GetDoublePdcLinkPort(config.StreamPmuId) + 5000,
                            Type = GetPdcLinkType(config, config.CfgType)
                        };
                        streamData.PdcLink.Add(doublepdc);
                        Log.Info($"Dupli PDC link dodan za PMU {config.StreamPmuId} DATA port na portu {doublepdc.Port}");
                    }
                    
                    link.Streams.Add(streamData);
                }



                settings.Links.Add(link);
                Log4NetExt.Info(Log, "C37 link added: ", link);
            }

            // Each device id once, so the rule repository is queried for the set of devices.
            var deviceIds = c37configs.Select(c => c.AlvedexPmuId).Distinct().ToList();

            // ToDictionary throws ArgumentException if two enabled links share a AlvedexPmuId, and
            // lxrMap throws likewise for two lines with the same ordered end pair.
            var cfgMap = c37configs.ToDictionary(c => c.AlvedexPmuId);
            var lxrMap = lines.ToDictionary(c => Tuple.Create(c.LeftPmuId, c.RightPmuId));
            settings.Links.ToDictionary(l => l.AlvedexId);
            // Rules whose native type converts to 0 are dropped.
            var allrules = s.GetRepo<IAnalysisRuleRepo>().GetRepoForDevices(deviceIds).FindAllOnlineRules().Where(r => (uint)r.NativeAnalysisRuleType != 0).ToList();
            // Absolute rules are every native type except VoltagePhAngle and CurrentPhAngle; those
            // two phase-angle types form the relative rules.
            var absrules = allrules.Where(r => IsNativeRuleAbs(r.NativeAnalysisRuleType)).ToList();
            var relrules = allrules.Where(r => !IsNativeRuleAbs(r.NativeAnalysisRuleType)).ToList();
            // One absolute trigger per (PMU, quantity, phasor quantity, vector) group; each rule
            // in the group becomes one of its thresholds.
            foreach (var item in absrules.GroupBy(GetRuleInfo))
            {
                var key = item.Key;
                // key.PmuId comes from the rule's LeftValue.PmuId and is looked up as an
                // AlvedexPmuId; a rule for a device without an enabled link throws
                // KeyNotFoundException.
                var cfg = cfgMap[key.PmuId];
                var trigger = new PBAbsTriggerSettings();
                trigger.PmuData = new PBPmuTriggerSettings()
                {
                    PmuId = (uint)cfg.StreamPmuId,
                    Def = new PBChannelDef() { ChannelType = PBChannelType.Phasor, Quantity = key.Quantity, Vector = key.Vector },
                    PhasorQuantity = key.PhasorQuantity,
                    ChannelIdx = (uint)GetPosSymIdx(cfg, key.Quantity)
                };

                foreach (var grouprule in item)
                {
                    // Overwritten on each rule, so the trigger keeps the LeftValue id of the last
                    // rule in the group.
                    trigger.Id = (uint)grouprule.LeftValue.Id;
                    var threshold = new PBTriggerThreshold()
                    {
                        Id = (uint)grouprule.Id,
                        TriggerLevel = (float)(grouprule.ExpectedValue),
                        Direction = GetPBDirection(grouprule.Direction),
                        ReleaseHysteresis = (float)grouprule.ValueHysteresis,
                        TriggerDelayMs = (uint)Math.Round(grouprule.TriggerStartDelay * 1000d),
                        ReleaseDelayMs = (uint)Math.Round(grouprule.TimeHysteresis * 1000d)
                    };
                    ApplyOutputAction(threshold, grouprule.NativePmuAOutput, cfg.StreamPmuId);
                    trigger.Thresholds.Add(threshold);
                }

                settings.AbsTriggers.Add(trigger);
            }

            foreach (var item in relrules.GroupBy(GetRelRuleInfo))
            {
                var key = item.Key;
                // Looked up by the ordered (left, right) pair, so a rule must name its PMUs in the
                // same order as a power line's left and right ends or this throws
                // KeyNotFoundException.
                var lxr = lxrMap[Tuple.Create(key.LeftPmuId, key.RightPmuId)];
                var cfgLeft = cfgMap[lxr.LeftPmuId];
                var cfgRight = cfgMap[lxr.RightPmuId];
                var trigger = new PBRelTriggerSettings()
                {
                    LeftPmu = new PBPmuTriggerSettings()
                    {
                        PmuId = (uint)cfgLeft.StreamPmuId,
                        Def = new PBChannelDef() { ChannelType = PBChannelType.Phasor, Quantity = key.Quantity, Vector = key.Vector },
                        PhasorQuantity = key.PhasorQuantity,
                        ChannelIdx = (uint)GetPosSymIdx(cfgLeft, key.Quantity)
                    },
                    RightPmu = new PBPmuTriggerSettings()
                    {
                        PmuId = (uint)cfgRight.StreamPmuId,
                        Def = new PBChannelDef() { ChannelType = PBChannelType.Phasor, Quantity = key.Quantity, Vector = key.Vector },
                        PhasorQuantity = key.PhasorQuantity,
                        ChannelIdx = (uint)GetPosSymIdx(cfgRight, key.Quantity)
                    },
                };
                foreach (var grouprule in item)
                {
                    // Combines both value ids into one, e.g. left 3 and right 7 give 3 * 65535 + 7
                    // = 196612. Like the absolute case, the last rule in the group sets it.
                    trigger.Id = (uint)grouprule.LeftValue.Id * ushort.MaxValue + (uint)grouprule.RightValue.Id;
                    var threshold = new PBTriggerThreshold()
                    {
                        Id = (uint)grouprule.Id,
                        TriggerLevel = (float)(grouprule.ExpectedValue),
                        Direction = GetPBDirection(grouprule.Direction),
                        ReleaseHysteresis = HysteresisAngleToPercent(grouprule),
                        TriggerDelayMs = (uint)Math.Round(grouprule.TriggerStartDelay * 1000d),
                        ReleaseDelayMs = (uint)Math.Round(grouprule.TimeHysteresis * 1000d)
                    };
                    // Output A acts on the left PMU and output B on the right PMU, as for
                    // differential triggers.
                    ApplyOutputAction(threshold, grouprule.NativePmuAOutput, cfgLeft.StreamPmuId);
                    ApplyOutputAction(threshold, grouprule.NativePmuBOutput, cfgRight.StreamPmuId);
                    trigger.Thresholds.Add(threshold);
                }
                settings.RelTriggers.Add(trigger);
            }
            return settings;
        }

        /// <summary>
        /// Membership in _doublePdcLinks only.
        /// </summary>
        private static bool ShouldCreateDoublePdcLinks(int pmuId)
        {
            return _doublePdcLinks.Contains(pmuId);
        }

        /// <summary>
        /// Ids above 4999 are refused so primary ports stay in 30000..34999 and the +5000 data
        /// ports in 35000..39999, keeping the two ranges apart.
        /// </summary>
        private static UInt32 GetDoublePdcLinkPort(int pmuId)
        {
            if (pmuId > 4999)
            {
                throw new InvalidOperationException($"Cannot create secondary PDC port for {pmuId}");
            }

            return (UInt32)(30000 + pmuId);
        }

        /// <summary>
        /// Maps a single output number to a one-bit mask, e.g. 3 gives 1 &lt;&lt; 2 = 4, and adds a
        /// reset action for that output on the given PMU.
        /// </summary>
        private void ApplyOutputAction(PBTriggerThreshold threshold, int outputFlags, int pmuId)
        {
            if (outputFlags < 1 || outputFlags > 4)
                return;
            int outIdx = 1 << (outputFlags-1); // outputFlags [1,2,3,4] -> outIdx [1,2,4,8]
            PBTriggerAction action = new PBTriggerAction { PmuId = (uint)pmuId, OutputsReset = (uint)outIdx };
            threshold.ActionWhenTriggered.Add(action);
        }

        /// <summary>
        /// Hysteresis as percent of the threshold, e.g. expected 30 and hysteresis 3 give 10.
        /// Either value near zero returns 0, which also avoids dividing by zero.
        /// </summary>
        private float HysteresisAngleToPercent(AnalysisRule r)
        {
            var t = r.ExpectedValue;
            var h = r.ValueHysteresis;
            // 0/0 unknown hysteresis case
            if (t.IsAlmostEqualTo(0.0) || h.IsAlmostEqualTo(0.0))
                return 0f;
            return (float)(h / t * 100);
        }

        /// <summary>
        /// Only HigherThan rises; every other direction is treated as falling.
        /// </summary>
        private PBThresholdDirection GetPBDirection(ThresholdDirection direction)
        {
            if (direction == ThresholdDirection.HigherThan)
                return PBThresholdDirection.Rise;
            else
                return PBThresholdDirection.Fall;
        }

        /// <summary>
        /// Grouping key for absolute rules. Equals and GetHashCode use the same four fields, so
        /// rules agreeing on all four land in one trigger.
        /// </summary>
        private struct RuleInfo : IEquatable<RuleInfo>
        {
            public int PmuId;
            public PBQuantity Quantity;
            public PBPhasorQuantity PhasorQuantity;
            public PBVector Vector;

            public override bool Equals(object obj)
            {
                // An object that is not a RuleInfo, or null, returns false.
                return obj is RuleInfo && Equals((RuleInfo)obj);
            }

            public override int GetHashCode()
            {
                // Folds the four fields with multiplier 17 so equal keys always hash alike.
                return (((PmuId * 17 + (int)Quantity)*17 + (int)PhasorQuantity)*17 + (int)Vector);
            }

            public bool Equals(RuleInfo other)
            {
                return PmuId == other.PmuId
                    && Quantity == other.Quantity
                    && PhasorQuantity == other.PhasorQuantity
                    && Vector == other.Vector;
            }
        }

        /// <summary>
        /// The `as` cast yields null when LeftValue is not a SimpleValueDefinition, and reading
        /// VectorType from it then throws NullReferenceException.
        /// </summary>
        private RuleInfo GetRuleInfo(AnalysisRule r)
        {
            return new RuleInfo()
            {
                PmuId = r.LeftValue.PmuId,
                Quantity = GetPbQuantityFromNativeType(r.NativeAnalysisRuleType),
                PhasorQuantity = GetPbPhasorQuantityFromNativeType(r.NativeAnalysisRuleType),
                Vector = GetPbVectorFromVect((r.LeftValue as SimpleValueDefinition).VectorType)
            };
        }

        /// <summary>
        /// Only Total maps to Total; every other vector type is sent as Positive.
        /// </summary>
        private PBVector GetPbVectorFromVect(AnalysisVectorType vectorType)
        {
            if (vectorType == AnalysisVectorType.Total)
                return PBVector.Total;
            return PBVector.Positive;
        }

        /// <summary>
        /// Grouping key for relative rules; the PMU pair is ordered, so (A, B) and (B, A) form
        /// separate groups.
        /// </summary>
        private struct RelRuleInfo : IEquatable<RelRuleInfo>
        {
            public int LeftPmuId;
            public int RightPmuId;
            public PBQuantity Quantity;
            public PBPhasorQuantity PhasorQuantity;
            public PBVector Vector;

            public override bool Equals(object obj)
            {
                return obj is RelRuleInfo && Equals((RelRuleInfo)obj);
            }

            public override int GetHashCode()
            {
                return (((LeftPmuId*17 + RightPmuId)*17 + (int)Quantity) * 17 + (int)PhasorQuantity) * 17 + (int)Vector;
            }

            public bool Equals(RelRuleInfo other)
            {
                return LeftPmuId == other.LeftPmuId
                    && RightPmuId == other.RightPmuId
                    && Quantity == other.Quantity
                    && PhasorQuantity == other.PhasorQuantity
                    && Vector == other.Vector;
            }
        }

        /// <summary>
        /// Vector is always Positive for relative rules, whatever the rule's own value definitions
        /// say.
        /// </summary>
        private RelRuleInfo GetRelRuleInfo(AnalysisRule r)
        {
            return new RelRuleInfo()
            {
                LeftPmuId = r.LeftValue.PmuId,
                RightPmuId = r.RightValue.PmuId,
                Quantity = GetPbQuantityFromNativeType(r.NativeAnalysisRuleType),
                PhasorQuantity = GetPbPhasorQuantityFromNativeType(r.NativeAnalysisRuleType),
                Vector = PBVector.Positive
            };
        }

        /// <summary>
        /// Voltage uses UposChannelIndex, default 6; every other quantity, including frequency,
        /// ROCoF and phase angle, uses IposChannelIndex, default 9.
        /// </summary>
        private int GetPosSymIdx(C37linkConfig cfg, PBQuantity qty)
        {
            return qty == PBQuantity.Voltage ? (cfg.UposChannelIndex ?? 6) : (cfg.IposChannelIndex ?? 9);
        }

        /// <summary>
        /// Decides the absolute/relative split used when rules are partitioned.
        /// </summary>
        private bool IsNativeRuleAbs(NativeAnalysisRuleType type)
        {
            return (GetPbPhasorQuantityFromNativeType(type) == PBPhasorQuantity.ABS);
        }

        /// <summary>
        /// Only the two phase-angle types map to PHASE; everything else, including unknown types,
        /// is ABS.
        /// </summary>
        private PBPhasorQuantity GetPbPhasorQuantityFromNativeType(NativeAnalysisRuleType type)
        {
            switch (type)
            {
                case NativeAnalysisRuleType.VoltagePhAngle:
                case NativeAnalysisRuleType.CurrentPhAngle:
                    return PBPhasorQuantity.PHASE;
                default:
                    return PBPhasorQuantity.ABS;
            }
        }

        /// <summary>
        /// CurrentPhAngle maps to Current but VoltagePhAngle to PhAngle; any type not listed falls
        /// back to Voltage.
        /// </summary>
        private PBQuantity GetPbQuantityFromNativeType(NativeAnalysisRuleType type)
        {
            switch (type)
            {
                case NativeAnalysisRuleType.CurrentAbs:
                case NativeAnalysisRuleType.CurrentPhAngle:
                    return PBQuantity.Current;
                case NativeAnalysisRuleType.FrequencyAbs:
                    return PBQuantity.Frequency;
                case NativeAnalysisRuleType.RocofAbs:
                    return PBQuantity.ROCoF;
                case NativeAnalysisRuleType.VoltagePhAngle:
                    return PBQuantity.PhAngle;
                default:
                    return PBQuantity.Voltage;
            }
        }

        int GetUnusedLocalPort(int pmuId, HashSet<int> used_local_ports)
        {
            int suggested_port;
            // The preferred port is the device id plus 10000, e.g. AlvedexPmuId 42 gives port
            // 10042. It is used only when the id is below 40000, which keeps the result under
            // 50000, and when no earlier link or local endpoint already took it.
            if (pmuId < (50000 - 10000) && !used_local_ports.Contains(pmuId + 10000))
            {
                suggested_port = pmuId + 10000;
                used_local_ports.Add(suggested_port);
                return suggested_port;
            }
            // Fallback: the lowest port from 11000 upward not yet in the set. This range overlaps
            // the preferred band, so taking it can push a later device off its own id + 10000 port
            // as well. The chosen port is recorded so the next call skips it.
            suggested_port = Enumerable.Range(10000 + 1000, 65535).Where(p => !used_local_ports.Contains(p)).FirstOrDefault(); // first unused local port (11000+)
            used_local_ports.Add(suggested_port);
            return suggested_port;
        }

        /// <summary>
        /// Matches only these two literal loopback strings; other spellings such as "localhost" are
        /// not treated as local.
        /// </summary>
        bool IsIpAddressLocal(string ipaddr)
        {
            return ipaddr == "127.0.0.1" || ipaddr == "::1";
        }

        /// <summary>
        /// PMU devices always get a ring buffer, whatever their port type; other devices get UDP or
        /// TCP from the given port type.
        /// </summary>
        PBCommPortType GetPmuLinkType(C37linkConfig cfg, C37PortType cfgType)
        {
            if (cfg.DeviceType == C37DeviceType.PMU)
                return PBCommPortType.RingBuffer;
            else if (cfgType == C37PortType.Udp)
                return PBCommPortType.Udp;
            else
                return PBCommPortType.Tcp;
        }

        PBCommPortType GetPdcLinkType(C37linkConfig cfg, C37PortType cfgType)
        {
            // The concentrator dials the relay's supervisor side of each stream over the stream's
            // own transport.
            return cfgType == C37PortType.Udp ? PBCommPortType.UdpClient : PBCommPortType.TcpClient;
        }
    }
}
