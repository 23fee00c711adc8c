/*
 * Sets up the shared binary wrapper parser with a big-endian outer cookie and inner cookie, an
 * inner CRC after the whole packet, and 1024 as the final base argument. Parse either skips
 * unwrapping, when the enable delegate returns false, or lets the base strip the wrapper. In both
 * paths ParseInnerData hands back the payload bytes unchanged as a success consuming their full
 * length.
 */
using System;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;

namespace Obtarel.Pmu.Parsing
{
    [CLSCompliant(false)]
    public class DAD0WrapperParser : CommonBinaryWrapperParser<IIndexable<byte>>
    {
        private readonly Func<bool> _isWrapperEnabled;

        public DAD0WrapperParser(Func<bool> isWrapperEnabled = null,
            ushort outerCookie = 0xDAD0,
            ushort innerCookie = 0xCACA, bool containsBlockBytes = true)
                : base(GetOuterCookieBytes(outerCookie), GetInnerCookieBytes(innerCookie, containsBlockBytes), InnerCrcPosition.AfterAllPacket, Endian.Big, 1024)
        {
            _isWrapperEnabled = isWrapperEnabled;
        }

        private static byte[] GetInnerCookieBytes(ushort innerCookie, bool containsBlockBytes)
        {
            if (!containsBlockBytes) return Endian.Big.GetBytes(innerCookie);
            // With block bytes, the cookie takes the high word and 0x8001 the low word, so 0xCACA
            // yields 0xCACA8001, serialized as CA CA 80 01.
            var result = ((uint) innerCookie << 16) | 0x8001;
            return Endian.Big.GetBytes(result);
        }

        private static byte[] GetOuterCookieBytes(ushort outerCookie)
        {
            return Endian.Big.GetBytes(outerCookie);
        }

        public override IParserResult<IIndexable<byte>> Parse(IIndexable<byte> source)
        {
            // A null delegate means the wrapper is always expected; only an explicit false return
            // bypasses the base unwrapping.
            if ((_isWrapperEnabled != null) && (!_isWrapperEnabled())) return ParseInnerData(source);
            return base.Parse(source);
        }

        protected override IParserResult<IIndexable<byte>> ParseInnerData(IIndexable<byte> dataOnly)
        {
            return ParserResult.Success(dataOnly, dataOnly.Length);
        }
    }
}
