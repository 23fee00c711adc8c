/*
 * Holds a device's last known GPS location and sync status, starting with the invalid location and
 * status Off. Setting Location also stamps TimeLastRefreshed with the current time. That time is
 * stored as a long and accessed through Interlocked, so a reader on another thread always sees a
 * whole value.
 */
using System;
using System.Threading;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.GpsLocationTracking
{
    public class GpsState : IGpsStateInternal
    {
        private GpsLocation _location;
        public GpsLocation Location 
        { 
            get
            {
                return _location;
            }
            set
            {
                _location = value;
                TimeLastRefreshed = TimeProvider.UtcNow;
            }
        }

        public GpsStatus SyncStatus { get; set; }

        private long _timeLastRefreshed;
        public DateTime TimeLastRefreshed
        {
            get { return DateTime.FromBinary(Interlocked.Read(ref _timeLastRefreshed)); }
            protected set { Interlocked.Exchange(ref _timeLastRefreshed, value.ToBinary()); }
        }

        public GpsState()
        {
            _location = GpsLocation.Invalid;
            SyncStatus = GpsStatus.Off;
        }
    }
}
