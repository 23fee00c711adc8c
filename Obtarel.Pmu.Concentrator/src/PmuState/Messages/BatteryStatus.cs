using System;
using Obtarel.Pmu.Entities;
using Obtarel.Core;
using Obtarel.MathExt.Filters;
using Obtarel.Diagnostics;


namespace Obtarel.Pmu.Concentrator.PmuState.Messages
{
    /// <summary>
    /// Mutable battery snapshot for one device; the voltage filter lives as long as the instance.
    /// </summary>
    public class BatteryStatus : IBatteryStatusInternal
    {
        /// <summary>
        /// First-order filter so single noisy voltage readings do not jump the estimate.
        /// </summary>
        readonly FilterHelper _pt1Filter = new FilterHelper(new PT1Filter(30, 0));

        public BatteryStatus()
        {
        }

        /// <summary>
        /// Shared sentinel instance; callers must not modify it, since every user of Undefined sees
        /// the change.
        /// </summary>
        static readonly BatteryStatus _undefined = new BatteryStatus() { BatteryVoltage = 0.0M, ChargerStatus = ChargerStatus.Invalid};
        public static BatteryStatus Undefined { get { return _undefined; } }

        /// <summary>Voltage</summary>
        public decimal BatteryVoltage { get; set; }

        /// <summary>Last known charger status.</summary>
        public ChargerStatus ChargerStatus { get; set; }

        /// <summary>DispatcherTime this machine reported the ObtarelLink device had this Battery Voltage Status.</summary>
        public DateTime TimeOfLastStatusChangedUTC { get; set; }

        /// <summary>Time the device was disconnected from charger.</summary>
        public DateTime TimeChargerDisconnectedUTC { get; set; }

        /// <summary>Battery percent remaining</summary>
        public double PercentRemaining { get; set; }

        
        /// <summary>Negative time remaining? (Too small to measure or we are charging)</summary>
        public TimeSpan TimeRemaining { get; set; }

        /// <summary>Filter for the battery voltage, next to last battery percent remaining estimation done</summary>
        public FilterHelper FilteredVoltage { get { return _pt1Filter; } }

        /// <summary>Calculator used for TimeRemaining calculation</summary>
        public TimeRemainingCalculator TimeRemainingCalculator { get; set; }
    }

    /// <summary>Extension methods for the battery status class.</summary>
    public static class IBatteryStatusExt
    {
        /// <summary>
        /// Tests by value rather than by reference, so any status with zero voltage and Invalid
        /// charger counts as undefined, not only the shared instance.
        /// </summary>
        public static bool IsUndefined(this IBatteryStatus @this)
        {
            return @this.BatteryVoltage == 0.0M && @this.ChargerStatus == ChargerStatus.Invalid;
        }
    }


}
