/*
 * Parses a message that a device sends inside a binary envelope: the wrapper cookie, the payload
 * length as a little-endian 16-bit value, the payload, and a little-endian CRC-CCITT over all the
 * bytes before it (the layout BinaryCrcCommandWrapper sends). The payload goes to the inner
 * parser. While isWrapperEnabled answers false the source goes to the inner parser unwrapped; a
 * null delegate means the envelope is always expected.
 */
using System;
using Obtarel.Collections;
using Obtarel.Conversion;

namespace Obtarel.Parsing
{
    [CLSCompliant(false)]
    public class BinaryParserWrapper<T> : CommonBinaryWrapperParser<T>
    {
        private readonly Func<IIndexable<byte>, IParserResult<T>> _parseInner;
        private readonly Func<bool> _isWrapperEnabled;

        public BinaryParserWrapper(IParser<T> inner, byte[] wrapperCookie, int maxLength, Func<bool> isWrapperEnabled)
            : this(inner.Parse, wrapperCookie, maxLength, isWrapperEnabled)
        {
        }

        public BinaryParserWrapper(Func<IIndexable<byte>, IParserResult<T>> parseInner, byte[] wrapperCookie, int maxLength, Func<bool> isWrapperEnabled)
            : base(wrapperCookie, new byte[0], InnerCrcPosition.AfterAllPacket, Endian.Little, maxLength)
        {
            _parseInner = parseInner;
            _isWrapperEnabled = isWrapperEnabled;
        }

        public override IParserResult<T> Parse(IIndexable<byte> source)
        {
            if (_isWrapperEnabled != null && !_isWrapperEnabled())
                return _parseInner(source);
            return base.Parse(source);
        }

        protected override IParserResult<T> ParseInnerData(IIndexable<byte> dataOnly) => _parseInner(dataOnly);
    }
}
