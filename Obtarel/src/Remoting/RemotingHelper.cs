/*
 * Loads the .NET Remoting configuration once per process and hands out client proxies for the
 * well-known types it registers. Server<T>.Instance creates one proxy per T on first use:
 * CreateInstance loads the config if needed, then CreateObjectInstance looks up T in a Hashtable
 * filled from RemotingConfiguration's registered client types. The config load and the cache fill
 * each run under their own lock and are guarded by volatile flags.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Activation;
using System.Runtime.Remoting.MetadataServices;
using System.Runtime.Remoting.Services;
using Obtarel.Extensions;

namespace Obtarel.Remoting
{
	public class RemotingHelper
	{

		private static volatile bool _configured = false;
		private static volatile bool _wellKnownTypesInit = false;
		private static IDictionary _wellKnownTypes;
		private static object _initLock = new object();
		private static readonly object _wellKnownTypesLock = new object();


		public class Server<T>
		{
			private static object _instLock;
			private static T _instance;

			static Server()
			{
				_instLock = new object();
			}

			public static T Instance
			{
				get
				{
					// Double-checked lazy creation under _instLock. A failed CreateInstance throws
					// and leaves _instance unset, so a later call retries instead of caching the failure.
					if (_instance == null)
						lock (_instLock)
							if (_instance == null)
								_instance = CreateInstance();
					return _instance;
				}
			}

			public static bool IsActive
			{
				get
				{
					try
					{
						// True only after the config is loaded and T is registered as a well-known
						// client type; any exception yields false.
						return Configured && RemotingConfiguration.IsWellKnownClientType(typeof(T)) != null;
					}
					catch
					{
						return false;
					}
				}
			}

			private static T CreateInstance()
			{
				try
				{
					if (!Configured)
						LoadConfig();
					return CreateObjectInstance<T>();
				}
				catch (Exception ex)
				{
					throw new RemotingException("Could not create " + typeof(T).FullName + ": " + ex.Message, ex);
				}
			}
		}

		public static void LoadConfig()
		{
			lock (_initLock)
			{
				if (_configured)
					return;
				RemotingConfiguration.Configure(GetConfigFile(), true);
				// Set only after Configure returns, so a throw (such as a missing file) leaves it
				// false and a later call retries.
				_configured = true;
			}
		}

		public static bool Configured => _configured;

		static string GetConfigFile()
		{
			// Web apps read web.config from the base directory; other apps read the entry assembly
			// path plus ".config", e.g. App.exe.config.
			string config = Core.AppHelper.IsCurrentAppWeb
				? System.AppDomain.CurrentDomain.BaseDirectory.EnsureEnd("\\") + "web.config"
				: Assembly.GetEntryAssembly().Location + ".config";
			if (!File.Exists(config))
				throw new FileNotFoundException("Remoting config file not found at " + config);
			return config;
		}


		static T CreateObjectInstance<T>()
		{
			lock (_wellKnownTypesLock)
			{
				if (!_wellKnownTypesInit)
					InitTypeCache();
			}
			Type t = typeof(T);
			// The Hashtable indexer returns null for a missing key, so an unregistered T reaches
			// the throw below.
			var objEntry = (WellKnownClientTypeEntry)_wellKnownTypes[t];
			if (objEntry == null)
				throw new RemotingException("Type not found!");
			return (T)Activator.GetObject(objEntry.ObjectType, objEntry.ObjectUrl);
		}

		static void InitTypeCache()
		{
			lock (_wellKnownTypesLock)
			{
				_wellKnownTypes = new Hashtable();
				foreach (WellKnownClientTypeEntry entry
					in RemotingConfiguration.GetRegisteredWellKnownClientTypes())
				{
					// A throw here leaves _wellKnownTypesInit false, so the next call rebuilds the
					// cache from scratch.
					if (entry.ObjectType == null)
						throw new RemotingException(
							"A configured type could not be found. " +
							"Please check spelling");

					_wellKnownTypes.Add(entry.ObjectType, entry);
				}
				_wellKnownTypesInit = true;
			}
		}
	}
}
