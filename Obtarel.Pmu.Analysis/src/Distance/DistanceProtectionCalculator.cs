/*
 * Classifies a line fault from two phasor samples: a current one and a pre-fault one taken a fixed
 * time back in a trend. Each public classifier first rejects weak signals. It then marks a trigger
 * per phase in a four-slot array, where slots 1 to 3 are the phases and slot 0 is unused. The
 * trigger comes from current rise, the quadrilateral impedance zone, the voltage/current level and
 * angle, or differential current. The count of triggers and the last triggered phase go to one
 * shared step, which picks the fault type and orders the phases by current magnitude.
 * GetCommonQuantities builds the loop voltage and current for a chosen fault, which feed the zone
 * test and the impedance and arc formulas.
 */
namespace Obtarel.Pmu.Analysis.Distance {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Obtarel.Extensions;
  using Obtarel.MathExt;
  using Obtarel.Pmu.Analysis.Differential;
  using Obtarel.Pmu.Entities;

  public class DistanceProtectionCalculator {
    /// <summary>
    /// Supplies every threshold, the line impedance Zd, the zone limits and the earth impedance
    /// factor used below.
    /// </summary>
    private readonly DistanceProtectionSettings _distSett;
    /// <summary>
    /// Used only by the differential classifier to decide whether a phase's current difference
    /// triggers.
    /// </summary>
    private readonly DiffThresholdSettings      _diffSett;

    internal static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(DistanceProtectionCalculator));

    public DistanceProtectionSettings DistSettings {
      get {
        return this._distSett;
      }
    }

    public DiffThresholdSettings DiffSettings {
      get {
        return this._diffSett;
      }
    }

    public DistanceProtectionCalculator(DistanceProtectionSettings distSett, DiffThresholdSettings diffSett) {
      this._distSett = distSett;
      this._diffSett = diffSett;
    }

    /// <summary>
    /// Needs at least two samples. The last sample is "now". The pre-fault sample is the newest one
    /// at or before now's timestamp minus 2000000. If no sample is that old, the first sample is
    /// used.
    /// </summary>
    public FaultSnapshot CreateFaultSnapshotFromTrend(IReadOnlyList<IMeasurement> data) {
      if (data == null || data.Count < 2) {
        throw new System.ArgumentException("Not enough data to create fault snapshot");
      }
      IMeasurement prefault = data[0];
      IMeasurement now = data.Last();
      if (data.Count > 2) {
        long target = now.Timestamp - 2000000;
        int i = data.Count - 1;
        // Walks back from the newest sample and stops at the first index whose timestamp is not
        // after the target. If every sample is newer, it stops at -1.
        for (; i >= 0 && data[i].Timestamp > target; --i) {
          // Search for data where timestamp is less than current minus 0.2 s ago
        }
        // Index 0 is already the default, so only a later hit needs to replace it.
        if (i > 0) {
          // Found search target
          prefault = data[i];
        }
      }
      else {
        Log.Warn("CreateFaultSnapshotFromTrend: only 2 data samples");
      }
      Log.Debug(string.Format("CreateFaultSnapshotFromTrend: Now.Time = {0} - Prefault.Time = {1}", now.Timestamp.AsDTString(), prefault.Timestamp.AsDTString()));
      var faultData = new FaultSnapshot(now, prefault);
      return faultData;
    }

