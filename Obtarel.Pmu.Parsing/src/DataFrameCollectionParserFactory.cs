/*
 * Builds a data-frame parser that picks its decoder from a firmware version supplied by a
 * delegate. Versions at or above the 695 threshold get the 695 parser, then the 627 and 387
 * thresholds are checked in turn, and anything lower gets the default V2 parser. The fixed-version
 * overloads wrap the number in a constant delegate and return the parser currently selected.
 */
using System;
using Obtarel.Parsing;
using Obtarel.Pmu.Messages;

namespace Obtarel.Pmu.Parsing
{
    public class DataFrameCollectionParserFactory
    {
        /// <summary>
        /// A universal data collection parser factory method
        /// </summary>
        /// <param name="fwProvider"></param>
        /// <returns>Returns a factory-created <see cref="VersionedParser{IRawPacket}"/> that is able to
        /// return parsed and versioned data <see cref="IRawPacket"/> </returns>
        [CLSCompliant(false)]
        public static IParser<IRawPacket> Create(Func<int> fwProvider)
        {
            return Create(fwProvider, new ParserHeaderOptions());
        }

        /// <summary>
        /// A universal data collection parser factory method
        /// </summary>
        /// <param name="fwProvider"></param>
        /// <param name="options"></param>
        /// <returns>Returns a factory-created <see cref="VersionedParser{IRawPacket}"/> that is able to
        /// return parsed and versioned data <see cref="IRawPacket"/> </returns>
        [CLSCompliant(false)]
        public static VersionedParser<IRawPacket> Create(Func<int> fwProvider, IParserHeaderOptions options)
        {
            var builder = VersionedParser.ForMessage<IRawPacket>(true)
                .UsingVersionProvider(fwProvider);

            // All four parsers share the same header options, so options such as always-60-frame
            // packets apply whichever version is chosen.
            var v695 = new DataFrameV2_695CollectionParser(options);
            var v627 = new DataFrameV2_627CollectionParser(options);
            var v387 = new DataFrameV2_387CollectionParser(options);
            var v2default = new DataFrameV2CollectionParser(options);

            // Thresholds are registered from highest to lowest, so a version meeting several
            // thresholds is listed under the newest parser first.
            builder = builder.IfVersionAtLeast(MagicConstants.FwVersion_695)
                .ThenUse(v695);

            builder = builder
                .IfVersionAtLeast(MagicConstants.FwVersion_627)
                .ThenUse(v627);

            builder = builder
                .IfVersionAtLeast(MagicConstants.FwVersion_387)
                .ThenUse(v387);
            
            builder = builder.OtherwiseUse(v2default);

            return builder.Create();
        }

        [CLSCompliant(false)]
        public static DataFrameCollectionParser Create(int fw, IParserHeaderOptions options)
        {
            // The direct cast throws InvalidCastException if the selected parser is not a
            // DataFrameCollectionParser.
            return (DataFrameCollectionParser) Create(() => fw, options).CurrentParser;
        }

        [CLSCompliant(false)]
        public static DataFrameCollectionParser Create(uint fw, IParserHeaderOptions options)
        {
            // A value above int.MaxValue becomes negative in this cast unless checked arithmetic
            // is enabled.
            return Create((int) fw, options);
        }

    }
}
