/*
 * Immutable pair of an outcome type and a value that FutureValue returns from its waits; ToString
 * formats both for logging.
 */
using System;
using log4net;

namespace Obtarel.Threading
{
    public class ResultWrapper<T>
    {
        private readonly ResultWrapperType _type;
        private readonly T _value;

        public ResultWrapperType Type => _type;

        public T Value
        {
            get { return _value; }
        }

        public ResultWrapper(ResultWrapperType type, T value)
        {
            _type = type;
            _value = value;
        }

        public override string ToString()
        {
            return "Result: {0}, Value: {1}".FormatWith(_type, _value.ToStringSafe());
        }
    }
}