    /// <summary>
    /// Phase-to-earth uses the faulted phase's voltage and a compensated current. Any other type
    /// uses the difference of Phase1 and Phase2 voltages and currents, so those types must carry a
    /// Phase2 or Value throws. Pre-fault values stay null when no pre-fault current exists.
    /// </summary>
    public FaultQuantities GetCommonQuantities(FaultSnapshot faultData, DistanceFault fault) {
      byte phase = fault.Phase1;
      Vector uL = faultData.Now.Voltage[phase];
      Vector iL = faultData.Now.Current[phase];
      Vector? iLpre = faultData.Prefault?.Current?[phase];
      if (Log.IsDebugEnabled) {
        Log.Debug(string.Format("GetCommonQuantities {0} L{1} uL={2}={3}, iL{4}={5}", fault.Type, fault.Phase1, fault.Phase1, uL, fault.Phase1, iL));
      }
      Vector io = faultData.Now.Io;
      if (Log.IsDebugEnabled) {
        Log.Debug(string.Format("GetCommonQuantities {0} L{1} i0={2}", fault.Type, fault.Phase1, io));
      }
      if (fault.Type == DistanceFaultType.PhaseToEarth) {
        // Earth loop current adds ImpedanceFactor times three times Io. For example, a factor of
        // 0.5 with Io = 100 adds 150 to iL.
        var ig = iL + _distSett.ImpedanceFactor * 3.0 * io;
        // The change is taken on the raw phase current, without the Io term.
        var deltaIg = iLpre.HasValue ? iL - iLpre.Value : (Vector?)null;
        if (Log.IsDebugEnabled) {
          Log.Debug(string.Format("  GetCommonQuantities {0} _sett.ImpedanceFactor={1} ig={2}", fault.Type, _distSett.ImpedanceFactor, ig));
        }
        return new FaultQuantities(faultData, uL, ig, deltaIg, io);
      }
      else {
        byte otherPhase = fault.Phase2.Value;
        Vector uLp = faultData.Now.Voltage[otherPhase];
        Vector iLp = faultData.Now.Current[otherPhase];
        Vector? iLpPre = faultData.Prefault?.Current?[otherPhase];
        // For phase loops this holds the change of the loop current (Phase1 minus Phase2) since
        // the pre-fault sample.
        Vector? dut = iLpre.HasValue && iLpPre.HasValue
          ? (iL - iLp) - (iLpre.Value - iLpPre.Value)
          : (Vector?)null;
        return new FaultQuantities(faultData, uL - uLp, iL - iLp, dut, io);
      }
    }

    /// <summary>
    /// Returns true, and blocks classification, if all three present voltages are under 1 % of
    /// nominal. With a pre-fault sample, it also returns true if all pre-fault currents are under
    /// 0.1 % of nominal current, if all present currents are under the snapshot's
    /// PrefaultNominalCurrent, or if all pre-fault voltages are under 1 % of nominal.
    /// </summary>
    private bool SignalLevelTooLow(FaultSnapshot faultData) {
      if (faultData.Now.Voltage.All(v => v.Abs < _distSett.NominalPhaseVoltage * 0.01)) { Log.Debug("SignalLevelTooLow (voltage)"); return true; }
      if (faultData.Prefault != null) {
        if (faultData.Prefault.Current.All(c => c.Abs < _distSett.NominalCurrent * 0.001)) { Log.Debug("SignalLevelTooLow (prefault current)"); return true; }
        if (faultData.Now.Current.All(c => c.Abs < faultData.PrefaultNominalCurrent)) { Log.Debug("SignalLevelTooLow (current vs prefault)"); return true; }
        if (faultData.Prefault.Voltage.All(v => v.Abs < _distSett.NominalPhaseVoltage * 0.01)) { Log.Debug("SignalLevelTooLow (prefault voltage)"); return true; }
      }
      return false;
    }

    private static void Swap<T>(ref T a, ref T b) {
      T temp = a;
      a = b;
      b = temp;
    }

