/*
 * Base for parsers whose input starts with one of several type cookies. Parse checks the minimum
 * length, then takes the first cookie in GetCookies order whose bytes match the start of the
 * source. It optionally verifies a trailing CRC over the length the subclass reports for that
 * cookie, and only then calls ParseWithKnownCookie.
 */
using System;
using System.Collections.Generic;
using log4net;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Weld.Communication.Messages;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Communication.Parsers
{
    abstract class MultipleCookieParserBase<Tresult, Tcookie> : IParser<Tresult>
    {
        private IEnumerable<TypeCookie<Tcookie>> _cookies;

        public abstract IEnumerable<TypeCookie<Tcookie>> GetCookies();

        private IEnumerable<TypeCookie<Tcookie>> Cookies
        {
            get
            {
                // GetCookies runs on first use only, and its result is reused for the instance's
                // lifetime.
                _cookies = _cookies ?? GetCookies();
                return _cookies;
            }
        }

        public abstract int Length { get; }

        public IParserResult<Tresult> Parse(IIndexable<byte> source)
        {
            if (source.Length < Length) return ParserResult<Tresult>.NotEnoughData;

            TypeCookie<Tcookie> recognizedCookie = null;

            foreach (TypeCookie<Tcookie> cookie in Cookies)
            {
                // The cookie is taken as recognized and then cleared on the first mismatching
                // byte. After the loop it holds the first full match or null.
                IIndexable<byte> cookieBytes = (recognizedCookie = cookie).CookieBytes;

                for (int i = 0; i < cookieBytes.Length; i++)
                {
                    if (source[i] != cookieBytes[i])
                    {
                        recognizedCookie = null;
                        break;
                    }
                }
                if (recognizedCookie != null)
                    break;
            }

            // unknown cookie
            if (recognizedCookie == null)
            {
                // UnsupportedData, unlike a hard failure, lets a caller such as IPRecordParser try
                // another parser.
                return ParserResult<Tresult>.UnsupportedData;
            }

            if (EndsWithCRC(recognizedCookie))
            {
                // check CRC
                int lengthWithCrc = GetLengthFromCookie(recognizedCookie, source);
                // The CRC sits in the last two bytes of the length from GetLengthFromCookie; for a
                // 40-byte block that is bytes 38 and 39. CrcTester is given offset 0 and the 38
                // bytes before them.
                ushort readerCrc = Endian.Little.ToUInt16(source, lengthWithCrc - 2);
                CrcResult crcResult = new CrcTester(Endian.Little, 0, lengthWithCrc - 2)
                        .CheckCrc(source);
                if (crcResult.Type != ParserResultType.Success)
                {
                    return new ParserResult<Tresult>(ParserResultType.InvalidCRCError, crcResult.ToString());
                }
            }
            return ParseWithKnownCookie(recognizedCookie, source);
        }

        public abstract IParserResult<Tresult> ParseWithKnownCookie(TypeCookie<Tcookie> cookie, IIndexable<byte> source);
        public abstract int GetLengthFromCookie(TypeCookie<Tcookie> cookie, IIndexable<byte> source);
        protected virtual bool EndsWithCRC(TypeCookie<Tcookie> cookie)
        {
            return true;
        }
    }
}
