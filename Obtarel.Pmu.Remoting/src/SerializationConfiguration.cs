/*
 * Registers every concrete implementation of IInterProcMessage and IUserCommand found in each
 * interface's assembly as a protobuf-net subtype on RuntimeTypeModel.Default. Each implementation
 * is keyed by its [ProtoInterProc] id. Configure then checks the model by round-tripping a default
 * instance of each implementation inside its wrapper DTO, plus a PBSettings. Configure must run
 * before any of these types is serialized, and it does its work once per process behind a volatile
 * flag and a lock. Missing attributes, duplicate ids and failed round trips are logged and raised
 * as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using log4net;
using ProtoBuf;
using ProtoBuf.Meta;
using Obtarel.Pmu.Remoting.CSockets;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Pmu.Remoting.UserCommands;

namespace Obtarel.Pmu.Remoting
{
    public static class SerializationConfiguration
    {
        private static readonly ILog Log = LogManager.GetLogger( typeof(SerializationConfiguration) );
        /// <summary>
        /// Set only after every step below succeeds; if an exception escapes, the flag stays false
        /// and the next Configure call runs the whole sequence again.
        /// </summary>
        private static volatile bool _isConfigured;
        private static readonly object _cfgLock = new object();

        public static void Configure()
        {
            // Fast path without the lock; volatile makes a true written by another thread visible
            // here.
            if( _isConfigured )
                return;
            lock( _cfgLock )
            {
                // Checked again under the lock, because a second caller may have waited here while
                // the first one finished configuring.
                if( _isConfigured )
                    return;

                var contracts = new[] { typeof(IInterProcMessage), typeof(IUserCommand) };
                // Each contract gets its own id map, so ids need only be unique per interface:
                // RequestInfoDTO (5) and DeviceInfoInvalidatedUserCommand (5) land in different
                // maps.
                var includes = contracts.ToDictionary( contract => contract, RegisterDerivedClasses );

                // A message may carry another contract's type, so test once all of them are registered
                foreach( var contract in contracts )
                {
                    TestDerivedClasses( contract, includes[contract] );
                }

                // Also test serialization on the settings class
                try
                {
                    TestProtobufSerialization( new PBSettings() );
                }
                catch( Exception e )
                {
                    Log.Error( e );
                    throw;
                }

                _isConfigured = true;
            }
        }

        private static Dictionary<int, Type> RegisterDerivedClasses( Type msgInterface )
        {
            var mt = RuntimeTypeModel.Default.Add( msgInterface, true );
            // Keys for unmarked classes count up from 1001. They only keep the map filled so the
            // scan can go on and report every problem before the throw below.
            var nextAutoKey = 1000;

            var include = new Dictionary<int, Type>();
            var sb = new StringBuilder();
            foreach( var type in Assembly.GetAssembly( msgInterface ).GetTypes() )
            {
                if( type.IsInterface )
                    continue;
                if( !msgInterface.IsAssignableFrom( type ) )
                    continue;

                var protoAttr = Attribute.GetCustomAttribute( type, typeof(ProtoInterProcAttribute) ) as ProtoInterProcAttribute;
                var key = 0;
                if( protoAttr == null )
                {
                    sb.AppendLine( "Class {0} is not marked with [ProtoInterProc]".FormatWith( type ) );
                    key = ++nextAutoKey;
                }
                else
                {
                    key = protoAttr.Id;
                }

                // Register derived message subType
                if( include.ContainsKey( key ) )
                {
                    // The later type replaces the earlier one in the map, but the message already
                    // names both, and any recorded message aborts registration.
                    sb.AppendLine( "Duplicate protoinclude key for {0}: {1} and {2} both have id == {3}".FormatWith( msgInterface, include[key].Name, type.Name, key ) );
                }
                include[key] = type;
            }

            // All problems are gathered first, so one exception lists every unmarked class and
            // every duplicate id together.
            if( sb.Length > 0 )
            {
                Log.Error( sb.ToString() );
                throw new InvalidOperationException( "Cannot init protocontracts: " + sb );
            }


            // Register the derived types for this interface, sorted by their name (keys must be unique)
            foreach( var x in include.OrderBy( k => k.Value.Name ) )
            {
                // AddSubType uses the collected key as the protobuf field number of the subtype,
                // so changing a [ProtoInterProc] id changes the wire format.
                mt.AddSubType( x.Key, x.Value );

                Log.Info( "{0} -> ProtoInclude({1}, {2})".FormatWith( msgInterface.Name, x.Key, x.Value.Name ) );
            }
            return include;
        }

        private static void TestDerivedClasses( Type msgInterface, Dictionary<int, Type> include )
        {
            try
            {
                // Instantiate all classed and try serialization on these implementations
                if( msgInterface == typeof(IInterProcMessage) )
                {
                    foreach( var x in include )
                    {
                        // Activator.CreateInstance needs a public parameterless constructor on
                        // every registered class; a class without one fails here and aborts
                        // Configure.
                        var entryObj = (IInterProcMessage)Activator.CreateInstance( x.Value );
                        TestProtobufSerialization( new InterProcMsgWrapper() {Message = entryObj} );
                    }

                }
                else if( msgInterface == typeof(IUserCommand) )
                {
                    foreach( var x in include )
                    {
                        var entryObj = (IUserCommand)Activator.CreateInstance( x.Value );
                        TestProtobufSerialization( new UserCommandDTO() {Command = entryObj} );
                    }
                }
            }
            catch( Exception e )
            {
                Log.Error( e );
                throw;
            }
        }


        private static void TestProtobufSerialization<T>( T wrap )
        {
            using( var stream = new MemoryStream() )
            {
                Serializer.Serialize( stream, wrap );
                // Rewind before reading, or Deserialize would start at the end of the stream and
                // see no data. The result is discarded: only an exception matters.
                stream.Position = 0;
                Serializer.Deserialize<T>( stream );
            }
        }
    }
}