    /// <summary>
    /// Turns per-phase triggers into a fault. One phase gives phase-to-earth on faultPhase. Two
    /// phases give a phase pair with the larger current first. Any larger count gives three-phase
    /// with all phases sorted by current.
    /// </summary>
    private DistanceFault GetFaultType(DistanceEventCriteria criteria, FaultSnapshot faultData, bool[] triggers, int numActivePhases, byte faultPhase) {
      // Default value returned in all error cases
      var defaultFaultValue = new DistanceFault(criteria, DistanceFaultType.None, 0, null, null);
      if (numActivePhases == 0) {
        return defaultFaultValue; // Error: no phases active
      }
      else if (numActivePhases == 1) {
        return new DistanceFault(criteria, DistanceFaultType.PhaseToEarth, faultPhase, null, null);
      }
      if (numActivePhases == 2) {
        // The earth is taken as absent when Io is below 20 % of PrefaultNominalCurrent.
        var isWithoutEarth = faultData.Now.Io.Abs < faultData.PrefaultNominalCurrent * 0.2;
        // faultPhase is the highest triggered phase, so the first true slot gives the other, lower
        // one.
        byte otherPhase = (byte)triggers.IndexOf(true);
        var type = isWithoutEarth
          ? DistanceFaultType.PhaseToPhase
          : DistanceFaultType.PhaseToPhaseEarth;
        // Example: L1 and L3 triggered, |I1| = 800 and |I3| = 1200. Here otherPhase = 1 and
        // faultPhase = 3, and since 800 < 1200 they swap, so Phase1 = 3 and Phase2 = 1.
        if (faultData.Now.Current[otherPhase].Abs < faultData.Now.Current[faultPhase].Abs) {
          // Swap
          Swap(ref otherPhase, ref faultPhase);
        }
        var distFault = new DistanceFault(criteria, type, otherPhase, faultPhase, null);
        return distFault;
      }
      var pair1 = Tuple.Create((byte)1, faultData.Now.Current[1].Abs);
      var pair2 = Tuple.Create((byte)2, faultData.Now.Current[2].Abs);
      var pair3 = Tuple.Create((byte)3, faultData.Now.Current[3].Abs);
      // Three compare-and-swap steps sort the phases by current, highest first. For |I| = 100,
      // 300, 200 the steps give (2,1,3), then (2,3,1), then no change, so the order is 2, 3, 1.
      if (pair1.Item2 < pair2.Item2) { Swap(ref pair1, ref pair2); };
      if (pair2.Item2 < pair3.Item2) { Swap(ref pair2, ref pair3); };
      if (pair1.Item2 < pair2.Item2) { Swap(ref pair1, ref pair2); };
      var threePhaseFault = new DistanceFault(criteria, DistanceFaultType.ThreePhase, pair1.Item1, pair2.Item1, pair3.Item1);
      return threePhaseFault;
    }

    /// <summary>
    /// A phase triggers when its present current is at least HighCurrentThreshold times its
    /// pre-fault current. For example, with a threshold of 2, a pre-fault current of 300 needs 600.
    /// </summary>
    public DistanceFault GetFaultTypeUsingCurrent(FaultSnapshot faultData) {
      if (SignalLevelTooLow(faultData)) {
        return new DistanceFault(DistanceEventCriteria.None, DistanceFaultType.None, 0, null, null);
      }

      int numActivePhases = 0;
      var triggers = new bool[4];
      byte faultPhase = 0;
      for (byte phase = 1; phase <= 3; phase++) {
        // Check current level of phase
        var phaseCurrentLarge = faultData.Now.Current[phase].Abs >= faultData.Prefault.Current[phase].Abs * _distSett.HighCurrentThreshold;
        if (phaseCurrentLarge) {
          if (Log.IsDebugEnabled) {
            Log.Debug(string.Format("GetFaultTypeUsingCurrent L{0} current large ({1} A >> threshold {2} * {3})", phase, faultData.Now.Current[phase].Abs, faultData.Prefault.Current[phase].Abs, _distSett.HighCurrentThreshold));
          }
          triggers[phase] = true;
          ++numActivePhases;
          faultPhase = phase; // Fault in this phase, assuming single phase fault
        }
      }
      return GetFaultType(DistanceEventCriteria.CurrentLevel, faultData, triggers, numActivePhases, faultPhase);
    }

