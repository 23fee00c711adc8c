/*
 * Adapts a FrameSerializer for one C37.118 frame type to the IParser interface.
 */
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Pmu.C37_118.Messages;
using Obtarel.Pmu.C37_118.Serializers;
using Obtarel.Pmu.Concentrator.PmuState;
using System;

namespace Obtarel.Pmu.Concentrator.C37_118.Parsers
{
    class C37118Parser<T> : IParser<T> where T : FrameBase
    {
        private readonly IC37118ConfigProvider _cfgProvider;
        private readonly IFrameBodySerializer<T> _bodySerializer;
        private readonly FrameSerializer<T> _frameSerializer;

        public C37118Parser(IC37118ConfigProvider cfgProvider, IFrameBodySerializer<T> bodySerializer)
        {
            _cfgProvider = cfgProvider;
            _bodySerializer = bodySerializer;
            _frameSerializer = new FrameSerializer<T>(_bodySerializer);
        }

        /// <summary>
        /// Reads the provider's ConfigFrame on every call, so frames are decoded against whatever
        /// configuration is current at that moment. The type, value and next offset are copied
        /// straight into the result.
        /// </summary>
        public IParserResult<T> Parse(IIndexable<byte> source)
        {
            var result = _frameSerializer.Deserialize(source, _cfgProvider.ConfigFrame);

            return new ParserResult<T>(result.Type, result.Value, result.NextOffset);
        }
    }
}
