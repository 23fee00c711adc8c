/*
 * Base for parsers of fixed-size binary messages. The interface Parse first checks that the source
 * holds at least the marshaled size of Tnative. It then converts those bytes with DeserializeTo
 * using the configured Endian and passes the struct to the derived Parse, which builds the result.
 * Success reports the struct length as the next offset, and any exception during conversion or
 * building comes back as an Error result instead of being thrown.
 */
namespace Obtarel.Parsing
{
    using System;
    using System.Runtime.InteropServices;

    using Obtarel.Conversion;
    using Obtarel.Collections;

    public abstract class StructParserBase<Tresult, Tnative> : IParser<Tresult>
    {
        private readonly Endian _endian;

        public abstract Tresult Parse(Tnative nativeStruct);

        protected Endian Endian => _endian;

        public StructParserBase(Endian endian)
        {
            _endian = endian;
        }

        public int Length
        {
            get
            {
                // The marshaled size of Tnative is computed again on each read.
                return Marshal.SizeOf(typeof(Tnative));
            }
        }

        public virtual IParserResult<Tresult> Parse(IIndexable<byte> source)
        {
            var len = Length;

            if (source.Length < len)
            {
                // A source that is too short yields the shared NotEnoughData result rather than an
                // exception.
                return ParserResult<Tresult>.NotEnoughData;
            }

            try
            {
                var theStruct = source.DeserializeTo<Tnative>(Endian);

                var result = Parse(theStruct);

                return new ParserResult<Tresult>(ParserResultType.Success, result, len);
            }
            catch (Exception ex)
            {
                return new ParserResult<Tresult>(ex);
            }
        }
    }
}
