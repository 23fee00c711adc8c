/*
 * Builds C37.118 parsers and unwraps frames that arrive inside a fixed envelope. The static
 * factory creates the body serializer either through new() or through a supplied constructor
 * function, and can wrap the parser in C37118WrappedTimestampParser. That wrapper checks the
 * envelope's two cookie bytes, its FLEN and its checksum, then hands the inner bytes to the body
 * parser. It sets the parsed frame's TimeReceived from the envelope's file-time field.
 */
using log4net;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Pmu.C37_118.Messages;
using Obtarel.Pmu.C37_118.Serializers;
using Obtarel.Pmu.Concentrator.PmuState;
using System;

namespace Obtarel.Pmu.Concentrator.C37_118.Parsers
{
    static class C37118Parser
    {
        public static C37118Parser<T> Create<T, Tserializer>(IC37118ConfigProvider cfgProvider) where T : FrameBase where Tserializer : IFrameBodySerializer<T>, new()
        {
            return new C37118Parser<T>(cfgProvider, new Tserializer());
        }

        public static C37118Parser<T> Create<T, Tserializer>(IC37118ConfigProvider cfgProvider, Func<Tserializer> serializerCtor) where T : FrameBase where Tserializer : IFrameBodySerializer<T>
        {
            return new C37118Parser<T>(cfgProvider, serializerCtor());
        }

        public static IParser<T> CreateWithTimestampWrapper<T, Tserializer>(IC37118ConfigProvider cfgProvider) where T : FrameBase where Tserializer : IFrameBodySerializer<T>, new()
        {
            var parser = new C37118Parser<T>(cfgProvider, new Tserializer());
            return new C37118WrappedTimestampParser<T>(parser);
        }

        public static IParser<T> CreateWithTimestampWrapper<T, Tserializer>(IC37118ConfigProvider cfgProvider, Func<Tserializer> serializerCtor) where T : FrameBase where Tserializer : IFrameBodySerializer<T>
        {
            var parser = new C37118Parser<T>(cfgProvider, serializerCtor());
            return new C37118WrappedTimestampParser<T>(parser);
        }
    }

    /// <summary>
    /// Parser of C37.118 frames surrounded by a cookie, a length, a file time receive timestamp and a CRC checksum.
    /// </summary>
    /// <typeparam name="T">C37.118 frame type to yield when a complete frame has been parsed</typeparam>
    class C37118WrappedTimestampParser<T> : IParser<T> where T : FrameBase
    {
        private readonly ILog Log;

        private readonly C37118Parser<T> _bodyParser;
        /// <summary>
        /// Fixed two-byte marker that must begin every envelope.
        /// </summary>
        private readonly byte[] _cookie = new byte[] { 0xee, 0x01 };

        public C37118WrappedTimestampParser(C37118Parser<T> bodyParser)
        {
            Log = LogManager.GetLogger(GetType());
            _bodyParser = bodyParser;
        }

        // length of blob + minimum length of frame (sync, FLEN, timestamp)
        // fixed length here, unlike other C37.118 PDC abstraction we don't have to handle node id in cookies, just fixed constant.
        public int Length { get { return 2 + 2 + 8 + 2; } }
        public byte[] CookieBytes { get { return _cookie; } }

        public IParserResult<T> Parse(IIndexable<byte> source)
        {
            var local = Length;
            var sourcelen = source.Length;
            var cookie = CookieBytes;

            // Fewer than 14 bytes cannot hold even an empty envelope, so the caller is told to
            // wait for more data.
            if (sourcelen < local)
                return ParserResult<T>.NotEnoughData;

            // Validate cookie
            for (int i = 0; i < cookie.Length; i++)
            {
                if (sourcelen < i + 1)
                    return ParserResult<T>.NotEnoughData;
                if (source[i] != cookie[i])
                {
                    return new ParserResult<T>(ParserResultType.CookieMismatch, $"cookie");
                }
            }

            // FLEN
            var flen = BigEndian.ToUInt16(source, 2);
            // FLEN counts the whole envelope; a value under 14 is reported as a mismatch rather
            // than waiting for more data.
            if (flen < local)
                return new ParserResult<T>(ParserResultType.CookieMismatch, $"FLEN");
            if (sourcelen < flen)
                return ParserResult<T>.NotEnoughData;

            // Validate checksum
            var xsumResult = CrcTester.CheckCrc(Endian.Big, source, flen - 2, 0, flen - 2);
            if (xsumResult.Type != ParserResultType.Success)
                return new ParserResult<T>(xsumResult.Type, default(T), xsumResult.ToString(), 0, null);

            // Bytes 4 to 11 are a big-endian Windows file time, counted in 100-nanosecond ticks
            // since 1601 UTC.
            var timestampSeconds = DateTime.FromFileTimeUtc(BigEndian.ToInt64(source, 4));

            // The body lies between the 12-byte header and the 2-byte checksum: for a FLEN of 100
            // it is bytes 12 to 97, 86 bytes in all.
            var frame = source.Offset(12, flen - local);
            var result = _bodyParser.Parse(frame);
            if (result.Success())
            {
                var frameResult = result.Value;

                var actualFrame = (FrameBase)frameResult;
                actualFrame.TimeReceived = new Timestamp(timestampSeconds);

                Log.Debug("Parsed ", frameResult.GetType(), ", timestamp: ", frameResult.Timestamp, ", time received: ", frameResult.TimeReceived);
                // Reports the whole FLEN as consumed, not the body's own offset, so the next parse
                // starts after the checksum.
                return ParserResult.Success(frameResult, flen);
            }

            // A failed body parse is passed through unchanged.
            return result;
        }
    }
}