    /// <summary>
    /// Uses only the first zone. Earth loops are tested first, and any hit decides the result
    /// through GetFaultType. Only when no earth loop is inside are the three phase loops L1-L2,
    /// L2-L3 and L3-L1 tested.
    /// </summary>
    public DistanceFault GetFaultTypeUsingQuadrilateral(FaultSnapshot faultData) {
      if (SignalLevelTooLow(faultData)) {
        var fault = new DistanceFault(DistanceEventCriteria.None, DistanceFaultType.None, 0, null, null);
        return fault;
      }
      ZoneLimits zone = _distSett.ZoneLimits[0];
      int numActivePhases = 0;
      var triggers = new bool[4];
      byte faultPhase = 0;
      // Phase to earth
      for (byte phase = 1; phase <= 3; phase++) {
        var distFault = new DistanceFault(DistanceEventCriteria.Quadrilateral, DistanceFaultType.PhaseToEarth, phase, null, null);
        FaultQuantities q = GetCommonQuantities(faultData, distFault);
        if (IsInternalEvent(q.U, q.I, _distSett.Zd, zone, false)) {
          triggers[phase] = true;
          ++numActivePhases;
          faultPhase = phase; // Fault in this phase, assuming single phase fault
          if (Log.IsDebugEnabled) {
            Log.Debug(string.Format("GetFaultTypeUsingQuadrilateral L{0}-E uiphi/internal event ACTIVE", phase));
          }
        }
      }
      if (numActivePhases > 0) {
        return GetFaultType(DistanceEventCriteria.Quadrilateral, faultData, triggers, numActivePhases, faultPhase);
      }
      bool anyPhasePairActive = false;
      for (byte l = 1; l <= 3; l++) {
        // Wraps L3 back to L1, so the third pair is L3-L1.
        byte k = (l == 3) ? (byte)1 : (byte)(l + 1);
        var distFault = new DistanceFault(DistanceEventCriteria.Quadrilateral, DistanceFaultType.PhaseToPhase, l, k, null);
        FaultQuantities q = GetCommonQuantities(faultData, distFault);
        if (IsInternalEvent(q.U, q.I, _distSett.Zd, zone, true)) {
          // A pair marks both of its phases. Two overlapping pairs, such as L1-L2 and L2-L3, mark
          // all three and give a three-phase fault.
          triggers[l] = true;
          triggers[k] = true;
          anyPhasePairActive = true;
          faultPhase = Math.Max(l, k);
          if (Log.IsDebugEnabled) {
            Log.Debug(string.Format("GetFaultTypeUsingQuadrilateral L{0}-L{1} uiphi/internal event ACTIVE", l, k));
          }
        }
      }
      if (!anyPhasePairActive) {
        var fault = new DistanceFault(DistanceEventCriteria.Quadrilateral, DistanceFaultType.None, 0, null, null);
        return fault;
      }
      // Counts the marked phases, not the active pairs, because pairs share phases.
      var numPhasesActiveTotal = triggers.Where(a => a).Count();
      var type = GetFaultType(DistanceEventCriteria.Quadrilateral, faultData, triggers, numPhasesActiveTotal, faultPhase);
      return type;
    }

    /// <summary>
    /// A phase triggers when IsUIPhiSatisfied accepts its own voltage and current. The result is
    /// then classified like the current-level method.
    /// </summary>
    public DistanceFault GetFaultTypeUsingUIPhi(FaultSnapshot faultData) {
      if (this.SignalLevelTooLow(faultData)) {
        return new DistanceFault(DistanceEventCriteria.None, DistanceFaultType.None, 0, null, null);
      }
      int numActivePhases = 0;
      var triggers = new bool[4];
      byte faultPhase = 0;
      for (byte phase = 1; phase <= 3; phase++) {
        Vector u = faultData.Now.Voltage[phase];
        Vector i = faultData.Now.Current[phase];
        if (IsUIPhiSatisfied(u, i)) {
          triggers[phase] = true;
          ++numActivePhases;
          faultPhase = phase; // Fault in this phase, assuming single phase fault
          if (Log.IsDebugEnabled) {
            Log.Debug(string.Format("GetFaultTypeUsingUIPhi L{0} uiphi/internal event ACTIVE", phase));
          }
        }
      }
      return GetFaultType(DistanceEventCriteria.VoltageCurrentAngle, faultData, triggers, numActivePhases, faultPhase);
    }

    /// <summary>
    /// Both snapshots must pass the signal check. Each phase compares the left and right present
    /// currents, and the earth current and phase ordering for the result come from the left
    /// snapshot only.
    /// </summary>
    public DistanceFault GetFaultTypeUsingDiff(FaultSnapshot left, FaultSnapshot right) {
      if (this.SignalLevelTooLow(left) || this.SignalLevelTooLow(right)) {
        return new DistanceFault(DistanceEventCriteria.None, DistanceFaultType.None, 0, null, null);
      }
      int numActivePhases = 0;
      var triggers = new bool[4];
      byte faultPhase = 0;
      for (byte phase = 1; phase <= 3; phase++) {
        var diff = new CurrentDiff(left.Now.Current[phase], right.Now.Current[phase]);
        if (diff.IsTriggered(_diffSett)) {
          triggers[phase] = true;
          ++numActivePhases;
          faultPhase = phase; // Fault in this phase, assuming single phase fault
          if (Log.IsDebugEnabled) {
            Log.Debug(string.Format("GetFaultTypeUsingDiff L{0} uiphi ACTIVE", phase));
          }
        }
      }
      return GetFaultType(DistanceEventCriteria.CurrentDiff, left, triggers, numActivePhases, faultPhase);
    }

