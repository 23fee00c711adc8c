/*
 * Result objects returned by parsers. Each holds a type code, a message, the offset where the next
 * data starts and an optional exception; the generic form also holds the parsed value. Every
 * constructor funnels into one full constructor that turns a null message into an empty string, so
 * Message is never null. Shared static instances stand for the not-enough-data and unsupported
 * cases. FromOther re-types an inner result for an outer parser of another type and drops the
 * value. The non-generic ParserResult has the same shape without a value.
 */
namespace Obtarel.Parsing
{
    using System;

    public class ParserResult<T> : IParserResult<T>
    {
        private readonly T _parsedValue;

        private readonly ParserResultType _resultType;

        private readonly string _message;

        /// <summary>
        /// As StructParserBase sets it, this is the count of bytes used from the start of the
        /// source passed to Parse.
        /// </summary>
        private readonly int _nextDataOffset;

        private readonly Exception _exception;

        /// <summary>
        /// A single instance per T is reused for every not-enough-data result; its fields are
        /// readonly, so no caller can alter the shared copy.
        /// </summary>
        private static readonly ParserResult<T> _notEnoughData =
            new ParserResult<T>(ParserResultType.NotEnoughData, Resources.ParserNotEnoughData);

        /// <summary>
        /// The unsupported result has an empty message, offset 0 and no exception.
        /// </summary>
        private static readonly ParserResult<T> _unsupported = new ParserResult<T>(ParserResultType.Unsupported);

        public static IParserResult<T> NotEnoughData => _notEnoughData;

        public static IParserResult<T> UnsupportedData => _unsupported;

        public static IParserResult<T> Success(T resultValue, int nextDataOffset)
        {
            return new ParserResult<T>(resultValue, nextDataOffset);
        }

        public static IParserResult<T> Error(string message)
        {
            return new ParserResult<T>(ParserResultType.Error, message);
        }

        /// <summary>
        /// A success result has an empty message and no exception.
        /// </summary>
        public ParserResult(T value, int nextDataOffset)
            : this(ParserResultType.Success, value, string.Empty, nextDataOffset, null)
        {
        }

        public ParserResult(ParserResultType resultType, T value, string message, int nextDataOffset, Exception ex)
        {
            _parsedValue = value;
            _resultType = resultType;
            _message = message ?? string.Empty;
            _nextDataOffset = nextDataOffset;
            _exception = ex;
        }

        /// <summary>
        /// The value is default(T) and the offset is 0.
        /// </summary>
        public ParserResult(ParserResultType resultType) : this(resultType, default(T), string.Empty, default(int), null)
        {
        }

        /// <summary>
        /// ex.Message is read while the call is chained, so a null ex throws here instead of
        /// producing a result.
        /// </summary>
        public ParserResult(Exception ex) : this(ParserResultType.Error, default(T), ex.Message, 0, ex)
        {
        }

        public ParserResult(ParserResultType resultType, string message) : this(resultType, default(T), message, default(int), null)
        {
        }

        public ParserResult(ParserResultType resultType, T value, int nextDataOffset) : this(resultType, value, string.Empty, nextDataOffset, null)
        {
        }

        public ParserResult(ParserResultType resultType, T value, int nextDataOffset, Exception exception)
            : this(resultType, value, string.Empty, nextDataOffset, exception)
        {
        }

        /// <summary>
        /// Type, message, offset and exception carry over; for example, an inner NotEnoughData
        /// result of another type becomes a NotEnoughData result of T with default(T) as its value.
        /// </summary>
        public static IParserResult<T> FromOther<Tother>(IParserResult<Tother> innerResult)
        {
            return new ParserResult<T>(innerResult.Type, default(T), innerResult.Message, innerResult.NextOffset, innerResult.Exception);
        }

        public T Value
        {
            get
            {
                return this._parsedValue;
            }
        }

        /// <summary>
        /// The explicit interface member returns the same value, boxed, for callers that only know
        /// IParserResult.
        /// </summary>
        object IParserResult.Value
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

