/*
 * Wraps a log4net logger so that each message is prefixed with a PMU tag such as "[Pmu07] ". The
 * ID comes from a provider delegate that is consulted lazily. Each logging call first runs
 * TryGetPmuName, which asks the provider again only while the cached ID is zero or below. This
 * picks up an ID that becomes known late and keeps a positive one. The typed overloads pass the
 * prefix and the arguments separately to multi-argument logger calls. The params-string overloads
 * join everything into one string with a pooled StringBuilder. Limited returns either this logger
 * or a do-nothing logger, based on a limiter keyed by PMU ID and limiter name.
 */
using System;
using System.Runtime.CompilerServices;
using log4net;
using Obtarel.Collections;
using Obtarel.Log4Net;

namespace Obtarel.Pmu.Entities
{
    public class PmuLog : ISimpleLog
    {
        readonly ILog Log;
        /// <summary>
        /// -1 means unknown and gives the "[Pmu??] " prefix. The field is volatile so that each
        /// thread reads the most recently written ID on the fast path.
        /// </summary>
        volatile int _pmuId = -1;
        string _pmuName = GetPmuName(-1);
        readonly Func<int> _pmuIdProvider;

        /// <summary>
        /// Negative IDs give "[Pmu??] ", and other IDs are padded to at least two digits: 0 gives
        /// "[Pmu00] ", 7 gives "[Pmu07] " and 123 gives "[Pmu123] ". The trailing space separates
        /// the tag from the message text.
        /// </summary>
        public static string GetPmuName(int p)
        {
            return p < 0 ? "[Pmu??] " : $"[Pmu{p:00}] ";
        }

        public int PmuId
        {
            get { return _pmuId; }
        }

        /// <summary>
        /// Private base constructor. Every public constructor chains here, then sets _pmuIdProvider
        /// and calls TryGetPmuName. The provider must be assigned before that call, or the slow
        /// path would invoke a null delegate.
        /// </summary>
        PmuLog(ILog log)
        {
            _pmuName = GetPmuName(-1);
            ObjectExt.ThrowIfNull(log, nameof(log));
            Log = log;
        }

        PmuLog(string loggerName)
            : this(LogManager.GetLogger(loggerName))
        {
        }

        public PmuLog(Func<int> pmuIdProvider, string loggerName)
            : this(loggerName)
        {
            ObjectExt.ThrowIfNull(pmuIdProvider, nameof(pmuIdProvider));
            ObjectExt.ThrowIfNull(loggerName, nameof(loggerName));
            _pmuIdProvider = pmuIdProvider;
            TryGetPmuName();
        }

        /// <summary>
        /// The int overloads wrap a fixed ID in a lambda, so the provider always returns that same
        /// value.
        /// </summary>
        public PmuLog(int pmuId, string loggerName)
            : this(() => pmuId, loggerName)
        {
        }

        public PmuLog(Func<int> pmuIdProvider, ILog log)
            : this(log)
        {
            ObjectExt.ThrowIfNull(pmuIdProvider, nameof(pmuIdProvider));
            _pmuIdProvider = pmuIdProvider;
            TryGetPmuName();
        }

        public PmuLog(int pmuId, ILog log)
            : this(() => pmuId, log)
        {
        }

        public PmuLog(int pmuId, Type type)
            : this(() => pmuId, LogManager.GetLogger(type))
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void TryGetPmuName()
        {
            // Only an ID of zero or below triggers a new query. Once a positive ID is cached, the
            // slow path is never entered again and each log call costs one volatile read. An ID of
            // 0 counts as unresolved, so the provider is queried on every call while it stays 0.
            if (_pmuId <= 0)
            {
                TryGetPmuNameSlow();
            }
        }

