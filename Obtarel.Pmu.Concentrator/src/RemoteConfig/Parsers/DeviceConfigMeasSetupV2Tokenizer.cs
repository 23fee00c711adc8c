/*
 * Converts measurement setup under message code 10 between DeviceConfig.Meas and tokens. The first
 * 15 tokens match the code 5 layout; a channel rewiring map follows as a count and one two-digit
 * hex byte per channel. The writer always sends eight map entries, substituting eight "00" entries
 * when DeviceRewiring is null or not eight long. The parser accepts 0 to 16 entries and leaves
 * DeviceRewiring null when the count is 0. Bad tokens raise ArgumentOutOfRangeException from
 * CfgParserHelper, and item.Meas is replaced only once every token has been read.
 */
using log4net;
using System;
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Remoting.DTOs;

namespace Obtarel.Pmu.Concentrator.RemoteConfig.Parsers
{
    // IConfigTokenizer stuff ------------------------
    class DeviceConfigMeasSetupV2Tokenizer : IConfigTokenizer
    {
        public int Code { get { return 10; } }
        public Type ResultType
        {
            get { return typeof(MeasConfig); }
        }

        public IEnumerable<string> GetTokens(DeviceConfig cfg)
        {
            var item = cfg.Meas; // Reference to the configuration item we will operate on.

            // Measurement settings.
            yield return ((int)item.URange).ToString();
            // Scaled by ten to keep one decimal digit, for example 230.5 becomes 2305, written
            // "0901".
            yield return ((int)(item.UNominal * 10).LimitTo(1, 17000)).ToString("X4");
            yield return item.VTenabled ? "1" : "0";

            yield return ((int)item.VTunits).ToString(); // Voltage  transformer config unit  0: Volt 1:kV
            yield return ((int)(item.VTprimary * 10).LimitTo(1, 9999)).ToString("X4"); // Voltage transformer config rated value*10
            yield return ((int)(item.VTsecondary * 10).LimitTo(1, 1500)).ToString("X4"); // Voltage transformer config value*10

            yield return ((int)item.IRange).ToString();

            yield return ((int)item.CTunits).ToString(); // Current path transformer unit 0: A 1:kA
            yield return (item.CTsplitCore) ? "1" : "0"; // Current transformer construction.
            yield return (item.CTprimary).LimitTo(1, 9999).ToString("X4"); // Current transformer config rated value
            yield return (item.CTsecondary == CTSecondaryMode.C5A) ? "1" : "5"; // Current transformer secondary current selection  0:1A 1:5A


            yield return ((int)item.UWiring).ToString(); // Main voltage channel relay wiring diagram.

            yield return ((int)item.FreqSyncChan).ToString();
            // 60 Hz is written as "1", 50 Hz as "0", and anything else as "2".
            yield return (item.FreqGrid == 60) ? "1" : (item.FreqGrid == 50) ? "0" : "2";
            yield return ((int)item.FreqCalcAlgo).ToString();

            // User calculated channel configs.
            if (item.DeviceRewiring == null || item.DeviceRewiring.Length != 8)
            {
                // Writes "08"; the count sent is always eight, because only an eight-entry map is
                // passed through as is.
                yield return (8).ToString("X2");
                for (var i = 0; i < 8; i++)
                {
                    yield return "00";
                }
            }
            else
            {
                yield return item.DeviceRewiring.Length.ToString("X2");
                foreach (var chan in item.DeviceRewiring)
                {
                    // Each channel is written as two hex digits, for example 12 becomes "0C".
                    yield return chan.ToString("X2");
                }

            }

        }

        public IParserResult ParseTokens(DeviceConfig item, IIndexable<string> tokens)
        {
            // reads advances once per token, so it ends at 16 plus the channel count, for example
            // 24 for eight channels.
            var reads = 0;

            var urange = CfgParserHelper.ParseIntToEnum<URange>(tokens[reads++], "urange");
            var unom = CfgParserHelper.ParseHexInt32(tokens[reads++], 1, 17000, "unom")/10m; // in Volts for the frontend (V equivalent value on the PMU).
            var vten = tokens[reads++] == "1";
            var vtu = CfgParserHelper.ParseIntToEnum<UnitsConfig>(tokens[reads++], "vtunit");
            var vtprim = (decimal)CfgParserHelper.ParseHexInt32(tokens[reads++], 1, 9999, "vtprim") / 10m;
            var vtsec = (decimal)CfgParserHelper.ParseHexInt32(tokens[reads++], 1, 1500, "vtseco") / 10m;
            // Only "1" selects _5A; every other token gives _3A.
            var irange = tokens[reads++] == "1" ? IRange._5A : IRange._3A;
            var ctu = CfgParserHelper.ParseIntToEnum<UnitsConfig>(tokens[reads++], "vtunit");
            var ctc = tokens[reads++] == "1";
            var ctprim = CfgParserHelper.ParseHexInt32(tokens[reads++], 1, 9999, "ctprim");
            var ctv = tokens[reads++] == "1" ? CTSecondaryMode.C5A : CTSecondaryMode.C1A;
            var wiring = CfgParserHelper.ParseIntToEnum<WiringConfig>(tokens[reads++], "meas_type");
            var syncChan = CfgParserHelper.ParseIntToEnum<FreqSyncChan>(tokens[reads++], "sync_chan");
            // Any token other than "1" maps to 50 Hz.
            var freqGrid = tokens[reads++] == "1" ? 60 : 50;
            var freqCalcAlgId = CfgParserHelper.ParseIntToEnum<FreqCalcAlgo>(tokens[reads++], "freq_calc");

            // Channels.
            byte[] chanMap = null;
            // The count is parsed as decimal in 0..16, so the writer's "08" reads as 8.
            var chanCount = CfgParserHelper.ParseInt32(tokens[reads++], 0, 16, "rewiring");
            if (chanCount > 0)
            {
                chanMap = new byte[chanCount];
                for (var i = 0; i < chanCount; i++)
                {
                    // Each entry must be hex 00..FF, so the cast to byte cannot lose bits.
                    var chan = CfgParserHelper.ParseHexInt32(tokens[reads++], 0, 255, "rewiring_channel");
                    chanMap[i] = (byte)chan;
                }
            }

            var result = new MeasConfig
            {
                URange = urange,
                UNominal = unom,
                VTenabled = vten,
                VTunits = vtu,
                VTprimary = vtprim,
                VTsecondary = vtsec,

                IRange = irange,
                CTunits = ctu,
                CTsplitCore = ctc,
                CTprimary = ctprim,
                CTsecondary = ctv,

                UWiring = wiring,

                FreqSyncChan = syncChan,
                FreqCalcAlgo = freqCalcAlgId,
                FreqGrid = freqGrid,

                DeviceRewiring = chanMap

            };

            item.Meas = result;
            return ParserResult.Success(result, reads);
        }

    }
}
