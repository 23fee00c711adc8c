/*
 * Combines several child port providers, one per distinct PmuConnSettings, behind a single
 * IPortProvider, and re-raises each child's new ports together with the settings that created that
 * child. The children are kept in two dictionaries that map in opposite directions. Both are
 * replaced as whole objects rather than edited in place, so a reader holding the old reference
 * keeps a complete snapshot. Changes, start, stop and disposal run under one TimedLock, with a
 * volatile flag checked both before and after the lock is taken. Children created while the
 * aggregate is running are started at once; otherwise they wait for Start.
 */
namespace Obtarel.Pmu.Concentrator.DevicePipeline
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Obtarel.Connections;
    using Obtarel.Connections.PortProviders;
    using Obtarel.Connections.Ports;
    using Obtarel.Extensions;
    using Obtarel.Threading;

    public class PmuPortProvider : IPortProvider, IDisposable
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(PmuPortProvider));

        public event EventHandler Disposed;
        public event Action<IPortProvider, INotifyPort> NewPortAvailable;
        /// <summary>
        /// Raised right after NewPortAvailable for the same port, adding the settings the child
        /// provider was registered under.
        /// </summary>
        public event Action<IPortProvider, PmuConnSettings, INotifyPort> NewPmuPortAvailable;

        /// <summary>
        /// Volatile so the unlocked early-return checks see a value written by another thread;
        /// every such check is repeated once the lock is held.
        /// </summary>
        private volatile bool _disposed;
        private volatile bool _running;

        /// <summary>
        /// Guards every change to the child set and to the running and disposed state.
        /// </summary>
        private readonly TimedLock _disposeLock = new TimedLock(typeof(PmuPortProvider));

        /// <summary>
        /// Forward map from settings to child; _settingsByProvider is its inverse, and both are
        /// replaced together.
        /// </summary>
        private Dictionary<PmuConnSettings, IPortProvider> _providers = new Dictionary<PmuConnSettings, IPortProvider>();
        private Dictionary<IPortProvider, PmuConnSettings> _settingsByProvider = new Dictionary<IPortProvider, PmuConnSettings>();

        /// <summary>
        /// Builds the initial children; _running is still false here, so none of them is started.
        /// </summary>
        public PmuPortProvider(IList<PmuConnSettings> settings)
        {
            UpdateProviders(settings);
        }

        public IPortProvider AddProvider(PmuConnSettings settings, bool autostart = true)
        {
            // A disposed instance returns null instead of creating a child.
            if (_disposed) return null;

            using (_disposeLock.Acquire())
            {
                // Checked again under the lock because Dispose may have run between the first
                // check and acquiring the lock.
                if (_disposed) return null;

                // create copy for potential modifications
                var providersCopy = _providers.Clone();
                var settingsCopy = _settingsByProvider.Clone();

                IPortProvider provider;
                // Settings that are already present return the existing child unchanged, so
                // repeated calls with equal settings create only one provider.
                if (!providersCopy.TryGetValue(settings, out provider))
                {
                    // we don't already have this type of provider, add it
                    provider = PortProviderFactory.GetPortProvider(settings.Connection);
                    providersCopy[settings] = provider;
                    settingsCopy[provider] = settings;

                    // change the internal provider list atomically
                    _providers = providersCopy;
                    _settingsByProvider = settingsCopy;

                    // The event is subscribed only after the new maps are published, so a port the
                    // child reports straight away finds its settings.
                    Attach(provider);

                    if (autostart && _running)
                    {
                        provider.Start();
                    }
                }

                // An exception from PortProviderFactory propagates to the caller here, whereas
                // UpdateProviders logs it and carries on.
                return provider;
            }
        }

        private void Attach(IPortProvider provider)
        {
            provider.NewPortAvailable += OnChildNewPortAvailable;
        }

        private void Detach(IPortProvider provider)
        {
            provider.NewPortAvailable -= OnChildNewPortAvailable;
        }

        /// <summary>
        /// Looks up the sender in whichever settings map is current, without taking the lock; a
        /// sender that is missing is logged and its port goes to neither event.
        /// </summary>
        private void OnChildNewPortAvailable(IPortProvider sender, INotifyPort port)
        {
            PmuConnSettings settings;
            if (_settingsByProvider.TryGetValue(sender, out settings))
            {
                NewPortAvailable?.Invoke(sender, port);
                NewPmuPortAvailable?.Invoke(sender, settings, port);
            }
            else
            {
                Log.Error($"Received new port from {sender}, but unable to find settings for this provider");
            }
        }

        /// <summary>
        /// Reconciles the children with the given list. Children whose settings are absent are
        /// removed unless their settings are Permanent, settings with no child get a new one, and
        /// both maps are then rebuilt and swapped in. Example: children for A, B (Permanent) and C,
        /// given settings [A, D, D], keep A and B, remove C, and create a single child for D,
        /// leaving A, B and D.
        /// </summary>
        public void UpdateProviders(IList<PmuConnSettings> settings, bool autostartNew = true, bool autostopOld = true)
        {
            if (_disposed) return;

            using (_disposeLock.Acquire())
            {
                if (_disposed) return;
                // A set makes the membership test for each existing child a constant-time lookup;
                // it relies on PmuConnSettings equality and hashing.
                var settingsHash = new HashSet<PmuConnSettings>(settings);
                var copy = new Dictionary<PmuConnSettings, IPortProvider>();
                var removedProviders = new List<IPortProvider>();
                foreach (var kvp in _providers)
                {
                    if (settingsHash.Contains(kvp.Key) || kvp.Key.Permanent)
                        copy[kvp.Key] = kvp.Value;
                    else
                        removedProviders.Add(kvp.Value);
                }

                // When autostopOld is false, removed providers are neither detached nor stopped,
                // so their events can still arrive and will be logged as having no settings.
                if (autostopOld)
                {
                    foreach (var removedProvider in removedProviders)
                    {
                        Detach(removedProvider);
                        if (_running) removedProvider.Stop();
                        removedProvider.Dispose();
                    }
                }

                var newProviders = new List<KeyValuePair<PmuConnSettings, IPortProvider>>();
                foreach (var setting in settings)
                {
                    // The second test stops duplicate entries in the input list from creating more
                    // than one provider.
                    if (!copy.ContainsKey(setting) && !newProviders.Any(p => p.Key.Equals(setting)))
                    {
                        // we don't already have a provider for this type of settings
                        try
                        {
                            var provider = PortProviderFactory.GetPortProvider(setting.Connection);
                            Attach(provider);
                            newProviders.Add(new KeyValuePair<PmuConnSettings, IPortProvider>(setting, provider));
                        }
                        catch (Exception ex)
                        {
                            // A failure from the factory or the subscription skips only this
                            // setting; the remaining settings are still processed.
                            Log.Error($"Unable to create port provider for ({setting})", ex);
                        }
                    }
                }

                var providersList = new Dictionary<PmuConnSettings, IPortProvider>();
                var settingsList = new Dictionary<IPortProvider, PmuConnSettings>();

                // Retained children go in first, then new ones; the two never share a key because
                // new settings were filtered against copy.
                foreach (var pair in copy)
                {
                    providersList[pair.Key] = pair.Value;
                    settingsList[pair.Value] = pair.Key;
                }

                foreach (var pair in newProviders)
                {
                    providersList[pair.Key] = pair.Value;
                    settingsList[pair.Value] = pair.Key;
                }

                _providers = providersList;
                _settingsByProvider = settingsList;

                // Only newly created children are started; retained children keep their current
                // state.
                if (autostartNew && _running)
                {
                    foreach (var newProvider in newProviders)
                    {
                        try
                        {
                            newProvider.Value.Start();
                        }
                        catch (Exception e)
                        {
                            // A child that fails to start stays registered in both maps.
                            Log.Error($"Unable to start port provider {newProvider.Value}", e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports the aggregate's own flag, not the state of any child.
        /// </summary>
        public bool IsActive => _running;

        public void Dispose()
        {
            if (_disposed) return;
            using (_disposeLock.Acquire())
            {
                if (_disposed) return;
                // Set before the children are disposed, so concurrent callers return at their
                // early checks from now on.
                _disposed = true;
                // Any exception from a child's Dispose is swallowed, so the map is still cleared
                // and Disposed is still raised.
                try
                {
                    foreach (var provider in _providers)
                    {
                        provider.Value.Dispose();
                    }
                }
                catch { }

                _providers.Clear();
            }
            // Raised after the lock is released, so handlers run without holding it.
            Disposed?.Invoke(this, EventArgs.Empty);
            GC.SuppressFinalize(this);
        }


        public IList<INotifyPort> GetAllAvailablePorts()
        {
            // Returns an empty list, not null, when disposed or when there are no children.
            if (_disposed) return new List<INotifyPort>(0);
            using (_disposeLock.Acquire())
            {
                if (_disposed || _providers.Count == 0) return new List<INotifyPort>(0);

                var providers = _providers;
                if (providers.Count == 1)
                {
                    // With exactly one child, that child's list is returned as given, with no new
                    // list built.
                    return providers.First().Value.GetAllAvailablePorts();
                }

                return providers.SelectMany(p => p.Value.GetAllAvailablePorts()).ToList();
            }
        }

        /// <summary>
        /// Starts every child and marks the aggregate running even if some children fail; a child
        /// whose Start throws is logged and then stopped.
        /// </summary>
        public void Start()
        {
            if (_disposed) return;
            if (_running) return;
            using (_disposeLock.Acquire())
            {
                if (_disposed) return;
                if (_running) return;
                var providers = _providers;

                foreach (var p in providers)
                {
                    try
                    {
                        p.Value.Start();
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error while starting one of child providers", ex);
                        p.Value.Stop();
                    }
                }
                _running = true;
            }
        }

        public void Stop()
        {
            if (_disposed) return;
            if (!_running) return;
            // Logged before the lock is taken, so the message can appear even when a concurrent
            // caller has already stopped the aggregate.
            Log.Info("Stopping PmuPortProvider...");
            using (_disposeLock.Acquire())
            {
                if (_disposed) return;
                if (!_running) return;
                var providers = _providers;

                // A failure is logged per child and does not prevent stopping the others or
                // clearing the running flag.
                foreach (var p in providers)
                {
                    try
                    {
                        p.Value.Stop();
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error while stopping one of child providers", ex);
                    }
                }
                _running = false;
            }
        }
    }
}
