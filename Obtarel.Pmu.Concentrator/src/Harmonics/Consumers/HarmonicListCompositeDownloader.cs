/*
 * Picks and fronts one of two harmonic-list downloaders, and switches between them at runtime from
 * the functions the device reports. Until the first DeviceFunctionsInfo arrives there is no inner
 * downloader, so responses, raw packets, Stop and ClearList are silently dropped. Each
 * DeviceFunctionsInfo goes through SupportedFunctions, which may stop the current downloader and
 * build a new one. Every forwarded call and every swap holds _proxyLock, so no call reaches a
 * downloader while it is being replaced.
 */
namespace Obtarel.Pmu.Concentrator.Harmonics.Consumers {
	using global::Obtarel.Pmu.Concentrator.Harmonics.Messages;
	using global::Obtarel.Pmu.Concentrator.PmuState;
	using global::Obtarel.Pmu.Entities;
	using global::Obtarel.Pmu.Messages;
	using global::Obtarel.Threading;
	using global::Obtarel.Connections.Commands;

	/// <summary>
	/// Download harmonic lists (a.k.a. harmonic aggregates) using two different protocols:
	/// legacy or extended. Implements proxy pattern to select the correct
	/// protocol only after a device link is established.
	/// </summary>
	internal class HarmonicListCompositeDownloader : IHarmonicListDownloader, IConsumer<DeviceFunctionsInfo> {

		readonly IPmuContext _ctx;
		readonly ICommandDispatcher _dispatcher;
		readonly IDataStoreInternal _dataStore;
		readonly IRepoFactory _repoFactory;

		/// <summary>
		/// Actual implementing object
		/// </summary>
		IHarmonicListDownloader _instance;

		/// <summary>
		/// Change which protocol is used, based on received function list from device
		/// </summary>
		DeviceFunctions _supportedFunctions;
		protected DeviceFunctions SupportedFunctions {
			get { return _supportedFunctions; }
			set {
				// Skips the rebuild only when the flags are unchanged and a downloader already
				// exists, so the first report always creates one, even if its flags equal the
				// default value.
				if (_supportedFunctions == value
					&& _instance != null) {
					return;
				}

				_supportedFunctions = value;

				lock (_proxyLock){
					if (_instance != null) {
						// The old downloader is stopped before it is replaced, which unhooks and
						// disposes its poll timer so it no longer sends requests.
						_instance.Stop();
					}

					// When the ExtendedHarmonicAggregates flag is missing, the legacy
					// timestamp-based protocol is used; when it is set, the counter-based protocol
					// is used.
					if (_supportedFunctions.HasFlag(DeviceFunctions.ExtendedHarmonicAggregates) == false) {
						_instance = new HarmonicListLegacyDownloader(_ctx, _dispatcher, _repoFactory, _dataStore);
					}
					else {
						_instance = new HarmonicListDownloader(_ctx, _dispatcher, _repoFactory, _dataStore);
					}
				}
			}
		}

		readonly object _proxyLock = new object();

		public HarmonicListCompositeDownloader(IPmuContext ctx, ICommandDispatcher dispatcher, IRepoFactory repoFactory, IDataStoreInternal dataStore) {
			ctx.ThrowIfNull(nameof(ctx));
			dataStore.ThrowIfNull(nameof(dataStore));
			repoFactory.ThrowIfNull(nameof(repoFactory));
			dispatcher.ThrowIfNull(nameof(dispatcher));

			_ctx = ctx;
			_dataStore = dataStore;
			_repoFactory = repoFactory;
			_dispatcher = dispatcher;
		}

		public void ConsumeItem(HarmListResponse item) {
			lock (_proxyLock) {
				if (_instance != null) {
					_instance.ConsumeItem(item);
				}
			}
		}

		public void ConsumeItem(IRawPacket item) {
			lock (_proxyLock) {
				if (_instance != null) {
					_instance.ConsumeItem(item);
				}
			}
		}

		/// <summary>
		/// A report with changed flags discards the current downloader's in-memory state.
		/// </summary>
		public void ConsumeItem(DeviceFunctionsInfo item) {
			SupportedFunctions = item.SupportedFunctions;
		}

		public void Stop() {
			lock (_proxyLock) {
				if (_instance != null) {
					_instance.Stop();
				}
			}
		}

		public void ClearList() {
			lock (_proxyLock) {
				_instance?.ClearList();
			}
		}
	}
}
