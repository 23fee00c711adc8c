/*
 * Keeps a PMU's database records in step with its live context: each PropertyChanged event from
 * the context is matched by property name and compared with the PMU's last measurement group (or,
 * for the serial number, its device record), and a change is written only when the values differ.
 * All handling runs under one lock, which the asynchronous reverse-geocoder callback takes as
 * well, so writes for one PMU never interleave. Handlers are attached in the constructor and
 * removed by Stop, and every exception is logged instead of being passed back to the code that
 * raised the event.
 */
using System;
using System.ComponentModel;
using log4net;
using Obtarel.Pmu.Concentrator.GpsLocationTracking;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.PmuState
{
    /// <summary>
    /// This class persists PMU properties to the DB whenever they change. 
    /// </summary>
    class PmuStatePersister : IStoppable
    {
        private readonly PmuLog Log;
        private readonly IPmuContext _ctx;
        private readonly object _updateLock = new object();
        private readonly IRepoFactory _repoFactory;


        /// <summary>
        /// The context is null-checked but the repo factory is stored as given; the handler is
        /// attached last, so an event can only reach it once the logger and fields are set.
        /// </summary>
        internal PmuStatePersister(IPmuContext ctx, IRepoFactory repo)
        {
            ctx.ThrowIfNull("ctx");
            _ctx = ctx;
            _repoFactory = repo;
            Log = _ctx.CreateLogger(LogManager.GetLogger(typeof(PmuStatePersister)));
            AttachHandlers();
        }



        private void AttachHandlers()
        {
            _ctx.PropertyChanged += context_PropertyChanged;
        }


        private void DetachHandlers()
        {
            _ctx.PropertyChanged -= context_PropertyChanged;
        }


        /// <summary>
        /// Each branch returns early for null or invalid values, so an unusable reading never
        /// overwrites the stored one. A return inside the try leaves the whole handler, which is
        /// harmless because an event carries one property name.
        /// </summary>
        void context_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Serialises concurrent events and the geocoder callback, so a group is never read and
            // changed by two threads at once.
            lock (_updateLock)
            {
                try
                {
                    if (e.PropertyName == "Name")
                    {
                        // A cleared name is only logged; the stored group keeps its previous name.
                        if (_ctx.Name.IsNullOrEmpty())
                        {
                            Log.Info("Name has changed to 'null'");
                            return;
                        }
                        var name = _ctx.Name;
                        var repo = _repoFactory.GetSelfManagedRepo<ICachedMeasurementGroupRepo>();
                        var lastGroup = repo.GetLastMeasurementGroupForDevice(_ctx.PmuId);

                        if (!name.IsNullOrEmpty() && name != lastGroup.Name)
                        {
                            Log.Info("PMU name changed to " + name + ", creating new meas. group");
                            // The change is passed as an action on the last group; the repo
                            // decides how it is applied.
                            repo.ChangeLastGroupForPmu(_ctx.PmuId, g => g.ChangeName(name));
                        }
                        else
                        {
                            Log.Debug("Name has not changed");
                        }
                    }

                    if (e.PropertyName == "GpsLocation")
                    {
                        if (_ctx.GpsLocation.IsInvalid())
                        {
                            Log.Info("GpsLocation has changed to 'invalid'");
                            return;
                        }

                        var repo = _repoFactory.GetSelfManagedRepo<ICachedMeasurementGroupRepo>();
                        var lastGroup = repo.GetLastMeasurementGroupForDevice(_ctx.PmuId);

                        // Compared with a tolerance instead of exact equality, so a slightly
                        // different fix does not count as a move.
                        if (!_ctx.GpsLocation.IsAlmostEqualTo(lastGroup.Location))
                        {
                            Log.Info("Location has changed from {0} to {1}, creating new measurement group"
                                .FormatWith(lastGroup.Location, _ctx.GpsLocation));
                            repo.ChangeLastGroupForPmu(_ctx.PmuId, g => g.ChangeLocation(_ctx.GpsLocation));
                        }
                        else
                        {
                            Log.Debug("Location has not changed since last request");
                        }


                        // Update address by reverse geocoding
                        Log.Debug("Running reverse geocoder");
                        // The clone fixes the coordinates that were asked for; the callback
                        // compares against it, so an address that arrives after the PMU has moved
                        // is dropped.
                        var requested = _ctx.GpsLocation.Clone();
                        ReverseGeocoder.UpdateAddressAsync(requested, addr =>
                        {
                            // The callback runs later on another thread, so it takes the same lock
                            // and reads the context's current location afresh.
                            lock (_updateLock)
                            {
                                var gps = _ctx.GpsLocation;
                                // The address is written only if it is non-empty, differs from the
                                // stored one, the location has a non-zero Id, and the location is
                                // still almost equal to the one that was requested.
                                if (!addr.IsNullOrEmpty() && addr != gps.Address && gps.Id != 0
                                    && gps.IsAlmostEqualTo(requested))
                                {
                                    Log.Debug("Updated address is ", addr ?? "null");
                                    gps.Address = addr;
                                    _repoFactory.WithinSession<IGpsLocationRepo>(r => r.Update(gps));
                                }
                            }
                        });
                    }

                    if (e.PropertyName == "GridFrequency")
                    {
                        // Only 50 and 60 are accepted; a reading of 0 or 59, for example, is
                        // logged as a warning and the stored value is kept.
                        if (_ctx.GridFrequency != 50
                            && _ctx.GridFrequency != 60)
                        {
                            Log.Warn("Grid frequency has changed to invalid: ", _ctx.GridFrequency.ToString());
                            return;
                        }

                        var repo = _repoFactory.GetSelfManagedRepo<ICachedMeasurementGroupRepo>();
                        var lastGroup = repo.GetLastMeasurementGroupForDevice(_ctx.PmuId);
                        if (_ctx.GridFrequency != lastGroup.GridFreq)
                        {
                            Log.Warn("WARNING! Grid frequency has changed from ", lastGroup.GridFreq.ToString(), " to ", _ctx.GridFrequency.ToString());
                            repo.ChangeLastGroupForPmu(_ctx.PmuId, g => g.ChangeGrid(_ctx.GridFrequency));
                        }
                        else
                        {
                            Log.Debug("Grid frequency has not changed since last request");
                        }
                    }

                    if (e.PropertyName == "Functions")
                    {
                        var repo = _repoFactory.GetSelfManagedRepo<ICachedMeasurementGroupRepo>();
                        var lastGroup = repo.GetLastMeasurementGroupForDevice(_ctx.PmuId);
                        // Uses the type's own Equals, so whether two function sets match depends
                        // on that implementation.
                        if (!_ctx.Functions.Equals(lastGroup.DeviceFunctions))
                        {
                            Log.Info("DeviceFunctions have changed from ", lastGroup.DeviceFunctions, " to ", _ctx.Functions);
                            repo.ChangeLastGroupForPmu(_ctx.PmuId, g => g.ChangeFunctions(_ctx.Functions));
                        }
                        else
                        {
                            Log.Debug("DeviceFunctions have not changed since last request");
                        }
                    }

                    if (e.PropertyName == "ObtarelLink")
                    {
                        // No link object means nothing to compare, so neither modem functions nor
                        // modem firmware are touched.
                        if (_ctx.ObtarelLink == null)
                            return;

                        var repo = _repoFactory.GetSelfManagedRepo<ICachedMeasurementGroupRepo>();
                        var lastGroup = repo.GetLastMeasurementGroupForDevice(_ctx.PmuId);
                        var func = _ctx.ObtarelLink.Functions;
                        if (!func.Equals(lastGroup.ModemFunctions))
                        {
                            Log.Info("ModemFunctions have changed from ", lastGroup.ModemFunctions, " to ", func);
                            // Modem functions and modem firmware are checked separately, so one
                            // event can cause two changes to the last group.
                            repo.ChangeLastGroupForPmu(_ctx.PmuId, g => g.ChangeModemFunctions(func));
                        }
                        else
                        {
                            Log.Debug("ModemFunctions have not changed since last request");
                        }

                        var modfw = _ctx.ObtarelLink.FwVersion;
                        // Returning here leaves the functions update above in place; only the
                        // firmware comparison is skipped.
                        if (modfw == null || modfw.IsValid() == false)
                        {
                            return;
                        }

                        if (!modfw.IsEqualTo(lastGroup.ModemFw))
                        {
                            Log.Info("ModemFw version has changed from ", lastGroup.ModemFw, " to ", modfw);
                            repo.ChangeLastGroupForPmu(_ctx.PmuId, g => g.ChangeModemFwVersion(modfw));
                        }
                        else
                        {
                            Log.Debug("ModemFw version has not changed since last request");
                        }
                    }

                    if (e.PropertyName == "Properties")
                    {
                        var repo = _repoFactory.GetSelfManagedRepo<ICachedMeasurementGroupRepo>();
                        var lastGroup = repo.GetLastMeasurementGroupForDevice(_ctx.PmuId);
                        if (!_ctx.Properties.Equals(lastGroup.PmuProperties))
                        {
                            Log.Info("PmuProperties have changed from ", lastGroup.PmuProperties, " to ", _ctx.Properties);
                            repo.ChangeLastGroupForPmu(_ctx.PmuId, g => g.ChangeProperties(_ctx.Properties));
                        }
                        else
                        {
                            Log.Debug("PmuProperties have not changed since last request");
                        }
                    }

                    if (e.PropertyName == "AlternativeId")
                    {
                        var repo = _repoFactory.GetSelfManagedRepo<ICachedMeasurementGroupRepo>();
                        var lastGroup = repo.GetLastMeasurementGroupForDevice(_ctx.PmuId);
                        if (!_ctx.AlternativeId.Equals(lastGroup.AlternativeId))
                        {
                            Log.Info("PmuProperties have changed from ", lastGroup.AlternativeId, " to ", _ctx.AlternativeId);
                            repo.ChangeLastGroupForPmu(_ctx.PmuId, g => g.ChangeAltId(_ctx.AlternativeId));
                        }
                        else
                        {
                            Log.Debug("PmuProperties have not changed since last request");
                        }
                    }

                    if (e.PropertyName == "FwVersion")
                    {
                        // An invalid firmware version is logged and ignored, so the stored version
                        // stays.
                        if (!_ctx.FwVersion.IsValid())
                        {
                            Log.Warn("FwVersion has changed to 'invalid'");
                            return;
                        }
                        var repo = _repoFactory.GetSelfManagedRepo<ICachedMeasurementGroupRepo>();
                        var lastGroup = repo.GetLastMeasurementGroupForDevice(_ctx.PmuId);
                        if (!_ctx.FwVersion.IsEqualTo(lastGroup.Fw))
                        {
                            Log.Info("Fw version has changed from ", lastGroup.Fw, " to ", _ctx.FwVersion);
                            repo.ChangeLastGroupForPmu(_ctx.PmuId, g => g.ChangeFwVersion(_ctx.FwVersion));
                        }
                        else
                        {
                            Log.Debug("Fw version has not changed since last request");
                        }
                    }

                    if (e.PropertyName == "SerialNumber")
                    {
                        // The serial number lives on the device record instead of the measurement
                        // group, so the device repo is used; the variable name lastGroup refers to
                        // that device.
                        var repo = _repoFactory.GetSelfManagedRepo<ICachedPmuDeviceRepo>();
                        var lastGroup = repo.GetOrCreatePmuDeviceByNetworkId(_ctx.PmuId);
                        // The raw values are compared first, then again after treating null as
                        // empty and trimming. For example, a stored "AB12 " and a current "AB12"
                        // match once trimmed, so nothing is written; null and "" also match.
                        if (lastGroup.Serial != _ctx.SerialNumber)
                        {
                            string last = (lastGroup.Serial ?? "").Trim();
                            string current = (_ctx.SerialNumber ?? "").Trim();
                            if (last != current)
                            {
                                Log.Info("Serial Number has changed from ", last, " to ", current);
                                // The trimmed value is what gets stored.
                                repo.UpdatePmuProperties(_ctx.PmuId, p => p.Serial = current);
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Errors are swallowed after logging, so one failed update doesn't reach the
                    // event's sender and later events are still handled.
                    Log.Error(ex);
                }
            }
        }

        /// <summary>
        /// Only unsubscribes from the context; later property changes are no longer persisted.
        /// </summary>
        public void Stop()
        {
            DetachHandlers();
        }
    }
}
