/*
 * Converts measurement setup (message code 5) between DeviceConfig.Meas and a fixed sequence of 15
 * tokens. The tokens cover voltage range, nominal voltage, voltage transformer settings, current
 * range and transformer settings, wiring, sync channel, grid frequency and frequency algorithm.
 * Decimal values with one fractional digit travel as hex integers of ten times the value, and
 * ParseTokens reads the tokens in the same order GetTokens writes them. Parsing throws
 * ArgumentOutOfRangeException on a bad token, and item.Meas is replaced only after all tokens are
 * read.
 */
using log4net;
using System;
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.RemoteConfig.Parsers;
using Obtarel.Pmu.Remoting.DTOs;

namespace Obtarel.Pmu.Concentrator.RemoteConfig.Parsers
{
    class DeviceConfigMeasSetupTokenizer : IConfigTokenizer
    {


        // IConfigTokenizer stuff ------------------------
        public int Code { get { return 5; } }
        public Type ResultType
        {
            get { return typeof(MeasConfig); }
        }

        public IEnumerable<string> GetTokens(DeviceConfig cfg)
        {
            var item = cfg.Meas; // Reference to the configuration item we will operate on.

            // Measurement settings.
            yield return ((int)item.URange).ToString();
            // For example, UNominal 230.5 becomes 2305, written "0901"; the 1..17000 limit matches
            // what ParseTokens accepts.
            yield return ((int)(item.UNominal * 10).LimitTo(1, 17000)).ToString("X4");
            yield return item.VTenabled ? "1" : "0";

            yield return ((int)item.VTunits).ToString(); // Voltage  transformer config unit  0: Volt 1:kV
            yield return ((int)(item.VTprimary * 10).LimitTo(1, 9999)).ToString("X4"); // Voltage transformer config rated value*10
            yield return ((int)(item.VTsecondary * 10).LimitTo(1, 1500)).ToString("X4"); // Voltage transformer config value*10


            yield return ((int)item.IRange).ToString();

            yield return ((int)item.CTunits).ToString(); // Current path transformer unit 0: A 1:kA
            yield return (item.CTsplitCore) ? "1" : "0"; // Current transformer construction.
            // Unlike the voltage transformer values, the primary current is not scaled by ten.
            yield return (item.CTprimary).LimitTo(1, 9999).ToString("X4"); // Current transformer config rated value
            yield return (item.CTsecondary == CTSecondaryMode.C5A) ? "1" : "5"; // Current transformer secondary current selection  0:1A 1:5A


            yield return ((int)item.UWiring).ToString(); // Main voltage channel relay wiring diagram.

            yield return ((int)item.FreqSyncChan).ToString();
            // 60 Hz is written as "1", 50 Hz as "0", and any other value as "2".
            yield return (item.FreqGrid == 60) ? "1" : (item.FreqGrid == 50) ? "0" : "2";
            yield return ((int)item.FreqCalcAlgo).ToString();

        }

        public IParserResult ParseTokens(DeviceConfig item, IIndexable<string> tokens)
        {
            // reads indexes the next token and ends at 15, the number of tokens consumed.
            var reads = 0;

            var urange = CfgParserHelper.ParseIntToEnum<URange>(tokens[reads++], "urange");
            // Reverses the writer's scaling: "0901" gives 2305 / 10 = 230.5.
            var unom = CfgParserHelper.ParseHexInt32(tokens[reads++], 1, 17000, "unom")/10m; // in Volts for the frontend (V equivalent value on the PMU).
            // Only an exact "1" counts as true; every other text is false.
            var vten = tokens[reads++] == "1";
            var vtu = CfgParserHelper.ParseIntToEnum<UnitsConfig>(tokens[reads++], "vtunit");
            var vtprim = (decimal)CfgParserHelper.ParseHexInt32(tokens[reads++], 1, 9999, "vtprim") / 10m;
            var vtsec = (decimal)CfgParserHelper.ParseHexInt32(tokens[reads++], 1, 1500, "vtseco") / 10m;
            var irange = tokens[reads++] == "1" ? IRange._5A : IRange._3A;
            var ctu = CfgParserHelper.ParseIntToEnum<UnitsConfig>(tokens[reads++], "vtunit");
            var ctc = tokens[reads++] == "1";
            var ctprim = CfgParserHelper.ParseHexInt32(tokens[reads++], 1, 9999, "ctprim");
            var ctv = tokens[reads++] == "1" ? CTSecondaryMode.C5A : CTSecondaryMode.C1A;
            var wiring = CfgParserHelper.ParseIntToEnum<WiringConfig>(tokens[reads++], "meas_type");
            var syncChan = CfgParserHelper.ParseIntToEnum<FreqSyncChan>(tokens[reads++], "sync_chan");
            // Any token other than "1" maps to 50.
            var freqGrid = tokens[reads++] == "1" ? 60 : 50;
            var freqCalcAlgId = CfgParserHelper.ParseIntToEnum<FreqCalcAlgo>(tokens[reads++], "freq_calc");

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
                FreqGrid = freqGrid

            };

            item.Meas = result;
            return ParserResult.Success(result, reads);
        }

    }
}
