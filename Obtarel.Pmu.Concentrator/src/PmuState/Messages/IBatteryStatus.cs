/*
 * Battery state in two layers. The public interface exposes voltage, charger status, the last
 * status change time and the estimated charge and time remaining, all read-only.
 */
using Obtarel.Diagnostics;
using Obtarel.Pmu.Entities;
using Obtarel.MathExt.Filters;
using System;

namespace Obtarel.Pmu.Concentrator.PmuState.Messages
{
    public interface IBatteryStatus
    {
        decimal BatteryVoltage { get; }
        ChargerStatus ChargerStatus { get; }
        DateTime TimeOfLastStatusChangedUTC { get; }
        double PercentRemaining { get; }
        TimeSpan TimeRemaining { get; }
    }

    /// <summary>
    /// Adds setters plus the charger-disconnect time, a voltage filter and a remaining-time
    /// calculator, which owning code keeps for internal use.
    /// </summary>
    internal interface IBatteryStatusInternal : IBatteryStatus
    {
        new decimal BatteryVoltage { get; set; }
        new ChargerStatus ChargerStatus { get; set; }
        new DateTime TimeOfLastStatusChangedUTC { get; set; }
        new double PercentRemaining { get; set; }
        new TimeSpan TimeRemaining { get; set; }
        DateTime TimeChargerDisconnectedUTC { get; set; }
        FilterHelper FilteredVoltage { get; }
        TimeRemainingCalculator TimeRemainingCalculator { get; set; }
    }
}