    public Vector GetLoopImpedance(FaultSnapshot data, FaultQuantities q, DistanceFault fault, Vector m) {
      // Result is the complex ratio of loop voltage to loop current.
      Vector z = q.U / q.I;
      return z;
    }

    public Vector GetArcVoltage(FaultSnapshot data, FaultQuantities q, DistanceFault fault, Vector m) {
      // Subtracts the line drop up to fraction m of Zd from the loop voltage, leaving the voltage
      // across the fault.
      return q.U - m * _distSett.Zd * q.I;
    }

    public Vector GetArcImpedance(FaultQuantities g, FaultQuantities h, DistanceFault fault, Vector mV) {
      // Same voltage as GetArcVoltage for g, divided by the sum of the g and h currents.
      return (g.U - mV * _distSett.Zd * g.I) / (g.I + h.I);
    }

    /// <summary>
    /// Tests the loop impedance U/I against a quadrilateral. The current must reach the starter low
    /// limit. An impedance below 1 % of |Zd| counts at once. Otherwise the reactance must not pass
    /// XD, the angle must lie between -BottomAngleDeg and LeftAngleDeg, and the point must lie left
    /// of the resistive reach line.
    /// </summary>
    public bool IsInternalEvent(Vector u, Vector i, Vector zd, ZoneLimits zone, bool phaseToPhase) {
      if (i.Abs < _distSett.StarterStageCurrentLowAmps) {
        // Skip low current signals
        return false;
      }
      Vector zloop = u / i;
      if (zloop.Abs < _distSett.Zd.Abs * 0.01) {
        // Short circuit event
        return true;
      }
      if (zloop.Imag > zone.XD) {
        // Impedance is beyond the reactive reach, no trigger
        return false;
      }
      const double DegRad = 180 / Math.PI;
      double angle = zloop.Angle;
      // Converts the degree limits to radians to match the Angle of zloop.
      var wedgeRange = new double[] { -zone.BottomAngleDeg / DegRad, zone.LeftAngleDeg / DegRad };
      bool insideAngleRange = wedgeRange[0] < angle && angle < wedgeRange[1];
      if (!insideAngleRange) {
        // Voltage/current angle is outside angle slope, no trigger
        return false;
      }
      // Reached only after the angle check, so only negative resistance that also meets the angle
      // limits is accepted here.
      if (zloop.Real < 0.0) {
        // Negative Re(Zn) is internal. Might be useful for series compensated lines.
        return true;
      }
      // Fault is inside the 3 closing lines...
      var lineLimit = phaseToPhase ? zone.RFPP : zone.RFPE;
      var angleDiv = zd.Imag / zd.Real;
      var linePoint0 = -lineLimit * angleDiv;
      var linePoint = zloop.Real * angleDiv + linePoint0;
      var isOnCorrectRSide = zloop.Imag > linePoint;
      return isOnCorrectRSide;
    }

