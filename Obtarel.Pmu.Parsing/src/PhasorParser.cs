/*
 * Decodes one phasor from 4 bytes, read as two little-endian Int16 components x and y. Each
 * component is scaled by the configuration's ConversionFactor, and the vector is rotated when a
 * raw phase correction is set. For example, x = 1000 with a factor of 0.01 gives 10. Parse checks
 * the length first, while the static ParseVector does no bounds check and relies on the caller.
 */
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using System.Runtime.CompilerServices;

namespace Obtarel.Pmu.Parsing
{
    internal class PhasorParser : IParser<VectorValue>
    {
        private readonly IParserOptions _options;
        private readonly IQuantityConfiguration _config;

        public PhasorParser(IQuantityConfiguration config, IParserOptions options)
        {
            _options = options;
            _config = config;
        }

        public PhasorParser(IQuantityConfiguration config)
            : this(config, ParserOptions.Default) { }


        public IParserResult<VectorValue> Parse(IIndexable<byte> source)
        {
            if (source.Length < NextOffset)
                return ParserResult<VectorValue>.NotEnoughData;

            var vector = ParseVector(source, _config);

            return new ParserResult<VectorValue>(vector, NextOffset);
        }

        /// <summary>
        /// This size matches the 4-byte steps the collection parser takes after each ParseVector
        /// call.
        /// </summary>
        public const int NextOffset = 4;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static VectorValue ParseVector(IIndexable<byte> source, IQuantityConfiguration config)
        {
            var x = LittleEndian.ToInt16(source, 0);
            var y = LittleEndian.ToInt16(source, 2);
            var vector = new VectorValue(
                config.QuantityType,
                config.PhaseNumber,
                config.ConversionFactor * x,
                config.ConversionFactor * y);

            if (config.RawPhaseCorrection != null)
            {
                vector = vector.Rotate(config.RawPhaseCorrection.Value);
            }

            return vector;
        }
    }
}
