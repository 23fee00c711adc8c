/*
 * Carries the byte order that parsers should use. It is little-endian unless another is given to
 * the constructor. Default is a single shared instance built once by the static constructor, with
 * that little-endian setting.
 */
namespace Obtarel.Parsing
{
    using Obtarel.Conversion;

    public class ParserOptions : IParserOptions
    {
        private static readonly ParserOptions _default;

        private Obtarel.Conversion.Endian _Endian = Obtarel.Conversion.Endian.Little;

        static ParserOptions()
        {
            _default = new ParserOptions();
        }

        public static ParserOptions Default => _default;

        [System.CLSCompliant(false)]
        public Obtarel.Conversion.Endian Endian => _Endian;

        public ParserOptions()
        {
        }

        public ParserOptions(Obtarel.Conversion.Endian endian)
        {
            ObjectExt.ThrowIfNull(endian, nameof(endian));

            _Endian = endian;
        }
    }
}