        void TryGetPmuNameSlow()
        {
            // Any exception from the provider is swallowed and treated as ID -1, so a failing
            // provider never breaks a logging call.
            int newPmuId = -1;
            try
            {
                newPmuId = _pmuIdProvider();
            }
            catch
            {
                // If PMU ID provider threw an exception, use default ID.
                newPmuId = -1;
            }
            // If the ID is unchanged, nothing is written. For example, a provider that keeps
            // returning -1 leaves the "[Pmu??] " prefix as it is.
            if (_pmuId == newPmuId)
            {
                return;
            }
            // The slow path runs only when the cached ID is zero or below, so this branch fires
            // only when the cached ID is 0 and the provider now reports something else. For
            // example, cached 0 and provider 5 logs the change from 0 to 5 and then caches 5.
            if (_pmuId >= 0)
            {
                Log.Error("---- PMU ID CHANGED DURING DOWNLOAD!!! ---- Changed from ", _pmuId.ToString(), " to ", newPmuId.ToString());
            }
            _pmuId = newPmuId;
            _pmuName = GetPmuName(newPmuId);
        }

        /// <summary>
        /// The explicit ISimpleLog members build one string by concatenation, so a null m1 adds
        /// nothing after the prefix.
        /// </summary>
        void ISimpleLog.Info(object m1)
        {
            TryGetPmuName();
            Log.Info(_pmuName + m1);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Info<T1>(T1 m1)
        {
            TryGetPmuName();
            Log.Info(_pmuName, m1);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Info<T1, T2>(T1 m1, T2 m2)
        {
            TryGetPmuName();
            Log.Info(_pmuName, m1, m2);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Info<T1, T2, T3>(T1 m1, T2 m2, T3 m3)
        {
            TryGetPmuName();
            Log.Info(_pmuName, m1, m2, m3);
        }

        /// <summary>
        /// Passes items 1 and intervalSec 60 to the limiter. When the limiter refuses, the shared
        /// DummySimpleLog is returned so the caller can chain a log call unconditionally. It reads
        /// the cached _pmuId without refreshing it, so before resolution the limit is keyed by -1
        /// or 0.
        /// </summary>
        public ISimpleLog Limited(string limitername)
        {
            if (!PmuLogLimiter.IsAllowed(this._pmuId, limitername, 1, 60))
            {
                return DummySimpleLog.Instance;
            }
            return this;
        }

        public ISimpleLog Limited(string limitername, ushort items, int intervalSec)
        {
            if (!PmuLogLimiter.IsAllowed(this._pmuId, limitername, items, intervalSec))
            {
                return DummySimpleLog.Instance;
            }
            return this;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Info<T1, T2, T3, T4>(T1 m1, T2 m2, T3 m3, T4 m4)
        {
            TryGetPmuName();
            Log.Info(_pmuName, m1, m2, m3, m4);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Info<T1, T2, T3, T4, T5>(T1 m1, T2 m2, T3 m3, T4 m4, T5 m5)
        {
            TryGetPmuName();
            Log.Info(_pmuName, m1, m2, m3, m4, m5);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Info<T1, T2, T3, T4, T5, T6>(T1 m1, T2 m2, T3 m3, T4 m4, T5 m5, T6 m6)
        {
            TryGetPmuName();
            Log.Info(_pmuName, m1, m2, m3, m4, m5, m6);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Info(params string[] messages)
        {
            TryGetPmuName();
            Log.Info(AddPmuInfo(messages));
        }

        /// <summary>
        /// Reflects the info level only, not debug.
        /// </summary>
        public bool Enabled => Log.IsInfoEnabled;

        public bool IsDebugEnabled
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return Log.IsDebugEnabled; }
        }

        void ISimpleLog.Debug(object m1)
        {
            // The debug overloads check IsDebugEnabled first, so neither the ID refresh nor any
            // string building runs when debug is off. The Info, Error and Warn methods have no
            // such check and always refresh the ID.
            if (Log.IsDebugEnabled)
            {
                TryGetPmuName();
                Log.Debug(_pmuName + m1);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Debug<T1>(T1 m1)
        {
            if (Log.IsDebugEnabled)
            {
                TryGetPmuName();
                Log.Debug(_pmuName, m1);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Debug<T1, T2>(T1 m1, T2 m2)
        {
            if (Log.IsDebugEnabled)
            {
                TryGetPmuName();
                Log.Debug(_pmuName, m1, m2);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Debug<T1, T2, T3>(T1 m1, T2 m2, T3 m3)
        {
            if (Log.IsDebugEnabled)
            {
                TryGetPmuName();
                Log.Debug(_pmuName, m1, m2, m3);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Debug<T1, T2, T3, T4>(T1 m1, T2 m2, T3 m3, T4 m4)
        {
            if (Log.IsDebugEnabled)
            {
                TryGetPmuName();
                Log.Debug(_pmuName, m1, m2, m3, m4);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Debug<T1, T2, T3, T4, T5>(T1 m1, T2 m2, T3 m3, T4 m4, T5 m5)
        {
            if (Log.IsDebugEnabled)
            {
                TryGetPmuName();
                Log.Debug(_pmuName, m1, m2, m3, m4, m5);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Debug<T1, T2, T3, T4, T5, T6>(T1 m1, T2 m2, T3 m3, T4 m4, T5 m5, T6 m6)
        {
            if (Log.IsDebugEnabled)
            {
                TryGetPmuName();
                Log.Debug(_pmuName, m1, m2, m3, m4, m5, m6);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Debug(params string[] messages)
        {
            if (Log.IsDebugEnabled)
            {
                TryGetPmuName();
                Log.Debug(AddPmuInfo(messages));
            }
        }

        void ISimpleLog.Error(object m1)
        {
            TryGetPmuName();
            Log.Error(_pmuName + m1);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Error<T1>(T1 m1)
        {
            TryGetPmuName();
            Log.Error(_pmuName, m1);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Error<T1, T2>(T1 m1, T2 m2)
        {
            TryGetPmuName();
            Log.Error(_pmuName, m1, m2);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Error<T1, T2, T3>(T1 m1, T2 m2, T3 m3)
        {
            TryGetPmuName();
            Log.Error(_pmuName, m1, m2, m3);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Error<T1, T2, T3, T4>(T1 m1, T2 m2, T3 m3, T4 m4)
        {
            TryGetPmuName();
            Log.Error(_pmuName, m1, m2, m3, m4);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Error<T1, T2, T3, T4, T5>(T1 m1, T2 m2, T3 m3, T4 m4, T5 m5)
        {
            TryGetPmuName();
            Log.Error(_pmuName, m1, m2, m3, m4, m5);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Error<T1, T2, T3, T4, T5, T6>(T1 m1, T2 m2, T3 m3, T4 m4, T5 m5, T6 m6)
        {
            TryGetPmuName();
            Log.Error(_pmuName, m1, m2, m3, m4, m5, m6);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Error(string msg, Exception ex)
        {
            TryGetPmuName();
            // The prefix is joined to the message text while the exception is passed separately,
            // so log4net can still render the exception with its stack trace.
            Log.Error(_pmuName + msg, ex);
        }
		
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Error(Exception ex)
        {
            TryGetPmuName();
            Log.Error(_pmuName, ex);
        }
       
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Error(params string[] messages)
        {
            TryGetPmuName();
            Log.Error(AddPmuInfo(messages));
        }

        void ISimpleLog.Warn(object m1)
        {
            TryGetPmuName();
            Log.Warn(_pmuName + m1);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Warn(params string[] messages)
        {
            TryGetPmuName();
            Log.Warn(AddPmuInfo(messages));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Warn(string message, Exception ex)
        {
            TryGetPmuName();
            Log.Warn(_pmuName + message, ex);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Warn(Exception ex)
        {
            TryGetPmuName();
            Log.Warn(_pmuName, ex);
        }
        
        /// <summary>
        /// Joins the prefix and every message in order with no separator. For example, ID 3 with
        /// ["a","b"] gives "[Pmu03] ab", and an empty array gives just the prefix. The builder is
        /// released when the using block ends, so ToString must run inside it.
        /// </summary>
        string AddPmuInfo(string[] messages)
        {
            // pmuName + messages[1] + messages[2] [...]
            using (var builder = StringBuilderPool.GetPooledObject("AddPmuInfo"))
            {
                var strBuilder = builder.Object;
                strBuilder.Append(_pmuName);
                foreach (string msg in messages)
                {
                    strBuilder.Append(msg);
                }
                return strBuilder.ToString();
            }
        }
    }
}