        public string Message
        {
            get
            {
                return this._message;
            }
        }

        public int NextOffset
        {
            get
            {
                return this._nextDataOffset;
            }
        }

        public Exception Exception
        {
            get
            {
                return this._exception;
            }
        }

        public override string ToString()
        {
            return
                "ParserResult<{0}>, Type={1}, Message={2}, ParsedValue={3}, Exception={4}".FormatWith(typeof(T).Name, Type, Message.ToStringSafe(), Value.ToStringSafe(), Exception.ToStringSafe());
        }

        /// <summary>
        /// This returns a copy with every field kept except the next offset, typed as the
        /// non-generic interface.
        /// </summary>
        public IParserResult ChangeOffset(int targetOffset)
        {
            return new ParserResult<T>(Type, Value, Message, targetOffset, Exception);
        }
    }

    /// <summary>
    /// A value-less result for callers that only need the outcome, message, offset and exception.
    /// </summary>
    public class ParserResult : IParserResult
    {
        private readonly ParserResultType _resultType;

        private readonly string _message;

        private readonly int _nextDataOffset;

        private readonly Exception _exception;

        private static readonly ParserResult _notEnoughData =
            new ParserResult(ParserResultType.NotEnoughData, Resources.ParserNotEnoughData);

        private static readonly ParserResult _unsupported = new ParserResult(ParserResultType.Unsupported);

        public static IParserResult NotEnoughData => _notEnoughData;

        public static IParserResult UnsupportedData => _unsupported;

        /// <summary>
        /// T cannot be inferred from the argument here, so callers name both type arguments; the
        /// inner value is not carried over.
        /// </summary>
        public static IParserResult<T> FromOther<T, Tother>(IParserResult<Tother> innerResult)
        {
            return new ParserResult<T>(innerResult.Type, default(T), innerResult.Message, innerResult.NextOffset, innerResult.Exception);
        }

        /// <summary>
        /// Here T is inferred from resultValue, so callers can write ParserResult.Success(x, n).
        /// </summary>
        public static IParserResult<T> Success<T>(T resultValue, int nextDataOffset)
        {
            return new ParserResult<T>(resultValue, nextDataOffset);
        }

        public ParserResult(ParserResultType resultType) : this(resultType, string.Empty, default(int), null)
        {
        }

        /// <summary>
        /// As in the generic form, a null ex throws when ex.Message is read.
        /// </summary>
        public ParserResult(Exception ex) : this(ParserResultType.Error, ex.Message, 0, ex)
        {
        }

        public ParserResult(ParserResultType resultType, string message) : this(resultType, message, default(int), null)
        {
        }

        public ParserResult(ParserResultType resultType, int nextDataOffset) : this(resultType, string.Empty, nextDataOffset, null)
        {
        }

        public ParserResult(ParserResultType resultType, int nextDataOffset, Exception exception)
            : this(resultType, string.Empty, nextDataOffset, exception)
        {
        }

        public ParserResult(ParserResultType resultType, string message, int nextDataOffset, Exception ex)
        {
            _resultType = resultType;
            _message = message ?? string.Empty;
            _nextDataOffset = nextDataOffset;
            _exception = ex;
        }

        public ParserResultType Type
        {
            get
            {
                return this._resultType;
            }
        }

        public string Message
        {
            get
            {
                return this._message;
            }
        }

        public int NextOffset
        {
            get
            {
                return this._nextDataOffset;
            }
        }

        public Exception Exception
        {
            get
            {
                return this._exception;
            }
        }

        /// <summary>
        /// This form carries no value, so Value is always null.
        /// </summary>
        public object Value => null;

        public IParserResult ChangeOffset(int targetOffset)
        {
            return new ParserResult(Type, Message, targetOffset, Exception);
        }

        public override string ToString()
        {
            return
                "ParserResult (non generic), Type={0}, Message={1}, Exception={2}".FormatWith(Type, Message.ToStringSafe(), Exception.ToStringSafe());
        }
    }
}
