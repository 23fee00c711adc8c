/*
 * Unwraps a packet laid out as: outer cookie, 16-bit length of the inner packet, inner packet
 * (inner cookie, then data), and with InnerCrcPosition.AfterAllPacket a CRC-CCITT over all bytes
 * before it. The data between the inner cookie and the CRC goes to ParseInnerData.
 */
using Obtarel.Checksums;
using Obtarel.Collections;
using Obtarel.Conversion;

namespace Obtarel.Parsing
{
    [System.CLSCompliant(false)]
    public abstract class CommonBinaryWrapperParser<T> : IParser<T>
    {
        private readonly byte[] _outerCookie;
        private readonly byte[] _innerCookie;
        private readonly InnerCrcPosition _crcPosition;
        private readonly int _maxInnerLength;

        /// <summary>
        /// This byte order is used both for the length field and for the CRC.
        /// </summary>
        protected Endian Endian { get; }

        protected CommonBinaryWrapperParser(byte[] outerCookie, byte[] innerCookie, InnerCrcPosition crcPosition, Endian endian, int maxInnerLength)
        {
            _outerCookie = outerCookie;
            _innerCookie = innerCookie;
            _crcPosition = crcPosition;
            Endian = endian;
            _maxInnerLength = maxInnerLength;
        }

        protected abstract IParserResult<T> ParseInnerData(IIndexable<byte> dataOnly);

        public virtual IParserResult<T> Parse(IIndexable<byte> source)
        {
            // The header is the outer cookie followed by the two length bytes.
            var headerLength = _outerCookie.Length + 2;
            if (source.Length < headerLength)
                return ParserResult<T>.NotEnoughData;
            if (!source.StartsWith(_outerCookie))
                return ParserResult<T>.UnsupportedData;

            // The length comes right after the outer cookie. It counts the inner cookie and the
            // data, but not the header or the CRC.
            int innerLength = Endian.ToUInt16(source, _outerCookie.Length);
            // A length below the inner cookie size or above _maxInnerLength is rejected at once as
            // UnsupportedData, instead of waiting for that many bytes.
            if (innerLength < _innerCookie.Length || innerLength > _maxInnerLength)
                return ParserResult<T>.UnsupportedData;

            var crcLength = _crcPosition == InnerCrcPosition.AfterAllPacket ? 2 : 0;
            // Example: with a 2-byte outer cookie, a length of 5 and the CRC, the packet needs 2 +
            // 2 + 5 + 2 = 11 bytes.
            var totalLength = headerLength + innerLength + crcLength;
            if (source.Length < totalLength)
                return ParserResult<T>.NotEnoughData;
            if (!source.Offset(headerLength).StartsWith(_innerCookie))
                return ParserResult<T>.UnsupportedData;

            if (crcLength > 0)
            {
                // The CRC covers every byte from the first outer cookie byte up to the CRC itself,
                // and is read in Endian order.
                var crc = new CrcResult(CrcCCITT.Calculate(source, 0, totalLength - 2), Endian.ToUInt16(source, totalLength - 2));
                if (crc.Type != ParserResultType.Success)
                    return new ParserResult<T>(crc.Type, crc.ToString());
            }

            // Only the data reaches ParseInnerData, skipping the header and the inner cookie. Its
            // length is innerLength minus the inner cookie length, so the CRC is excluded.
            var inner = ParseInnerData(source.Offset(headerLength + _innerCookie.Length, innerLength - _innerCookie.Length));
            if (inner.Type != ParserResultType.Success)
                return inner;
            // The success carries the whole packet length, CRC included, and drops whatever count
            // the inner result held.
            return new ParserResult<T>(inner.Value, totalLength);
        }
    }
}
