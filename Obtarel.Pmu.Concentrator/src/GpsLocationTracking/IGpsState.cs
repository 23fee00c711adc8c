/*
 * GPS location, sync status and last refresh time; the internal interface makes location and
 * status writable but not the refresh time.
 */
using Obtarel.Pmu.Entities;
using System;

namespace Obtarel.Pmu.Concentrator.GpsLocationTracking
{
    public interface IGpsState
    {
        GpsLocation Location { get; }
        GpsStatus SyncStatus { get; }
        DateTime TimeLastRefreshed { get; }
    }

    internal interface IGpsStateInternal : IGpsState
    {
        new GpsLocation Location { get; set; }
        new GpsStatus SyncStatus { get; set; }
    }
}