    /// <summary>
    /// Below the low current limit this always returns false. At or above the high limit it always
    /// returns true. Between these, voltage thresholds that rise linearly with (I - Imin) decide
    /// whether to return false, return true, or fall back to the angle window.
    /// </summary>
    public bool IsUIPhiSatisfied(Vector u, Vector i) {
      double iabs = i.Abs;
      double imin = _distSett.StarterStageCurrentLowAmps;
      if (iabs < imin) {
        if (Log.IsDebugEnabled) {
          Log.Debug(string.Format("IsUIPhiSatisfied 1: false iabs < imin {0:0.0} < {1:0.0}", iabs, imin));
        }
        return false;
      }
      double unormrad = PhasorCalculator.NormalizeAngleRadian(u.Angle - i.Angle);
      // A negative difference is shifted up by π, so -100° becomes 80° before the window test.
      if (unormrad < 0.0) unormrad += Math.PI;
      bool angRange = _distSett.StarterStageMinAngleRad < unormrad && unormrad < _distSett.StarterStageMaxAngleRad;
      const bool defAngRange = true;
      double imaxU = _distSett.StarterStageCurrentHighAmps;
      if (iabs >= imaxU) {
        if (Log.IsDebugEnabled) {
          Log.Debug(string.Format("IsUIPhiSatisfied 2: {3} iabs >= imax {0:0.0} < {1:0.0}, angle = {2:0.0}", iabs, imaxU, unormrad / Math.PI * 180, defAngRange));
        }
        return defAngRange;
      }
      double uabs = u.Abs;
      double imid = _distSett.StarterStageCurrentMidAmps;
      double uThresh2 = _distSett.StarterStageVoltageHighVolts;
      double uThresh1 = _distSett.StarterStageVoltageLowVolts;
      // Current above the low limit scales both slope thresholds. Example: Imin = 100, I = 300,
      // VoltageLow = 20000, slope1 = 100 and slope2 = 50 give thresholds 40000 and 30000.
      double ilimnow = iabs - imin;
      if (iabs >= imid) {
        if (uabs > uThresh2) {
          if (Log.IsDebugEnabled) {
            Log.Debug(string.Format("IsUIPhiSatisfied 3: {0} iabs >= imid, uabs > umax; {1:0.0} >= {2:0.0}, {3:0.0} < {4:0.0}, angle = {5:0.0}", angRange, iabs, imid, uabs, uThresh2, unormrad / Math.PI * 180));
          }
          return angRange;
        }
        double Uthr = _distSett.ItoUslope2 * ilimnow + uThresh1;
        if (uabs < Uthr) {
          if (Log.IsDebugEnabled) {
            Log.Debug(string.Format("IsUIPhiSatisfied 4: {0} iabs >= imid, uabs < uThresh; {1:0.0} >= {2:0.0}, {3:0.0} < {4:0.0}, angle = {5:0.0}", defAngRange, iabs, imid, uabs, Uthr, unormrad / Math.PI * 180));
          }
          return defAngRange;
        }
        if (Log.IsDebugEnabled) {
          Log.Debug(string.Format("IsUIPhiSatisfied 5: {0} iabs >= imid, uabs >= uThresh; {1:0.0} >= {2:0.0}, {3:0.0} >= {4:0.0}, angle = {5:0.0}", angRange, iabs, imid, uabs, Uthr, unormrad / Math.PI * 180));
        }
        return angRange;
      }
      // Below the mid current and with the example above, U = 45000 is rejected, U = 25000 is
      // accepted, and U = 35000 depends on the angle.
      double uThreshm = _distSett.ItoUslope1 * ilimnow + uThresh1;
      if (uabs > uThreshm) {
        if (Log.IsDebugEnabled) {
          Log.Debug(string.Format("IsUIPhiSatisfied 6: false iabs < imid, uabs > uThresh1; {0:0.0} < {1:0.0}, {2:0.0} > {3:0.0}, angle = {4:0.0}", iabs, imid, uabs, uThreshm, unormrad / Math.PI * 180));
        }
        return false;
      }
      double Uthrm = _distSett.ItoUslope2 * ilimnow + uThresh1;
      if (uabs < Uthrm) {
        if (Log.IsDebugEnabled) {
          Log.Debug(string.Format("IsUIPhiSatisfied 7: {0} iabs < imid, uabs < uThresh2; {1:0.0} < {2:0.0}, {3:0.0} < {4:0.0}, angle = {5:0.0}", defAngRange, iabs, imid, uabs, Uthrm, unormrad / Math.PI * 180));
        }
        return defAngRange;
      }
      if (Log.IsDebugEnabled) {
        Log.Debug(string.Format("IsUIPhiSatisfied 8: {0}, angle = {1:0.0}", angRange, unormrad / Math.PI * 180));
      }
      return angRange;
    }
  }
}
