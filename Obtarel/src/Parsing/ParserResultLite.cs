/*
 * A struct counterpart of ParserResult<T> that holds only the type code, the value and the next
 * offset, with no message or exception. As a struct it is copied by value instead of being
 * allocated as an object per result. A default instance has all fields zeroed, so its Type is
 * whatever ParserResultType value is 0. The static non-generic ParserResultLite class repeats the
 * struct's factories so callers can pass T as a method type argument.
 */
namespace Obtarel.Parsing
{
    public struct ParserResultLite<T>
    {
        private readonly T _parsedValue;
        private readonly ParserResultType _resultType;

        private readonly int _nextDataOffset;

        /// <summary>
        /// These properties read static fields declared below them; the static initializers run
        /// before the first static member is used, so the order in the source doesn't matter.
        /// </summary>
        public static ParserResultLite<T> NotEnoughData => _notEnoughData;

        public static ParserResultLite<T> UnsupportedData => _unsupported;

        private static readonly ParserResultLite<T> _notEnoughData =
            new ParserResultLite<T>(ParserResultType.NotEnoughData);

        private static readonly ParserResultLite<T> _unsupported = 
            new ParserResultLite<T>(ParserResultType.Unsupported);

        public static ParserResultLite<T> Success(T resultValue, int nextDataOffset)
        {
            return new ParserResultLite<T>(resultValue, nextDataOffset);
        }

        /// <summary>
        /// The value is default(T) and the offset is 0.
        /// </summary>
        public ParserResultLite(ParserResultType type)
            : this(type, default(T), 0)
        {
        }

        public ParserResultLite(T value, int nextDataOffset)
            : this(ParserResultType.Success, value, nextDataOffset)
        {
        }
 
        /// <summary>
        /// Every constructor ends here.
        /// </summary>
        public ParserResultLite(ParserResultType resultType, T value, int nextDataOffset)
        {
            this._parsedValue = value;
            this._resultType = resultType;
            this._nextDataOffset = nextDataOffset;
        }

        /// <summary>
        /// Type and offset carry over and the value becomes default(T); for example, NotEnoughData
        /// with offset 0 for another type becomes NotEnoughData of T with offset 0.
        /// </summary>
        public static ParserResultLite<T> FromOther<Tother>(ParserResultLite<Tother> innerResult)
        {
            return new ParserResultLite<T>(innerResult.Type, default(T), innerResult.NextOffset);
        }

        public T Value
        {
            get
            {
                return this._parsedValue;
            }
        }

        public ParserResultType Type
        {
            get
            {
                return this._resultType;
            }
        }

        public int NextOffset
        {
            get
            {
                return this._nextDataOffset;
            }
        }

        public bool IsSuccess => Type == ParserResultType.Success;

        public override string ToString()
        {
            return ObjectExt.FormatWith("ParserResult<{0}>, Type={1}, ParsedValue={2}", typeof(T).Name, Type, Value.ToStringSafe());
        }
    }

    public static class ParserResultLite
    {
        /// <summary>
        /// These return the struct's cached static values rather than building new ones.
        /// </summary>
        public static ParserResultLite<T> NotEnoughData<T>()
        {
            return ParserResultLite<T>.NotEnoughData;
        }

        public static ParserResultLite<T> UnsupportedData<T>()
        {
            return ParserResultLite<T>.UnsupportedData;
        }

        public static ParserResultLite<T> FromOther<T, Tother>(ParserResultLite<Tother> innerResult)
        {
            return new ParserResultLite<T>(innerResult.Type, default(T), innerResult.NextOffset);
        }

        public static ParserResultLite<T> Success<T>(T resultValue, int nextDataOffset)
        {
            return new ParserResultLite<T>(resultValue, nextDataOffset);
        }
    }
}
