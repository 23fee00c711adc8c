/*
 * Holds an immutable procedure outcome made of a PRType, a value and an error record that is never
 * null. Static helpers create results for common outcomes and map ResultWrapper outcome types onto
 * PRType. PRType also defines alias names that share values with its primary members.
 */
using System;
using Obtarel.Extensions;
using Obtarel.Threading;

namespace Obtarel.Async
{
    public class ProcedureResult<T>
    {

        private readonly PRType _type;

        private readonly ProcedureError _error = new ProcedureError();
        private readonly T _value;

        public ProcedureResult(PRType type, T value) 
            : this(type, value, new ProcedureError())
        {}

        public ProcedureResult(PRType type, T value, ProcedureError error) 
        {
            _type = type;
            _value = value;
            // A null error is replaced with a fresh one, so ErrorInfo never returns null.
            _error = error ?? new ProcedureError();
        }

        public PRType Type
        {
            get { return _type; }
        }

        public ProcedureError ErrorInfo
        {
            get { return _error; }
        }
        public T Value
        {
            get { return _value; }
        }

        public override string ToString()
        {
            var str = "Result type {0}, value '{1}'".FormatWith(Type, Value.ToStringSafe());
            // A fresh error describes itself as a single line break, which trims to empty. Such
            // results therefore print no error part.
            if (ErrorInfo != null && !ErrorInfo.ToString().Trim().IsNullOrEmpty())
            {
                str += ", error: '{0}'".FormatWith(ErrorInfo);
            }

            return str;
        }
    }

    public static class ProcedureResult
    {
        public static ProcedureResult<T> Success<T>(T value)
        {            
            return new ProcedureResult<T>(PRType.Success, value);
        }

        public static ProcedureResult<T> Timeout<T>(T value)
        {
            return new ProcedureResult<T>(PRType.Timeout, value);
        }

        public static ProcedureResult<T> Canceled<T>(T value)
        {
            return new ProcedureResult<T>(PRType.Canceled, value);
        }
        
        public static ProcedureResult<T> Create<T>(PRType type, T value)
        {
            return new ProcedureResult<T>(type, value);
        }

        public static ProcedureResult<T> FromResultWrapper<T>(ResultWrapper<T> wrapper)
        {
            // Keeps the wrapper's value and translates its outcome through
            // GetResultTypeFromParserResult.
            return FromResultWrapper(wrapper.Type, wrapper.Value);
        }

        /// <summary>
        /// Maps six outcome types one to one. Any other ResultWrapperType value becomes Undefined.
        /// </summary>
        public static PRType GetResultTypeFromParserResult(ResultWrapperType resType)
        {
            switch (resType)
            {
                case ResultWrapperType.Success:
                {
                    return PRType.Success;
                }
                case ResultWrapperType.Canceled:
                {
                    return PRType.Canceled;
                }
                case ResultWrapperType.Disposed:
                {
                    return PRType.Disposed;
                }
                case ResultWrapperType.GenericParserError:
                {
                    return PRType.GenericParserError;
                }
                case ResultWrapperType.Exception:
                {
                    return PRType.Exception;
                }
                case ResultWrapperType.Timeout:
                {
                    return PRType.Timeout;
                }                             
                default:
                {
                    return PRType.Undefined;
                }
            }
        }

        public static ProcedureResult<T> FromResultWrapper<T>(ResultWrapperType resType, T value)
        {
            return new ProcedureResult<T>(GetResultTypeFromParserResult(resType), value);
        }

        public static ProcedureResult<T> Canceled<T>()
        {
            // The value is default(T), for example null for reference types and 0 for int.
            return new ProcedureResult<T>(PRType.Canceled, default(T));
        }
    }

    /// <summary>
    /// Every member after PortOpeningTimeout is an alias that equals an earlier member. For
    /// example, Ok, OK and CompleteResult all equal Success. Two names of one value cannot both
    /// appear as case labels in a single switch.
    /// </summary>
    public enum PRType
    {
        /// <summary>
        /// Undefined is the first member with value 0, so default(PRType) is Undefined.
        /// </summary>
        Undefined,        
        Success,
        Exception,        
        Timeout,
        Canceled,
        Disposed,
        CouldNotOpenPort,
        ConnectionTerminated,
        DeviceParserError,
        CouldNotGetDeviceInfo,
        GenericParserError,
        Error,
        PortOpeningTimeout,
        Ok = Success,
        OK = Success,
        CompleteResult = Success,
        Cancelled = Canceled,
        ExceptionOccurred = Exception,
        GeneralError = Exception,
        GotResultButError = DeviceParserError,
        FAILURE = CouldNotOpenPort,
        PortOpeningError = CouldNotOpenPort,
        Unsupported = Error,
        ObtarelWeldICUError = DeviceParserError,
        ConnectionBroken = ConnectionTerminated,
        ResponseTimeout = Timeout,
        NoFlashHeader = GenericParserError
    }
}
