/*
 * Parses the binary harmonic-list reply, which starts with the bytes EF BE, into a
 * HarmListResponse holding one Aggregate per phase, harmonic and quantity. It checks the device
 * id, the counter (extended mode only) and the timestamp, then parses a phasor setup for eight
 * phasors whose conversion factors scale the raw readings. After that it walks fixed 24-byte
 * blocks, four phases of min, avg and max as little-endian u16: first DC voltage and DC current as
 * harmonic 0, then voltage and current for harmonics 1 to 39, or 1 to 40 in extended mode. A
 * measurement group, when the provider gives one, remaps phases and scales values.
 */
using System;
using Obtarel.Pmu.Concentrator.Harmonics.Messages;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Pmu.Messages;
using Obtarel.Parsing;
using Obtarel.Pmu.Parsing;
using Obtarel.Pmu.Entities;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Pmu.Parsing.ObtarelPacketStructs;

namespace Obtarel.Pmu.Concentrator.Harmonics.Parsers
{
    public class HarmListResponseParser : BinaryCookieParserBase<HarmListResponse>
    {
        private readonly PmuLog Log;

        private readonly int _pmuId;

        private readonly byte[] _cookie = { 0xEF, 0xBE };
        private readonly IPmuContext _ctx;
        private readonly MeasurementGroupProvider _measGroupProvider;

        public override Byte[] CookieBytes
        {
            get { return _cookie; }
        }

        public override Int32 Length
        {
            get
            {
                if (_ctx.Capabilities.SupportsExtendedHarmonicAggregates)
                {
                    // The extended frame is 52 bytes longer: one more voltage/current harmonic
                    // pair (2 x 24 bytes) plus the 4-byte counter.
                    return 1994; 
                }
                else
                {
                    return 1942;
                }
            }
        }

        public HarmListResponseParser(IPmuContext ctx, MeasurementGroupProvider measGroupProvider)
            : base(Endian.Little)
        {
            this._ctx = ctx;
            this._pmuId = ctx.PmuId;
            this._measGroupProvider = measGroupProvider;
            Log = ctx.CreateLogger(typeof(HarmListResponseParser));
        }

        public override IParserResult<HarmListResponse> ParseActualData(IIndexable<byte> source)
        {
            var supportsExtendedHarmonicAggregates = _ctx.Capabilities.SupportsExtendedHarmonicAggregates;
            // Starts at 2 to skip the two cookie bytes.
            var offset = 2;

            var deviceId = Endian.ToUInt16(source, offset); offset += 2;
            
            // A reply for another device id is rejected as Corrupted, so it never reaches this
            // PMU's data.
            if (deviceId != _pmuId)
            {
                var reason = "Invalid PMU ID received (expected {0}, got {1})".FormatWith(_pmuId, deviceId);
                Log.Error(reason);
                return new ParserResult<HarmListResponse>(ParserResultType.Corrupted, reason);
            }

            uint counter = 0;
            if (supportsExtendedHarmonicAggregates)
            {
                // The counter exists only in the extended frame, and a zero counter is rejected.
                counter = Endian.ToUInt32(source, offset); offset += 4;
                if (counter == 0)
                {
                    var reason = "Invalid counter received ({0})".FormatWith(counter);
                    Log.Error(reason);
                    return new ParserResult<HarmListResponse>(ParserResultType.Corrupted, reason);
                }
            }

            var unixTimeStamp = Endian.ToUInt32(source, offset); offset += 4;
            var time = new UnixTimeTag(unixTimeStamp).ToDateTime(DateTimeKind.Utc);


            // While this flag is on, timestamps from devices 85, 22 and 101 whose year is more
            // than 18 years behind the current one are moved forward by the fixed
            // EVBELOR_DATE_DIFF span before the 2014 check.
            if (MagicConstants.Hardkodirano("GARMIN_GPS_FIX"))
            {
                if (deviceId == 85 || deviceId == 22 || deviceId == 101)
                {
                    if (time.Date.Year < TimeProvider.UtcNow.Year - 18)
                    {
                        time += DataFrameCollectionParser.EVBELOR_DATE_DIFF;
                    }
                }
            }

            bool isTimeInvalid = time < new DateTime(2014, 1, 1);
            // In legacy mode a pre-2014 time fails the whole frame; in extended mode the frame is
            // still returned, with InvalidData set and no harmonics.
            if (isTimeInvalid && !supportsExtendedHarmonicAggregates)
            {
                var reason = "Invalid timestamp received ({0})".FormatWith(time);
                Log.Error(reason);
                return new ParserResult<HarmListResponse>(ParserResultType.Corrupted, reason);
            }


            // The setup parser is built with eight phasors and this PMU's id, and it reads from a
            // view of the source that starts at the current offset.
            var phasorSetupParser =
                new ObtarelPacketPhasorSetupV2Parser(new ObtarelPacketHeader
                {
                    NumberOfPhasors = 8,
                    DeviceId = (ushort)_pmuId
                });
            
            var setupRes = phasorSetupParser.Parse(source.Offset(offset));

            if (setupRes.Type != ParserResultType.Success)
            {
                // A failed setup parse gives its own result type and reason, and no message is
                // built.
                return ParserResult.FromOther<HarmListResponse, IPhasorSetup>(setupRes);
            }

            var setup = setupRes.Value;

            // The device id is the one already checked against _pmuId, and the counter stays 0 in
            // legacy mode.
            var message = new HarmListResponse(deviceId, time.Ticks, counter);

            if (!isTimeInvalid)
            {
                MeasurementGroup group = null;
                if (_measGroupProvider != null)
                {
                    // The group is looked up for this PMU at the reply's time; with no provider,
                    // readings keep their raw phase numbers and are not scaled.
                    group = _measGroupProvider(_pmuId, time.Ticks);
                }

                // NextOffset is relative to the sub-view that started at offset, so it is added to
                // offset, not assigned to it.
                offset += setupRes.NextOffset; //skip pmu setup

                // These four bytes are skipped without being read.
                offset += 4; //skip counter/longtime?

                var extraHarmonicReadings = 39;

                if (_ctx.Capabilities.SupportsExtendedHarmonicAggregates)
                {
                    extraHarmonicReadings++;
                }


                // Call order follows the wire layout: DC voltage, DC current, then voltage and
                // current for each harmonic in turn; each call returns the offset moved 24 bytes
                // on.
                offset = Parse4PhaseAgreggates(group, source, offset, time, message, 0, setup.VoltageSetup, QuantityType.DcVoltage);
                offset = Parse4PhaseAgreggates(group, source, offset, time, message, 0, setup.CurrentSetup, QuantityType.DcCurrent);

                for (byte i = 0; i < extraHarmonicReadings; i++)
                {
                    offset = Parse4PhaseAgreggates(group, source, offset, time, message, (byte) (i + 1), setup.VoltageSetup, QuantityType.Voltage);
                    offset = Parse4PhaseAgreggates(group, source, offset, time, message, (byte) (i + 1), setup.CurrentSetup, QuantityType.Current);
                }
            }

            message.InvalidData = isTimeInvalid;
            // The fixed Length is returned as consumed, not the offset reached by parsing.
            return ParserResult.Success(message, Length);
        }

