/*
 * Models one measured or derived PMU quantity as a recursive definition: a processing step can
 * point at a ParentValue, and comparison, unit, symbol, key and dump all walk that parent chain.
 * Equality and hashing cover the quantity, property, processing, vector type, phase and processing
 * parameters, and optionally PmuId, but never the audit fields, description or custom name.
 * Display symbols are built by appending into one shared StringBuilder, with parent symbols
 * rendered in place. GetValueDefinitionInfo builds a dot-separated key from short codes, which the
 * static Get*Info helpers supply. Clone and ChangePmuId copy settings field by field into a new
 * instance.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Obtarel.Collections;

namespace Obtarel.Pmu.Entities
{
  [DataContract]
  public class ValueDefinition : SimpleValueDefinition, IEquatable<ValueDefinition>
  {
    /// <summary>
    /// Id has a protected setter, so only this class or its subclasses can assign it. Clone and
    /// ChangePmuId never copy it, so copies keep the default 0.
    /// </summary>
    [DataMember(Order = 5)]
    public long Id { get; protected set; }
    [DataMember(Order = 6)]
    public int    PmuId { get; set; }
    [DataMember(Order = 7)]
    public ValueDefinition ParentValue { get; set; }
    [DataMember(Order = 8)]
    public AnalysisProcessing Processing { get; set; }
    [DataMember(Order = 9)]
    public bool PerUnitVoltage { get; set; }
    [DataMember(Order = 10)]
    public string Description { get; set; }
    [DataMember(Order = 11)]
    public string CreatedBy { get; set; }
    [DataMember(Order = 12)]
    public DateTime? CreatedDate { get; set; }
    [DataMember(Order = 13)]
    public string LastModifiedBy { get; set; }
    [DataMember(Order = 14)]
    public DateTime? LastModifiedDate { get; set; }
    /// <summary>
    /// These private readonly bags are serialized directly. DataContractSerializer builds objects
    /// without running constructors or field initializers, so after deserialization they hold only
    /// what the stream supplied.
    /// </summary>
    [DataMember(Order = 15)]
    private readonly JsonParamsPropertyBag _customProps = new JsonParamsPropertyBag();
    [DataMember(Order = 16)]
    private readonly JsonParamsPropertyBag _processingParams = new JsonParamsPropertyBag();

    public JsonParamsPropertyBag CustomProps { get { return _customProps; } }
    public JsonParamsPropertyBag ProcessingParams { get { return _processingParams; } }

    public string ProcessingParamsJson
    {
      get { return _processingParams.AsJson; }
      // Any exception while parsing the assigned JSON is swallowed and the bag is reset with null
      // instead. Bad input therefore clears the processing parameters rather than throwing to the
      // caller.
      set { try { _processingParams.AsJson = value; } catch { _processingParams.AsJson = null; } }
    }

    [DataMember(Order = 17)]
    public string CustomName { get; set; }

    public ValueDefinition() : base() { }

    public ValueDefinition(QuantityType q, AnalysisVectorType v, AnalysisProperty p, int phaseNo) : base(q, v, p, phaseNo) { }

    /// <summary>
    /// The IEquatable entry point always includes PmuId, so the same signal on two PMUs is unequal
    /// here.
    /// </summary>
    public bool Equals(ValueDefinition other) { return Equals(other, true); }

    /// <summary>
    /// Called with includingPmuId=true, it is the same as implicit equality operator.
    /// Called with includingPmuId=false, it is used for comparing values between different PMUs.
    /// </summary>
    public bool Equals(ValueDefinition other, bool includingPmuId)
    {
      if (other == null)
      {
        return false;
      }
      if (this == other)
      {
        return true;
      }

      // Parents are compared recursively with the same includingPmuId flag, so the whole chain
      // must match. One side having a parent while the other has none makes the values unequal.
      if (ParentValue != null)
      {
        if (other.ParentValue == null)
        {
          return false;
        }
        if (!ParentValue.Equals(other.ParentValue, includingPmuId))
        {
          return false;
        }
      }
      else if (other.ParentValue != null)
      {
        return false;
      }

      // Description, CustomName, Id, PerUnitVoltage, CustomProps and the audit fields are not
      // compared. Two definitions that differ only in those count as equal.
      if (Quantity.Equals(other.Quantity) && Property.Equals(other.Property) && Processing.Equals(other.Processing) && VectorType.Equals(other.VectorType) && ProcessingParamsJson.Equals(other.ProcessingParamsJson) && PhaseNumber.Equals(other.PhaseNumber))
      {
        // With includingPmuId false, the PMU check is skipped, so a definition equals its
        // ChangePmuId copy.
        return includingPmuId ? PmuId == other.PmuId : true;
      }

      return false;
    }

    public override bool Equals(Object obj) { return Equals(obj as ValueDefinition); }

    /// <summary>
    /// The hash mixes only fields that Equals also compares, and PmuId is left out, so equal values
    /// always hash alike. Values that differ only by PMU or by processing parameters share a
    /// bucket. Multiplication wraps on overflow unless checked arithmetic is enabled.
    /// </summary>
    public override int GetHashCode()
    {
      var result = 5001539;
      result = result * 71 + Processing.GetHashCode();
      result = result * 71 + PhaseNumber.GetHashCode();
      result = result * 23 + VectorType.GetHashCode();
      result = result * 17 + Property.GetHashCode();
      result = result * 17 + Quantity.GetHashCode();
      if (ParentValue != null)
      {
        // Operator precedence makes this (result * 101) XOR the parent's Quantity hash. Only the
        // direct parent's Quantity contributes, not its deeper chain.
        result = result * 101 ^ ParentValue.Quantity.GetHashCode();
      }
      return result;
    }

    public override string ToString()
    {
      var sb = new StringBuilder();
      AnalysisRule.RenderValueDef(sb, this);
      return sb.ToString();
    }

    /// <summary>
    /// Prony outputs get a fixed unit. PronyAmplitude instead takes the parent's full unit, so it
    /// needs a ParentValue. Every other processing starts from the base unit and may receive a time
    /// suffix.
    /// </summary>
    public string GetUnit()
    {
      if (Processing.IsProny())
      {
        switch (Processing)
        {
          case AnalysisProcessing.PronyAmplitude: return ParentValue.GetUnit();
          case AnalysisProcessing.PronyDamping: return "";
          case AnalysisProcessing.PronyZeta: return "%";
          case AnalysisProcessing.PronyEnergy: return "W";
          case AnalysisProcessing.PronyFreq: return "Hz";
          case AnalysisProcessing.PronyPhase: return "°";
        }
      }

      var baseUnit = GetBaseUnit();

      // Example: a Voltage under RateOfChange with PerUnitVoltage set yields "pu/s". A Current
      // under RateOfChange yields "A/s".
      if (Processing == AnalysisProcessing.RateOfChange) { baseUnit += "/s"; }
      else if (Processing == AnalysisProcessing.Acceleration || Processing == AnalysisProcessing.AccelerationBessel) { baseUnit += "/s\\u00B2"; }
      else if (Processing == AnalysisProcessing.Inertia || Processing == AnalysisProcessing.InertiaAlternative) { baseUnit += "s\\u00B2/°"; }

      return baseUnit;
    }

    private string GetBaseUnit()
    {
      // The checks run in a fixed order. An Angle property returns degrees before the quantity is
      // examined, so a voltage angle is "°" and not "V". Quantities not listed fall through to an
      // empty unit.
      if (Property == AnalysisProperty.Angle) return "°";
      if (Property == AnalysisProperty.Frequency || Quantity == QuantityType.MeasuredFrequency) return "Hz";

      if (Quantity == QuantityType.Voltage || Quantity == QuantityType.VoltageHarmonic || Quantity == QuantityType.VoltageTHD) return PerUnitVoltage ? "pu" : "V";
      if (Quantity == QuantityType.BatteryVoltage) return "V";

      if (Quantity == QuantityType.Current || Quantity == QuantityType.CurrentHarmonic || Quantity == QuantityType.CurrentTHD) return "A";

      if (Quantity == QuantityType.Impedance || Quantity == QuantityType.LoopImpedancePhaseToEarth || Quantity == QuantityType.LoopImpedancePhaseToPhase) return "Ohm";

      if (Quantity == QuantityType.ActivePower) return "W";
      if (Quantity == QuantityType.ReactivePower) return "VAr";

      if (Quantity == QuantityType.CpuTemperature) return "°C";

      if (Quantity == QuantityType.FrameLatencyIncludingOld || Quantity == QuantityType.FrameLatency) return "s";
      if (Quantity == QuantityType.MeasuredRocof) return "";

      if (Quantity == QuantityType.GpsSyncValid) return "(1=valid; 0=no sync)";

      if (Quantity == QuantityType.SkippedFrames) return "frames";
      return "";
    }

    public string GetSymbolPhase()
    {
      var sb = new StringBuilder();
      GetSymbolPhase(sb);
      return sb.ToString();
    }

    /// <summary>
    /// Appends a display symbol for this definition, and for its parents, to sb. Nested symbols are
    /// written into the same builder, so callers pass the builder they are filling.
    /// </summary>
    public virtual void GetSymbolPhase(StringBuilder sb)
    {
      // Inertia values get a fixed label chosen by the parent's processing: an Acceleration parent
      // gives h1 or h3, and any other parent, or none, gives h2 or h4. Nothing else is appended.
      if (Processing == AnalysisProcessing.Inertia) { sb.Append(ParentValue != null && ParentValue.Processing == AnalysisProcessing.Acceleration ? "h1" : "h2"); return; }
      if (Processing == AnalysisProcessing.InertiaAlternative) { sb.Append(ParentValue != null && ParentValue.Processing == AnalysisProcessing.Acceleration ? "h3" : "h4"); return; }

      // This opens the processing prefix. The matching closing text is appended at the end of the
      // method.
      if (Processing == AnalysisProcessing.RateOfChange || Processing == AnalysisProcessing.ZeroOffset) { sb.Append("\\u0394("); }
      else if (Processing == AnalysisProcessing.Acceleration) { sb.Append("\\u0394\\u00B2("); }
      else if (Processing == AnalysisProcessing.AccelerationBessel) { sb.Append("LP \\u0394\\u00B2("); }
      else if (Processing == AnalysisProcessing.DcBlock) { sb.Append("HP ("); }

      // A Prony value renders its source signal first and then the mode. The mode index is shown
      // one-based, so PhaseNumber 0 appears as "M1" followed by the output label. This path
      // requires ParentValue.
      if (Processing.IsProny())
      {
        ParentValue.GetSymbolPhase(sb);
        sb.Append(" M");
        sb.Append(PhaseNumber + 1);
        sb.Append(" ");

        switch (Processing)
        {
          case AnalysisProcessing.PronyAmplitude: sb.Append("mag"); break;
          case AnalysisProcessing.PronyDamping: sb.Append("\\u03C3"); break;
          case AnalysisProcessing.PronyZeta: sb.Append("\\u03B6"); break;
          case AnalysisProcessing.PronyEnergy: sb.Append("E"); break;
          case AnalysisProcessing.PronyFreq: sb.Append("f"); break;
          case AnalysisProcessing.PronyPhase: sb.Append("phase"); break;
        }
        return;
      }

      // Device and status quantities use fixed labels and skip the phase and property decoration.
      // They still reach the parent and time-suffix steps below.
      if (Quantity == QuantityType.MeasuredFrequency) { sb.Append("f(PMU)"); }
      else if (Quantity == QuantityType.BatteryVoltage) { sb.Append("Vb"); }
      else if (Quantity == QuantityType.CpuTemperature) { sb.Append("T"); }
      else if (Quantity == QuantityType.FrameLatencyIncludingOld) { sb.Append("Latency_all"); }
      else if (Quantity == QuantityType.FrameLatency) { sb.Append("Latency"); }
      else if (Quantity == QuantityType.MeasuredRocof) { sb.Append("rocofS16"); }
      else if (Quantity == QuantityType.DebugDac) { sb.Append("DBG_DAC"); }
      else if (Quantity == QuantityType.DebugGps) { sb.Append("DBG_GPS"); }
      else if (Quantity == QuantityType.GpsSyncValid) { sb.Append("TimeSync"); }
      else
      {
        // Vector math is shown as "B op A": this definition is side B, and the parent, if present,
        // is side A. VectorAdd prints " + " and every other vector operation prints " - ". The
        // branch returns early, so the scalar parent step and time suffix never apply.
        if (Processing.IsVectorMath())
        {
          switch (Property)
          {
            case AnalysisProperty.Angle: sb.Append("\\u03c6("); break;
            case AnalysisProperty.Frequency: sb.Append("f("); break;
            case AnalysisProperty.Real: sb.Append("Re("); break;
            case AnalysisProperty.Imaginary: sb.Append("Im("); break;
            case AnalysisProperty.Magnitude: sb.Append("|"); break;
          }
          GetSymbolPhaseWithoutFrequency(sb);
          sb.Append("<sub>B</sub>");

          if (Processing == AnalysisProcessing.VectorAdd) { sb.Append(" + "); }
          else { sb.Append(" - "); }

          if (ParentValue == null)
          {
            sb.Append(" (one-side)");
          }
          else
          {
            // Side A uses the symbol without processing decoration, so the parent's own processing
            // does not appear here.
            ParentValue.GetSymbolPhaseWithoutFrequency(sb);
            sb.Append("<sub>A</sub>");
          }

          switch (Property)
          {
            case AnalysisProperty.Angle:
            case AnalysisProperty.Frequency:
            case AnalysisProperty.Real:
            case AnalysisProperty.Imaginary:
              sb.Append(")");
              break;
            case AnalysisProperty.Magnitude:
              sb.Append("|");
              break;
          }
          return;
        }
        else
        {
          switch (Property)
          {
            case AnalysisProperty.Angle: sb.Append("\\u03c6("); break;
            case AnalysisProperty.Frequency: sb.Append("f("); break;
            case AnalysisProperty.Real: sb.Append("Re("); break;
            case AnalysisProperty.Imaginary: sb.Append("Im("); break;
            case AnalysisProperty.Magnitude: sb.Append("|"); break;
          }

          // Example: phase 2 voltage magnitude renders "|U2|". The positive-sequence angle renders
          // with the angle prefix, "U+" and a closing ")".
          GetSymbolPhaseWithoutFrequency(sb);

          switch (Property)
          {
            case AnalysisProperty.Angle:
            case AnalysisProperty.Frequency:
            case AnalysisProperty.Real:
            case AnalysisProperty.Imaginary:
              sb.Append(")");
              break;
            case AnalysisProperty.Magnitude:
              sb.Append("|");
              break;
          }
        }
      }

      // A scalar parent is appended in full after the operator. For any processing other than
      // ScalarAdd, "ref" marks it as the reference, as in "f(U1) - f(U2)ref".
      if (ParentValue != null)
      {
        if (Processing == AnalysisProcessing.ScalarAdd) { sb.Append(" + "); }
        else { sb.Append(" - "); }

        ParentValue.GetSymbolPhase(sb);
        if (Processing != AnalysisProcessing.ScalarAdd)
        {
          sb.Append("ref");
        }
      }

      if (Processing == AnalysisProcessing.RateOfChange)
      {
        sb.Append(")/\\u0394t");
      }
      else if (Processing == AnalysisProcessing.Acceleration || Processing == AnalysisProcessing.AccelerationBessel)
      {
        sb.Append(")/(\\u0394t)\\u00B2");
      }
      else if (Processing == AnalysisProcessing.ZeroOffset || Processing == AnalysisProcessing.DcBlock)
      {
        sb.Append(")");
      }
    }

    /// <summary>
    /// Builds the base symbol plus its sequence marker, or for phase vectors the phase label. Loop
    /// impedances and harmonics receive extra suffixes.
    /// </summary>
    private void GetSymbolPhaseWithoutFrequency(StringBuilder sb)
    {
      sb.Append(GetSymbol());
      if (VectorType == AnalysisVectorType.PosSym) { sb.Append("+"); }
      else if (VectorType == AnalysisVectorType.NegSym) { sb.Append("-"); }
      else if (VectorType == AnalysisVectorType.ZeroSym) { sb.Append("o"); }
      else if (VectorType == AnalysisVectorType.Phase)
      {
        if (Quantity == QuantityType.LoopImpedancePhaseToPhase || Quantity == QuantityType.LoopImpedancePhaseToEarth)
        {
          sb.Append(" L");
        }

        // Phase 0 is written as "N". Any positive phase number is written as itself.
        sb.Append(PhaseNumber > 0 ? PhaseNumber.ToString() : "N");

        if (Quantity == QuantityType.LoopImpedancePhaseToPhase)
        {
          // A phase-to-phase loop pairs each phase with the next one and wraps after 3.
          // PhaseNumber 3 gives "Zloop L3-L1", and PhaseNumber 1 gives "Zloop L1-L2".
          var ph = PhaseNumber + 1;
          if (ph > 3) ph = 1;
          sb.Append("-L" + ph.ToString());
        }
        else if (Quantity == QuantityType.LoopImpedancePhaseToEarth)
        {
          sb.Append("-E");
        }
        if (AnalysisQuantityExt.IsQuantityHarmonic(Quantity))
        {
          sb.Append("h");
          // The harmonic order appears only for a HarmValueDefinition with a positive
          // HarmonicNumber. Otherwise just "h" is appended.
          if (this is HarmValueDefinition hvd && hvd.HarmonicNumber > 0)
          {
            sb.Append(hvd.HarmonicNumber);
          }
        }
        else if (AnalysisQuantityExt.IsQuantityTHD(Quantity)) { sb.Append("thd"); }
      }
    }

    /// <summary>
    /// Prony outputs use the label of their output kind. PronyAmplitude uses the parent's quantity
    /// symbol instead, so it depends on ParentValue.
    /// </summary>
    private string GetSymbol()
    {
      if (Processing.IsProny())
      {
        switch (Processing)
        {
          case AnalysisProcessing.PronyAmplitude: return GetSymbol(ParentValue.Quantity);
          case AnalysisProcessing.PronyDamping: return "\\u03C3";
          case AnalysisProcessing.PronyZeta: return "\\u03B6";
          case AnalysisProcessing.PronyEnergy: return "E";
          case AnalysisProcessing.PronyFreq: return "f";
          case AnalysisProcessing.PronyPhase: return "phase";
        }
      }

      return GetSymbol(Quantity);
    }

    public static string GetSymbol(QuantityType q)
    {
      switch (q)
      {
        case QuantityType.Voltage:
        case QuantityType.VoltageHarmonic:
        case QuantityType.VoltageTHD:
          return "U";

        case QuantityType.Current:
        case QuantityType.CurrentHarmonic:
        case QuantityType.CurrentTHD:
          return "I";

        case QuantityType.MeasuredFrequency:
          return "f(PMU)";
        case QuantityType.MeasuredRocof:
          return "rocof";
        case QuantityType.ActivePower:
          return "P";
        case QuantityType.ReactivePower:
          return "Q";
        case QuantityType.BatteryVoltage:
          return "Vb";
        case QuantityType.CpuTemperature:
          return "Tcpu";
        case QuantityType.GpsSyncValid:
          return "Sync";
        case QuantityType.DebugDac:
          return "ADC(dbg)";
        case QuantityType.DebugGps:
          return "GPS(dbg)";

        case QuantityType.Impedance:
          return "Z";
        case QuantityType.LoopImpedancePhaseToEarth:
          return "Zloop";
        case QuantityType.LoopImpedancePhaseToPhase:
          return "Zloop";

        // Quantities without a symbol render as "??" rather than throwing.
        default:
          return "??";
      }
    }

    /// <summary>
    /// The copy shares the same ParentValue instance rather than copying the chain. CustomProps
    /// starts empty in the copy, and the processing parameters are copied by a JSON round-trip
    /// through the setter, so unparseable JSON ends up reset.
    /// </summary>
    public ValueDefinition Clone()
    {
      return new ValueDefinition
             {
               Description = this.Description,
               PhaseNumber = PhaseNumber,
               PmuId = this.PmuId,
               Processing = Processing,
               ProcessingParamsJson = ProcessingParamsJson,
               ParentValue = ParentValue,
               Property = this.Property,
               Quantity = this.Quantity,
               VectorType = this.VectorType,
               PerUnitVoltage = this.PerUnitVoltage,
               CreatedBy = this.CreatedBy,
               CreatedDate = CreatedDate,
               LastModifiedBy = this.LastModifiedBy,
               LastModifiedDate = LastModifiedDate,
               CustomName = CustomName
             };
    }

    /// <summary>
    /// Performs the same field copy as Clone with a different PmuId. The result passes
    /// Equals(other, false) against the source but fails the PMU-inclusive comparison unless the
    /// IDs already matched.
    /// </summary>
    public ValueDefinition ChangePmuId(int newPmuId)
    {
      return new ValueDefinition
             {
               Description = this.Description,
               PhaseNumber = PhaseNumber,
               PmuId = newPmuId,
               Processing = Processing,
               ProcessingParamsJson = ProcessingParamsJson,
               ParentValue = ParentValue,
               Property = this.Property,
               Quantity = this.Quantity,
               VectorType = this.VectorType,
               PerUnitVoltage = this.PerUnitVoltage,
               CreatedBy = this.CreatedBy,
               CreatedDate = CreatedDate,
               LastModifiedBy = this.LastModifiedBy,
               LastModifiedDate = LastModifiedDate,
               CustomName = CustomName
             };
    }

    /// <summary>
    /// Builds a compact dot-separated key. Example: PMU 7, Voltage, phase 1, Magnitude, PosSym,
    /// Actual gives "#7.V.1.Magn.PosSym.A". A Prony frequency on that signal, mode 0, gives
    /// "#7.prony.M0.Pf.V.1.Magn.PosSym.A".
    /// </summary>
    public virtual string GetValueDefinitionInfo()
    {
      // The builder is borrowed from a pool and returned when the using block disposes it. The
      // string is therefore produced inside the block, before the builder can be reused.
      using (var sbo = StringBuilderPool.GetPooledObject("ValueDefinition.GetValueDefinitionInfo", 128))
      {
        var sbInfo = sbo.Object;

        sbInfo.Append('#');
        sbInfo.Append(PmuId);
        sbInfo.Append(".");

        // For Prony values the key shows the mode index as stored (zero-based, unlike the symbol)
        // and then describes the parent signal instead of this definition. ParentValue must be set
        // here.
        if (Processing.IsProny())
        {
          sbInfo.Append("prony.");
          sbInfo.Append("M");
          sbInfo.Append(PhaseNumber);
          sbInfo.Append(".");
          sbInfo.Append(GetPronyQuantityInfo(Processing));
          sbInfo.Append(".");
          sbInfo.Append(GetQuantityInfo(ParentValue.Quantity));
          sbInfo.Append(".");
          sbInfo.Append(ParentValue.PhaseNumber);
          sbInfo.Append(".");
          sbInfo.Append(GetPropertyInfo(ParentValue.Property));
          sbInfo.Append(".");
          sbInfo.Append(GetVectorTypeInfo(ParentValue.VectorType));
          sbInfo.Append(".");
          sbInfo.Append(GetProcessingTypeInfo(ParentValue.Processing));
        }
        else
        {
          sbInfo.Append(GetQuantityInfo(Quantity));
          sbInfo.Append(".");
          sbInfo.Append(PhaseNumber);
          sbInfo.Append(".");
          sbInfo.Append(GetPropertyInfo(Property));
          sbInfo.Append(".");
          sbInfo.Append(GetVectorTypeInfo(VectorType));
          sbInfo.Append(".");
          // Processing kinds absent from GetProcessingTypeInfo add an empty segment. Definitions
          // that differ only in such kinds therefore produce the same key.
          sbInfo.Append(GetProcessingTypeInfo(Processing));
        }

        return sbInfo.ToString();
      }
    }

    /// <summary>
    /// Each Get*Info mapper returns an empty string for values it does not list, so unknown inputs
    /// leave an empty segment between dots instead of failing.
    /// </summary>
    private static string GetPronyQuantityInfo(AnalysisProcessing processing)
    {
      switch (processing)
      {
        case AnalysisProcessing.PronyAmplitude: return "Pa";
        case AnalysisProcessing.PronyDamping: return "Pd";
        case AnalysisProcessing.PronyZeta: return "Pz";
        case AnalysisProcessing.PronyEnergy: return "Pe";
        case AnalysisProcessing.PronyFreq: return "Pf";
        case AnalysisProcessing.PronyPhase: return "Pp";
        default: return "";
      }
    }

    public static string GetProcessingTypeInfo(AnalysisProcessing analysisProcessing)
    {
      switch (analysisProcessing)
      {
        case AnalysisProcessing.Actual: return "A";
        case AnalysisProcessing.ActualMinusLowPass: return "AminusLP";
        case AnalysisProcessing.RateOfChange: return "Diff";
        case AnalysisProcessing.LowPass: return "LP";
        default: return "";
      }
    }

    public static string GetPropertyInfo(AnalysisProperty analysisProperty)
    {
      switch (analysisProperty)
      {
        case AnalysisProperty.Angle: return "Ang";
        case AnalysisProperty.Magnitude: return "Magn";
        case AnalysisProperty.Frequency: return "Freq";
        case AnalysisProperty.Real: return "Real";
        case AnalysisProperty.Imaginary: return "Imag";
        default: return "";
      }
    }

    public static string GetVectorTypeInfo(AnalysisVectorType analysisVectorType)
    {
      switch (analysisVectorType)
      {
        case AnalysisVectorType.Phase: return "Ph";
        case AnalysisVectorType.PosSym: return "PosSym";
        case AnalysisVectorType.NegSym: return "NegSym";
        case AnalysisVectorType.ZeroSym: return "ZeroSym";
        case AnalysisVectorType.Total: return "Tot";
        default: return "";
      }
    }

    public static string GetQuantityInfo(QuantityType analysisQuantity)
    {
      switch (analysisQuantity)
      {
        case QuantityType.Voltage: return "V";
        case QuantityType.Current: return "I";
        case QuantityType.MeasuredFrequency: return "F";
        case QuantityType.VoltageHarmonic: return "Vharm";
        case QuantityType.CurrentHarmonic: return "Iharm";
        case QuantityType.VoltageTHD: return "Vthd";
        case QuantityType.CurrentTHD: return "Ithd";
        case QuantityType.ActivePower: return "P";
        case QuantityType.ReactivePower: return "Q";
        case QuantityType.FrameLatency: return "td";
        case QuantityType.LoopImpedancePhaseToPhase: return "ZPP";
        case QuantityType.LoopImpedancePhaseToEarth: return "ZPE";
        default: return "";
      }
    }

    /// <summary>
    /// Recursively dumps the parent inside "PA:[...]". A definition without a parent leaves the
    /// brackets empty.
    /// </summary>
    public string Dump()
    {
      return $"VALDEF(PMU#{PmuId},Q:{Quantity},V:{VectorType},PH:{PhaseNumber},PP:{Property},PC:{Processing},PU:{PerUnitVoltage},PA:[{ParentValue?.Dump()}])";
    }
  }
}
