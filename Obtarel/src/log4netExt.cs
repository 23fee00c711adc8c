/*
 * Extension methods on log4net's ILog turn several values into one message string and pass it to
 * the logger's own Info, Debug, Warn or Error method. Each level has fixed-arity overloads and
 * params overloads. Calls with two to four values join them by string concatenation or ToString.
 * Calls with five or more values append them to a StringBuilder taken from StringBuilderPool
 * inside a using block, copy out the string, and then log it. The Debug overloads with a fixed
 * number of values, and the FormattableString overloads, check whether the level is enabled before
 * building any text. The remaining helpers log a property change, set a logger's level through
 * Logger.SetLogLevel and return the same logger, or log entry into the calling method.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Reflection;

namespace Obtarel
{
    /// <summary>
    /// Overload choice follows normal C# rules. A call whose arguments are all strings picks the
    /// non-generic string overload over the generic one. A fixed-arity overload, applicable in
    /// normal form, beats a params overload. So the params versions are reached only when there are
    /// more values than any fixed overload takes, for example ten strings, or eight values of other
    /// types for Warn.
    /// </summary>
    public static class Log4NetExt
	{
        #region Info
        /// <summary>
        /// Every argument must be non-null, because ToString is called on each one directly. A null
        /// reference-type argument throws NullReferenceException before anything is logged.
        /// Example: Info(log, "x=", 5) logs "x=5".
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Info<T1, T2>( this log4net.ILog log, T1 m1, T2 m2 )
		{
			// A single-argument log.Info binds to the ILog instance method, not back to these
			// extensions, because instance members are tried first. This is what keeps every
			// overload here from calling itself.
			log.Info( m1.ToString() + m2.ToString() );
		}
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Info<T1, T2, T3>( this log4net.ILog log, T1 m1, T2 m2, T3 m3 )
		{
			log.Info( m1.ToString() + m2.ToString() + m3.ToString() );
		}
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Info<T1, T2, T3, T4>( this log4net.ILog log, T1 m1, T2 m2, T3 m3, T4 m4 )
		{
			log.Info( m1.ToString() + m2.ToString() + m3.ToString() + m4.ToString() );
		}
        /// <summary>
        /// From five values up, the parts go through a pooled StringBuilder instead of a chain of
        /// string concatenations. Each generic value binds to StringBuilder.Append(object), so
        /// value types are boxed and a null argument appends nothing instead of throwing.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Info<T1, T2, T3, T4, T5>( this log4net.ILog log, T1 m1, T2 m2, T3 m3, T4 m4, T5 m5 )
		{
            string message;
            // The builder is used only inside this using block, through p.Object.
            using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Info" ) )
            {
                var sb = p.Object;
                sb.Append( m1 );
                sb.Append( m2 );
                sb.Append( m3 );
                sb.Append( m4 );
                sb.Append( m5 );
                // The text is copied out with ToString while p still holds the builder. The log
                // call below runs only after p has been disposed.
                message = sb.ToString();
            }
            log.Info( message );
		}
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Info<T1, T2, T3, T4, T5, T6>( this log4net.ILog log, T1 m1, T2 m2, T3 m3, T4 m4, T5 m5, T6 m6 )
		{
            string message;
            using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Info" ) )
            {
                var sb = p.Object;
                sb.Append( m1 );
                sb.Append( m2 );
                sb.Append( m3 );
                sb.Append( m4 );
                sb.Append( m5 );
                sb.Append( m6 );
                message = sb.ToString();
            }
            log.Info( message );
        }
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Info<T1, T2, T3, T4, T5, T6, T7>( this log4net.ILog log, T1 m1, T2 m2, T3 m3, T4 m4, T5 m5, T6 m6, T7 m7 )
		{
            string message;
            using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Info" ) )
            {
                var sb = p.Object;
                sb.Append( m1 );
                sb.Append( m2 );
                sb.Append( m3 );
                sb.Append( m4 );
                sb.Append( m5 );
                sb.Append( m6 );
                sb.Append( m7 );
                message = sb.ToString();
            }
            log.Info( message );
        }


        /// <summary>
        /// String concatenation treats a null operand as empty. For example, Info(log, "a", null)
        /// logs "a", so null strings are accepted here, unlike in the generic versions.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Info( this log4net.ILog log, string m1, string m2 )
		{
			log.Info( m1 + m2 );
		}
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Info( this log4net.ILog log, string m1, string m2, string m3 )
		{
			log.Info( m1 + m2 + m3 );
		}
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Info( this log4net.ILog log, string m1, string m2, string m3, string m4 )
		{
			log.Info( m1 + m2 + m3 + m4 );
		}
        /// <summary>
        /// StringBuilder.Append(string) with null appends nothing. The output therefore matches
        /// what the shorter concatenating overloads would produce for the same strings.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Info( this log4net.ILog log, string m1, string m2, string m3, string m4, string m5 )
		{
            string message;
            using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Info" ) )
            {
                var sb = p.Object;
                sb.Append( m1 );
                sb.Append( m2 );
                sb.Append( m3 );
                sb.Append( m4 );
                sb.Append( m5 );
                message = sb.ToString();
            }
            log.Info( message );
        }
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Info( this log4net.ILog log, string m1, string m2, string m3, string m4, string m5, string m6 )
		{
            string message;
            using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Info" ) )
            {
                var sb = p.Object;
                sb.Append( m1 );
                sb.Append( m2 );
                sb.Append( m3 );
                sb.Append( m4 );
                sb.Append( m5 );
                sb.Append( m6 );
                message = sb.ToString();
            }
            log.Info( message );
		}
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Info( this log4net.ILog log, string m1, string m2, string m3, string m4, string m5, string m6, string m7 )
		{
            string message;
            using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Info" ) )
            {
                var sb = p.Object;
                sb.Append( m1 );
                sb.Append( m2 );
                sb.Append( m3 );
                sb.Append( m4 );
                sb.Append( m5 );
                sb.Append( m6 );
                sb.Append( m7 );
                message = sb.ToString();
            }
            log.Info( message );
		}

        /// <summary>
        /// The string overloads for Info go up to nine parts. A tenth string moves the call to the
        /// params string[] overload below.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static void Info( this log4net.ILog log, string m1, string m2, string m3, string m4, string m5, string m6, string m7, string m8 )
        {
            string message;
            using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Info" ) )
            {
                var sb = p.Object;
                sb.Append( m1 );
                sb.Append( m2 );
                sb.Append( m3 );
                sb.Append( m4 );
                sb.Append( m5 );
                sb.Append( m6 );
                sb.Append( m7 );
                sb.Append( m8 );
                message = sb.ToString();
            }
            log.Info( message );
        }

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static void Info( this log4net.ILog log, string m1, string m2, string m3, string m4, string m5, string m6, string m7, string m8, string m9 )
        {
            string message;
            using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Info" ) )
            {
                var sb = p.Object;
                sb.Append( m1 );
                sb.Append( m2 );
                sb.Append( m3 );
                sb.Append( m4 );
                sb.Append( m5 );
                sb.Append( m6 );
                sb.Append( m7 );
                sb.Append( m8 );
                sb.Append( m9 );
                message = sb.ToString();
            }
            log.Info( message );
        }

        /// <summary>
        /// The parts are appended in array order. An empty array logs an empty message, and a null
        /// element adds nothing. The array itself must not be null, since its Length is read.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static void Info( this log4net.ILog log, params string[] messages )
        {
            string message;
            using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Info" ) )
            {
                var sb = p.Object;
                for ( int i = 0; i < messages.Length; i++ )
                {
                    sb.Append( messages[i] );
                }
                message = sb.ToString();
            }
            log.Info( message );
        }

        #endregion Info

        #region Debug
        /// <summary>
        /// Both the ToString calls and the concatenation sit behind IsDebugEnabled. When Debug is
        /// off, the only cost is that check and the evaluation of the arguments at the call site.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Debug<T1, T2>( this log4net.ILog log, T1 m1, T2 m2 )
		{
			// Only the && branch builds the string. Argument values that are already computed are
			// not converted unless the message will be written.
			if( log.IsDebugEnabled ) log.Debug( m1.ToString() + m2.ToString() );
		}
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Debug<T1, T2, T3>( this log4net.ILog log, T1 m1, T2 m2, T3 m3 )
		{
			if( log.IsDebugEnabled ) log.Debug( m1.ToString() + m2.ToString() + m3.ToString() );
		}
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Debug<T1, T2, T3, T4>( this log4net.ILog log, T1 m1, T2 m2, T3 m3, T4 m4 )
		{
			if( log.IsDebugEnabled ) log.Debug( m1.ToString() + m2.ToString() + m3.ToString() + m4.ToString() );
		}
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Debug<T1, T2, T3, T4, T5>( this log4net.ILog log, T1 m1, T2 m2, T3 m3, T4 m4, T5 m5 )
		{
			// The level check wraps the whole pooled block, so no builder is taken from the pool
			// while Debug is disabled.
			if( log.IsDebugEnabled )
            {
                string message;
                using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Info" ) )
                {
                    var sb = p.Object;
                    sb.Append( m1 );
                    sb.Append( m2 );
                    sb.Append( m3 );
                    sb.Append( m4 );
                    sb.Append( m5 );
                    message = sb.ToString();
                }
                log.Debug( message );
            }
		}

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Debug<T1, T2, T3, T4, T5, T6>( this log4net.ILog log, T1 m1, T2 m2, T3 m3, T4 m4, T5 m5, T6 m6 )
		{
			if( log.IsDebugEnabled )
            {
                string message;
                using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Info" ) )
                {
                    var sb = p.Object;
                    sb.Append( m1 );
                    sb.Append( m2 );
                    sb.Append( m3 );
                    sb.Append( m4 );
                    sb.Append( m5 );
                    sb.Append( m6 );
                    message = sb.ToString();
                }
                log.Debug( message );
			}
		}

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Debug<T1, T2, T3, T4, T5, T6, T7>( this log4net.ILog log, T1 m1, T2 m2, T3 m3, T4 m4, T5 m5, T6 m6, T7 m7 )
		{
			if( log.IsDebugEnabled )
            {
                string message;
                using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Info" ) )
                {
                    var sb = p.Object;
                    sb.Append( m1 );
                    sb.Append( m2 );
                    sb.Append( m3 );
                    sb.Append( m4 );
                    sb.Append( m5 );
                    sb.Append( m6 );
                    sb.Append( m7 );
                    message = sb.ToString();
                }
                log.Debug( message );
			}
		}

        /// <summary>
        /// The generic Debug overloads reach nine values, two more than the generic Info and Warn
        /// overloads.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static void Debug<T1, T2, T3, T4, T5, T6, T7, T8>( this log4net.ILog log, T1 m1, T2 m2, T3 m3, T4 m4, T5 m5, T6 m6, T7 m7, T8 m8 )
        {
            if ( log.IsDebugEnabled )
            {
                string message;
                using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Info" ) )
                {
                    var sb = p.Object;
                    sb.Append( m1 );
                    sb.Append( m2 );
                    sb.Append( m3 );
                    sb.Append( m4 );
                    sb.Append( m5 );
                    sb.Append( m6 );
                    sb.Append( m7 );
                    sb.Append( m8 );
                    message = sb.ToString();
                }
                log.Debug( message );
            }
        }

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static void Debug<T1, T2, T3, T4, T5, T6, T7, T8, T9>( this log4net.ILog log, T1 m1, T2 m2, T3 m3, T4 m4, T5 m5, T6 m6, T7 m7, T8 m8, T9 m9 )
        {
            if ( log.IsDebugEnabled )
            {
                string message;
                using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Info" ) )
                {
                    var sb = p.Object;
                    sb.Append( m1 );
                    sb.Append( m2 );
                    sb.Append( m3 );
                    sb.Append( m4 );
                    sb.Append( m5 );
                    sb.Append( m6 );
                    sb.Append( m7 );
                    sb.Append( m8 );
                    sb.Append( m9 );
                    message = sb.ToString();
                }
                log.Debug( message );
            }
        }

        /// <summary>
        /// A call with two strings lands here rather than on the generic version, because
        /// non-generic candidates win ties. MethodEntered relies on this overload.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Debug( this log4net.ILog log, string m1, string m2 )
		{
			if( log.IsDebugEnabled ) log.Debug( m1 + m2 );
		}
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Debug( this log4net.ILog log, string m1, string m2, string m3 )
		{
			if( log.IsDebugEnabled ) log.Debug( m1 + m2 + m3 );
		}
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Debug( this log4net.ILog log, string m1, string m2, string m3, string m4 )
		{
			if( log.IsDebugEnabled ) log.Debug( m1 + m2 + m3 + m4 );
		}
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Debug( this log4net.ILog log, string m1, string m2, string m3, string m4, string m5 )
		{
			if( log.IsDebugEnabled )
            {
                string message;
                using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Info" ) )
                {
                    var sb = p.Object;
                    sb.Append( m1 );
                    sb.Append( m2 );
                    sb.Append( m3 );
                    sb.Append( m4 );
                    sb.Append( m5 );
                    message = sb.ToString();
                }
                log.Debug( message );
            }
		}

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Debug( this log4net.ILog log, string m1, string m2, string m3, string m4, string m5, string m6 )
		{
			if( log.IsDebugEnabled )
            {
                string message;
                using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Info" ) )
                {
                    var sb = p.Object;
                    sb.Append( m1 );
                    sb.Append( m2 );
                    sb.Append( m3 );
                    sb.Append( m4 );
                    sb.Append( m5 );
                    sb.Append( m6 );
                    message = sb.ToString();
                }
                log.Debug( message );
			}
		}

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Debug( this log4net.ILog log, string m1, string m2, string m3, string m4, string m5, string m6, string m7 )
		{
			if( log.IsDebugEnabled )
            {
                string message;
                using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Info" ) )
                {
                    var sb = p.Object;
                    sb.Append( m1 );
                    sb.Append( m2 );
                    sb.Append( m3 );
                    sb.Append( m4 );
                    sb.Append( m5 );
                    sb.Append( m6 );
                    sb.Append( m7 );
                    message = sb.ToString();
                }
                log.Debug( message );
			}
		}

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static void Debug( this log4net.ILog log, string m1, string m2, string m3, string m4, string m5, string m6, string m7, string m8 )
        {
            if ( log.IsDebugEnabled )
            {
                string message;
                using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Info" ) )
                {
                    var sb = p.Object;
                    sb.Append( m1 );
                    sb.Append( m2 );
                    sb.Append( m3 );
                    sb.Append( m4 );
                    sb.Append( m5 );
                    sb.Append( m6 );
                    sb.Append( m7 );
                    sb.Append( m8 );
                    message = sb.ToString();
                }
                log.Debug( message );
            }
        }

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static void Debug( this log4net.ILog log, string m1, string m2, string m3, string m4, string m5, string m6, string m7, string m8, string m9 )
        {
            if ( log.IsDebugEnabled )
            {
                string message;
                using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Info" ) )
                {
                    var sb = p.Object;
                    sb.Append( m1 );
                    sb.Append( m2 );
                    sb.Append( m3 );
                    sb.Append( m4 );
                    sb.Append( m5 );
                    sb.Append( m6 );
                    sb.Append( m7 );
                    sb.Append( m8 );
                    sb.Append( m9 );
                    message = sb.ToString();
                }
                log.Debug( message );
            }
        }

        /// <summary>
        /// The elements are joined in order by Append(string), so null elements contribute nothing,
        /// and the result goes to the single-argument ILog.Debug.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static void Debug( this log4net.ILog log, params string[] messages )
        {
            string message;
            using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Info" ) )
            {
                var sb = p.Object;
                for ( int i = 0; i < messages.Length; i++ )
                {
                    sb.Append( messages[i] );
                }
                message = sb.ToString();
            }
            log.Debug( message );
        }

        #endregion Debug

        #region Error
        /// <summary>
        /// The string and the exception go unchanged to ILog.Error(object, Exception). log4net
        /// records the exception alongside the message text.
        /// </summary>
        public static void Error( this log4net.ILog log, string message, Exception ex )
		{
			log.Error( message, ex );
		}

        /// <summary>
        /// The parts are joined by the StringConcat extension from Obtarel.Extensions, and the
        /// result is logged with no exception attached.
        /// </summary>
        public static void Error( this log4net.ILog log, params string[] messages )
        {
            log.Error( messages.StringConcat() );
        }

        /// <summary>
        /// The message text is always the literal "Exception". Whatever detail there is comes from
        /// the attached exception.
        /// </summary>
        public static void Error( this log4net.ILog log, Exception ex )
		{
			log.Error( "Exception", ex );
		}

        /// <summary>
        /// A call whose arguments are all strings resolves to the params string[] overload above.
        /// This one handles mixed types, such as a string followed by a number.
        /// </summary>
        public static void Error( this log4net.ILog log, params object[] messages )
		{
            log.Error( messages.StringConcat() );
		}

        #endregion Error

        #region Warn
        /// <summary>
        /// Warn has generic overloads for two to seven values. A call with eight or more non-string
        /// values falls through to the params object[] overload.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Warn<T1, T2>( this log4net.ILog log, T1 m1, T2 m2 )
		{
			log.Warn( m1.ToString() + m2.ToString() );
		}
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Warn<T1, T2, T3>( this log4net.ILog log, T1 m1, T2 m2, T3 m3 )
		{
			log.Warn( m1.ToString() + m2.ToString() + m3.ToString() );
		}
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Warn<T1, T2, T3, T4>( this log4net.ILog log, T1 m1, T2 m2, T3 m3, T4 m4 )
		{
			log.Warn( m1.ToString() + m2.ToString() + m3.ToString() + m4.ToString() );
		}
        /// <summary>
        /// This follows the same pooled-builder pattern as Info, with "Log.Warn" passed to the
        /// pool. The text is captured before p is disposed, and log.Warn runs after the using
        /// block.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Warn<T1, T2, T3, T4, T5>( this log4net.ILog log, T1 m1, T2 m2, T3 m3, T4 m4, T5 m5 )
		{
            string message;
            using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Warn" ) )
            {
                var sb = p.Object;
                sb.Append( m1 );
                sb.Append( m2 );
                sb.Append( m3 );
                sb.Append( m4 );
                sb.Append( m5 );
                message = sb.ToString();
            }
            log.Warn( message );
		}
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Warn<T1, T2, T3, T4, T5, T6>( this log4net.ILog log, T1 m1, T2 m2, T3 m3, T4 m4, T5 m5, T6 m6 )
		{
            string message;
            using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Warn" ) )
            {
                var sb = p.Object;
                sb.Append( m1 );
                sb.Append( m2 );
                sb.Append( m3 );
                sb.Append( m4 );
                sb.Append( m5 );
                sb.Append( m6 );
                message = sb.ToString();
            }
            log.Warn( message );
		}
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Warn<T1, T2, T3, T4, T5, T6, T7>( this log4net.ILog log, T1 m1, T2 m2, T3 m3, T4 m4, T5 m5, T6 m6, T7 m7 )
		{
            string message;
            using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Warn" ) )
            {
                var sb = p.Object;
                sb.Append( m1 );
                sb.Append( m2 );
                sb.Append( m3 );
                sb.Append( m4 );
                sb.Append( m5 );
                sb.Append( m6 );
                sb.Append( m7 );
                message = sb.ToString();
            }
            log.Warn( message );
		}

        /// <summary>
        /// Null strings count as empty under concatenation, so Warn(log, "id ", null) logs "id ".
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Warn( this log4net.ILog log, string m1, string m2 )
		{
			log.Warn( m1 + m2 );
		}
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Warn( this log4net.ILog log, string m1, string m2, string m3 )
		{
			log.Warn( m1 + m2 + m3 );
		}
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Warn( this log4net.ILog log, string m1, string m2, string m3, string m4 )
		{
			log.Warn( m1 + m2 + m3 + m4 );
		}
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Warn( this log4net.ILog log, string m1, string m2, string m3, string m4, string m5 )
		{
            string message;
            using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Warn" ) )
            {
                var sb = p.Object;
                sb.Append( m1 );
                sb.Append( m2 );
                sb.Append( m3 );
                sb.Append( m4 );
                sb.Append( m5 );
                message = sb.ToString();
            }
            log.Warn( message );
		}
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Warn( this log4net.ILog log, string m1, string m2, string m3, string m4, string m5, string m6 )
		{
            string message;
            using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Warn" ) )
            {
                var sb = p.Object;
                sb.Append( m1 );
                sb.Append( m2 );
                sb.Append( m3 );
                sb.Append( m4 );
                sb.Append( m5 );
                sb.Append( m6 );
                message = sb.ToString();
            }
            log.Warn( message );
		}
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static void Warn( this log4net.ILog log, string m1, string m2, string m3, string m4, string m5, string m6, string m7 )
		{
            string message;
            using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Warn" ) )
            {
                var sb = p.Object;
                sb.Append( m1 );
                sb.Append( m2 );
                sb.Append( m3 );
                sb.Append( m4 );
                sb.Append( m5 );
                sb.Append( m6 );
                sb.Append( m7 );
                message = sb.ToString();
            }
            log.Warn( message );
		}

        /// <summary>
        /// As with Info, eight and nine string parts have their own overloads. Ten or more go to a
        /// params overload.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static void Warn( this log4net.ILog log, string m1, string m2, string m3, string m4, string m5, string m6, string m7, string m8 )
        {
            string message;
            using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Warn" ) )
            {
                var sb = p.Object;
                sb.Append( m1 );
                sb.Append( m2 );
                sb.Append( m3 );
                sb.Append( m4 );
                sb.Append( m5 );
                sb.Append( m6 );
                sb.Append( m7 );
                sb.Append( m8 );
                message = sb.ToString();
            }
            log.Warn( message );
        }

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static void Warn( this log4net.ILog log, string m1, string m2, string m3, string m4, string m5, string m6, string m7, string m8, string m9 )
        {
            string message;
            using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Warn" ) )
            {
                var sb = p.Object;
                sb.Append( m1 );
                sb.Append( m2 );
                sb.Append( m3 );
                sb.Append( m4 );
                sb.Append( m5 );
                sb.Append( m6 );
                sb.Append( m7 );
                sb.Append( m8 );
                sb.Append( m9 );
                message = sb.ToString();
            }
            log.Warn( message );
        }

        /// <summary>
        /// Each element goes through Append(object), so numbers and other values are converted to
        /// text and nulls add nothing. Example: Warn(log, "n=", 3, null) logs "n=3".
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static void Warn( this log4net.ILog log, params object[] messages )
        {
            string message;
            using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Warn" ) )
            {
                var sb = p.Object;
                for ( int i = 0; i < messages.Length; i++ )
                {
                    sb.Append( messages[i] );
                }
                message = sb.ToString();
            }
            log.Warn( message );
        }
        /// <summary>
        /// A call whose values are all strings picks this overload over the object[] one, and
        /// appends each element with Append(string).
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static void Warn( this log4net.ILog log, params string[] messages )
        {
            string message;
            using ( var p = StringBuilderPool.GetPooledObject2k( "Log.Warn" ) )
            {
                var sb = p.Object;
                for ( int i = 0; i < messages.Length; i++ )
                {
                    sb.Append( messages[i] );
                }
                message = sb.ToString();
            }
            log.Warn( message );
        }
        #endregion Warn

        /// <summary>
        /// The value is read by name through the GetProperty extension from Obtarel.Reflection. It
        /// is logged as, for example, "Width changed to 10" when Width holds 10.
        /// </summary>
        public static void PropertyChanged( this log4net.ILog log, object obj, string propertyName )
		{
			// Returning early when Debug is off skips the property lookup entirely, not just the
			// formatting.
			if( !log.IsDebugEnabled ) return;
			// The value can be null. It goes through ToStringSafe rather than ToString before
			// being handed to Debug.
			object value = obj.GetProperty( propertyName );
			log.Debug( propertyName, " changed to ", value.ToStringSafe() );
		}

		/// <summary>
		/// The level change is passed to Logger.SetLogLevel, and the same logger comes back so the
		/// call can be chained.
		/// </summary>
		public static log4net.Core.ILogger SetLogLevel( this log4net.Core.ILogger logger, string level )
		{
			Logger.SetLogLevel( logger, level );
			return logger;
		}
		public static log4net.ILog SetLogLevel( this log4net.ILog logger, string level )
		{
			// ILog exposes its underlying log4net.Core.ILogger through the Logger property. The
			// change is applied to that object, and the ILog wrapper is returned for chaining.
			Logger.SetLogLevel( logger.Logger, level );
			return logger;
		}

        /// <summary>
        /// The interpolated text is formatted with the invariant culture. So $"{1.5}" always logs
        /// "1.5", even when the current culture would write "1,5".
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static void Info( this log4net.ILog log, FormattableString s )
        {
            // The holes are formatted only after IsInfoEnabled passes, so a disabled Info level
            // skips formatting altogether.
            if ( log.IsInfoEnabled )
                log.Info( s.ToString( CultureInfo.InvariantCulture ) );
        }
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static void Debug( this log4net.ILog log, FormattableString s )
        {
            if ( log.IsDebugEnabled )
                log.Debug( s.ToString( CultureInfo.InvariantCulture ) );
        }

        /// <summary>
        /// CallerMemberName lets the compiler fill method with the caller's member name. A call
        /// from a method named Load with no argument logs "Entered Load" at Debug level.
        /// </summary>
        public static void MethodEntered( this log4net.ILog logger, [CallerMemberName] string method = "" )
        {
            // Both arguments are strings, so this resolves to the two-string Debug overload. That
            // overload checks IsDebugEnabled before concatenating.
            logger.Debug( "Entered ", method );
        }
    }
}