        private Int32 Parse4PhaseAgreggates(MeasurementGroup group, IIndexable<Byte> source, Int32 offset, DateTime timestamp, HarmListResponse result, Byte harmNo, QuantityConfiguration config, QuantityType quantity)
        {
            // Reads the four phase slots in wire order and always advances 6 bytes per slot,
            // whether the slot is valid or not.
            for (int i = 1; i <= 4; i++)
            {

                float min = 0;
                float avg = 0;
                float max = 0;

                // Only the first word is checked: 0xFFFF there marks the whole triple invalid, so
                // min, avg and max stay 0 but an aggregate is still made.
                if (!AreValuesInvalid(source, offset))
                {
                    min  = ParseValueFromU16(config, source, offset);  offset += 2;
                    avg = ParseValueFromU16(config, source, offset);   offset += 2;
                    max = ParseValueFromU16(config, source, offset);   offset += 2;
                }
                else
                {
                    offset += 6;
                }

                var sourcePhase = i;
                // The fourth wire slot is reported as phase 0.
                if (sourcePhase == 4) sourcePhase = 0;
                
                if (group != null)
                {
                    // Each rewiring rule makes one aggregate at its target phase, so a phase with
                    // no rules is dropped and a phase with several rules is duplicated.
                    foreach (var rule in group.GetRewiringRulesFor(quantity, sourcePhase))
                    {
                        var targetPhase = rule.ToPhase;

                        var factor = group.GetNormalizedFactor(quantity, targetPhase);
                        var scale = 1.0f;
                        if (factor.Scale.HasValue)
                        {
                            // Only the magnitude of the scale is used; a scale of -2 doubles the
                            // values and keeps their sign.
                            scale = Math.Abs(factor.Scale.Value);
                        }

                        var agg = new Aggregate
                                      {
                                          DeviceId = _pmuId,
                                          Timestamp = timestamp.Ticks,
                                          HarmNo = harmNo,
                                          PhaseNo = targetPhase,
                                          Quantity = quantity,
                                          Min = min * scale,
                                          Avg = avg * scale,
                                          Max = max * scale,
                                      };

                        result.Harmonics.Add(agg);
                    }
                }
                else
                {
                    // With no group, values are kept unscaled at the wire's phase number.
                    var agg = new Aggregate
                                  {
                                      DeviceId = _pmuId,
                                      Timestamp = timestamp.Ticks,
                                      HarmNo = harmNo,
                                      PhaseNo = (byte) sourcePhase,
                                      Quantity = quantity,
                                      Min = min,
                                      Avg = avg,
                                      Max = max,
                                  };

                    result.Harmonics.Add(agg);
                }
            }
            return offset;
        }

        private Boolean AreValuesInvalid(IIndexable<Byte> source, Int32 offset)
        {
            var val = Endian.ToUInt16(source, offset);
            // 0xFFFF is the word the device sends for a reading with no value.
            return val == 0xFFFF;
        }

        private Single ParseValueFromU16(QuantityConfiguration cfg, IIndexable<Byte> source, Int32 offset)
        {
            var val = Endian.ToUInt16(source, offset);
            // Raw word times the setup's conversion factor; e.g. 1000 with a factor of 0.01 gives
            // 10.0.
            return (Single)(val * cfg.ConversionFactor);
        }

    }
}
