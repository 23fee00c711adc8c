/*
 * Holds one trigger rule and turns it into English text, plain or HTML. The rule compares a
 * processed left value, or the difference between left and right values, against an expected value
 * within an error threshold. RenderRule writes the rule id and returns early for GPS sync and
 * skipped-frame quantities. Otherwise it calls RenderQuantityInfo, which chains RenderProcessing
 * with the recursive RenderValueDef and RenderValueDefBody, and formats numbers through the
 * RenderValue overloads, which use ShouldUseUnitPrefix to decide on a unit prefix. Equals compares
 * the value definitions, Comparing and the numeric thresholds, but not Id, Direction,
 * TriggerStartDelay, the flags or the audit fields.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Obtarel.Collections;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Class for Analysis of PhasorMeasurements
    /// Goal: to see if values are within certain threshold
    /// </summary>
    public class AnalysisRule : IEquatable<AnalysisRule>
    {
        /// <summary>
        /// One bag lives for the whole life of the rule: ProcessingParams exposes it and
        /// ProcessingParamsJson reads and writes its JSON form, so both views always share the same
        /// state.
        /// </summary>
        private readonly JsonParamsPropertyBag _processingParams = new JsonParamsPropertyBag();

        #region Public Properties

        /// <summary>
        /// Only this class or a subclass can set it; it appears after "Trigger no." in the rendered
        /// text and plays no part in Equals or GetHashCode.
        /// </summary>
        public long Id { get; protected set; }

        public string Description { get; set; }

        /// <summary>
        /// If true, the rule is technically deleted. Use this instead
        /// of actually deleting the rule, since queries are
        /// having foreign key constraints applied in event detection .
        /// </summary>
        public bool IsHidden { get; set; }

        /// <summary>
        /// If true, the rule should run in realtime and detect events as 
        /// it receives new data. This is to be able to disable rules gracefully.
        /// Note that some rules still need to run to updated the event as the 
        /// data flows in.
        /// </summary>
        public bool ShouldRunOnline { get; set; }

        /// <summary>
        /// Treated as required: Equals, GetHashCode and RenderRule all dereference it without a
        /// null check.
        /// </summary>
        public ValueDefinition LeftValue { get; set; }

        /// <summary>
        /// Optional; when set, the rendered text describes the difference between the left and
        /// right values, and Equals treats two null right values as equal.
        /// </summary>
        public ValueDefinition RightValue { get; set; }

        /// <summary>
        /// The processing phrase for the compared quantity, rendered before the value definitions;
        /// its parameters are read from ProcessingParams.
        /// </summary>
        public AnalysisProcessing Comparing { get; set; }
        /// <summary>
        /// Important JSON parameters under key 'comparing'
        /// Ex: '{ "tau" : 7.2 }', for low-pass filtering Comparing
        /// The name of the JSON property depends on the Comparing setting.
        /// </summary>
        public JsonParamsPropertyBag ProcessingParams
        {
            get { return _processingParams; }
        }

        public string ProcessingParamsJson
        {
            get { return _processingParams.AsJson; }
            set
            {
                // If parsing the assigned string throws, the exception is swallowed and null is
                // assigned instead; that fallback sits outside the try, so anything it throws
                // escapes.
                try
                {
                    _processingParams.AsJson = value;
                }
                catch
                {
                    _processingParams.AsJson = null;
                }
            }
        }

        /// <summary>
        /// Rendered as the nominal value, and ErrorThreshold as the max error, both formatted with
        /// the left value's unit rules.
        /// </summary>
        public double ExpectedValue { get; set; }

        public double ErrorThreshold { get; set; }

        public double ValueHysteresis { get; set; }

        /// <summary>
        /// between [0, 60], seconds
        /// </summary>
        public double TriggerStartDelay { get; set; }
        /// <summary>
        /// Minimum time to wait before we should detect a new event.
        /// </summary>
        public double TimeHysteresis { get; set; }

        public ThresholdDirection Direction { get; set; }

        /// <summary>
        /// Creator of the Analysis Rule.
        /// </summary>
        public string CreatedBy { get; set; }

        /// <summary>
        /// The creation date of the rule
        /// </summary>
        public DateTime? CreatedDate { get; set; }

        /// <summary>
        /// Person ID of the last one who changed the rule
        /// </summary>
        public string LastModifiedBy { get; set; }

        /// <summary>
        /// The last updating date of the rule
        /// </summary>
        public DateTime? LastModifiedDate { get; set; }


        public NativeAnalysisRuleType NativeAnalysisRuleType { get; set; }

        /// <summary>
        /// From MSB to: 1111    1111    1111    1111
        ///                         OutputPmuB  OutputPmuA
        /// </summary>
        /// <see cref="NativePmuAOutput"/>
        /// <see cref="NativePmuBOutput"/>
        public int NativeAnalysisFlags { get; set; }


        /// <summary>
        /// Lower 4 bit. Stores the native analysis output flag for Pmu A.
        /// </summary>
        public int NativePmuAOutput
        {
            // Masks the low nibble, so the result is always 0 to 15; e.g. flags 0x5A gives 0xA.
            get { return (NativeAnalysisFlags) & 0xF; }
            set
            {
                int flags = NativeAnalysisFlags;
                // Clears bits 0 to 3 before OR-ing, so bits 4 and up, including the Pmu B output,
                // are kept.
                flags &= ~0xF; 
                flags |= value;
                NativeAnalysisFlags = flags;
            }
        }
        /// <summary>
        /// Bits 4 to 7. Stores the native analysis output flag for Pmu B.
        /// </summary>
        public int NativePmuBOutput
        {
            // Shifts bits 4 to 7 down and masks them; e.g. flags 0x5A gives 0x5.
            get { return (NativeAnalysisFlags >> 4) & 0xF; }
            set
            {
                int flags = NativeAnalysisFlags;
                // Clears only bits 4 to 7, then masks the value to 4 bits and shifts it in; e.g.
                // setting 3 on 0x5A gives 0x3A and leaves Pmu A's nibble intact.
                flags &= ~(0xF << 4);
                flags |= (value & 0xF) << 4;
                NativeAnalysisFlags = flags;
            }
        }

        #endregion

        public bool Equals(AnalysisRule other)
        {
            if (other == null) return false;
            // Same instance short-circuits. Otherwise RightValue matches when both are null or
            // equal, and the doubles use Double.Equals, so NaN equals NaN here.
            if (ReferenceEquals(this, other)) return true;
            return LeftValue.Equals(other.LeftValue)
                && ((RightValue != null && RightValue.Equals(other.RightValue)) || (RightValue == null && other.RightValue == null))
                && this.Comparing.Equals(other.Comparing)
                && ExpectedValue.Equals(other.ExpectedValue)
                && ErrorThreshold.Equals(other.ErrorThreshold)
                && TimeHysteresis.Equals(other.TimeHysteresis)
                && ValueHysteresis.Equals(other.ValueHysteresis);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as AnalysisRule);
        }

        /// <summary>
        /// Starts from 100019 and folds in each field with multiplier 31. Comparing is left out,
        /// which only widens collisions and keeps equal rules hashing equal, and a null RightValue
        /// adds nothing.
        /// </summary>
        public override int GetHashCode()
        {
            const int hashBase = 100019;
            var hash = hashBase;
            hash = hash * 31 + LeftValue.GetHashCode();
            if (RightValue != null)
            {
                hash = hash * 31 + RightValue.GetHashCode();
            }
            hash = hash * 31 + ExpectedValue.GetHashCode();
            hash = hash * 31 + ErrorThreshold.GetHashCode();
            hash = hash * 31 + TimeHysteresis.GetHashCode();
            hash = hash * 31 + ValueHysteresis.GetHashCode();
            return hash;
        }

        public override string ToString()
        {
            // Gives the plain-text form, including the deleted or disabled status note.
            return RenderRule();
        }

        /// <summary>
        /// Renders into a fresh builder and always includes the trigger status text.
        /// </summary>
        public string RenderRule(bool html = false)
        {
            StringBuilder rule = new StringBuilder();
            RenderRule(rule, html);
            return rule.ToString();
        }

        /// <summary>
        /// Appends to a builder the caller owns. GPS sync and skipped-frame rules write a fixed
        /// sentence and return before any status note. Every other rule gets the full comparison
        /// sentence.
        /// </summary>
        public void RenderRule(StringBuilder sb, bool html = false, bool includeTriggerInfo = true)
        {
            var rule = this;
            sb.Append("Trigger no.");
            sb.Append(rule.Id.ToString());
            sb.Append(": ");
            
            if (rule.LeftValue.Quantity == QuantityType.GpsSyncValid)
            {
                sb.Append(" triggered if GPS time syncronization is lost.");
                if (html) sb.Append("<br />");
                return;
            }
            else if (rule.LeftValue.Quantity == QuantityType.SkippedFrames)
            {
                sb.Append(" triggered if gaps in the data stream are detected (skipped data frames).");
                if (html) sb.Append("<br />");
                return;
            }

            // From here the text is the quantity phrase, then " should be ", the expected value, "
            // (nominal value) with max error of ", the threshold and a period.
            RenderQuantityInfo(sb, rule);
            sb.Append(" should be ");
            RenderValue(sb, rule.ExpectedValue, rule.LeftValue, html);
            sb.Append(" (nominal value) with max error of ");
            RenderValue(sb, rule.ErrorThreshold, rule.LeftValue, html);
            sb.Append(".");

            // Adds a status note: HTML opens a dark red span after a line break, plain text a
            // single space. Hidden takes precedence over disabled. When the rule is neither, HTML
            // still emits an empty span.
            if (includeTriggerInfo)
            {
                if (html) sb.Append("<br /> <span style='color:#800;'>");
                else sb.Append(" ");

                if (IsHidden)
                {
                    sb.Append("This trigger rule has been ");
                    if (html) sb.Append("<b>");
                    sb.Append("deleted");
                    if (html) sb.Append("</b>");
                    sb.Append(" since the start of event.");
                }
                else if (ShouldRunOnline == false)
                {
                    sb.Append("This trigger rule is currently ");
                    if (html) sb.Append("<b>");
                    sb.Append("disabled");
                    if (html) sb.Append("</b>");
                    sb.Append(".");
                }
                if (html) sb.Append("</span>");
            }
        }

        /// <summary>
        /// Writes the outer processing phrase first, which ends in " of " except for actual, then
        /// the left definition, prefixed by "Difference between " and followed by " and " and the
        /// right definition when a right value exists. E.g. low-pass with tau 7.2 starts "low-pass
        /// (T=7.2s) of Difference between PMU".
        /// </summary>
        public static void RenderQuantityInfo(StringBuilder sb, AnalysisRule r)
        {
            RenderProcessing(sb, r.Comparing, r.ProcessingParams);
            if (r.RightValue != null) sb.Append("Difference between ");
            RenderValueDef(sb, r.LeftValue);
            if (r.RightValue != null)
            {
                sb.Append(" and ");
                RenderValueDef(sb, r.RightValue);
            }
        }

        /// <summary>
        /// Writes "PMU", the id as converted by PmuIdHelper and a space, then the body of the
        /// definition.
        /// </summary>
        public static void RenderValueDef(StringBuilder sb, ValueDefinition r)
        {
            sb.Append("PMU");
            sb.Append(PmuIdHelper.ConvertToString(r.PmuId));
            sb.Append(" ");
            
            RenderValueDefBody(sb, r);
        }

        /// <summary>
        /// Walks the ParentValue chain recursively: each level adds its processing phrase, and only
        /// the innermost definition, the one with no parent, adds the phase or quantity and the
        /// property. E.g. a rate of change whose parent is an actual phase-1 voltage magnitude
        /// renders "rate of change of actual L1 Voltage Magnitude".
        /// </summary>
        public static void RenderValueDefBody(StringBuilder sb, ValueDefinition r)
        {
            // Inertia values print only a fixed label and end the recursion: h1 when the parent is
            // an acceleration and h2 otherwise, including when there is no parent.
            // InertiaAlternative uses h3 and h4 in the same way.
            if (r.Processing == AnalysisProcessing.Inertia)
            {
                sb.Append((r.ParentValue != null && r.ParentValue.Processing == AnalysisProcessing.Acceleration) ? "h1" : "h2");
                return;
            }
            else if (r.Processing == AnalysisProcessing.InertiaAlternative)
            {
                sb.Append((r.ParentValue != null && r.ParentValue.Processing == AnalysisProcessing.Acceleration) ? "h3" : "h4");
                return;
            }

            // None is skipped because RenderProcessing has no case for it and would print "unknown
            // transformation of ".
            if (r.Processing != AnalysisProcessing.None)
            {
                RenderProcessing(sb, r.Processing, r.ProcessingParams);
            }


            // For Prony processing, PhaseNumber is shown one-based after M; e.g. PhaseNumber 0
            // renders "(M1)".
            if (r.Processing.IsProny())
            {
                sb.Append("(M");
                sb.Append((r.PhaseNumber + 1));
                sb.Append(")");
            }

            if (r.ParentValue != null)
            {
                RenderValueDefBody(sb, r.ParentValue);
            }
            else
            {
                // Phase vectors render as "L" plus the phase number, with 0 shown as "LN", then
                // the raw quantity enum name. Other vector types use GetQuantityString followed by
                // the vector type name.
                if (r.VectorType == AnalysisVectorType.Phase)
                {
                    sb.Append("L");
                    if (r.PhaseNumber == 0)
                        sb.Append("N");
                    else
                        sb.Append(r.PhaseNumber);
                    sb.Append(" ");
                    sb.Append(r.Quantity.ToString());
                }
                else
                {
                    sb.Append(GetQuantityString(r.Quantity));
                    sb.Append(" ");
                    sb.Append(r.VectorType);
                }
                if (r.Property != AnalysisProperty.None)
                {
                    sb.Append(" ");
                    sb.Append(r.Property);
                }
            }
        }

        /// <summary>
        /// Spaces out a few multiword quantity names; every other quantity falls back to its enum
        /// name.
        /// </summary>
        public static string GetQuantityString(QuantityType q)
        {
            switch (q)
            {
                case QuantityType.ActivePower:
                    return "Active Power";
                case QuantityType.ReactivePower:
                    return "Reactive Power";
                case QuantityType.BatteryVoltage:
                    return "Battery Voltage";
                case QuantityType.FrameLatency:
                    return "Frame Latency (Real time)";
            }
            return q.ToString();
        }

        /// <summary>
        /// Every branch appends " of " at the end except Actual, which returns after "actual ", so
        /// the text reads "actual PMU..." and never "actual of". LowPass fetches tau with 5.0
        /// passed as the default and shows it only when positive, to one decimal; e.g. 7.2 gives "
        /// (T=7.2s)". Values without a case print "unknown transformation".
        /// </summary>
        public static void RenderProcessing(StringBuilder sb, AnalysisProcessing analysisProcessing, JsonParamsPropertyBag procParamsJson)
        { 
            switch (analysisProcessing)
            {
                case AnalysisProcessing.Actual:
                    sb.Append("actual ");
                    return;
                case AnalysisProcessing.LowPass:
                    sb.Append("low-pass");
                    var tau = procParamsJson.GetOrDefault("tau", 5.0);
                    if (tau > 0)
                        sb.AppendFormat(" (T={0:0.0}s)", tau);
                    break;
                case AnalysisProcessing.ActualMinusLowPass:
                    sb.Append("offset from the low-pass filtered value");
                    break;
                case AnalysisProcessing.RateOfChange:
                    sb.Append("rate of change");
                    break;
                case AnalysisProcessing.Acceleration:
                    sb.Append("acceleration");
                    break;
                case AnalysisProcessing.AccelerationBessel:
                    sb.Append("acceleration (of filtered angle)");
                    break;
                case AnalysisProcessing.ZeroOffset:
                    sb.Append("offset from first sample");
                    break;
                case AnalysisProcessing.PronyAmplitude:
                    sb.Append("prony amplitude");
                    break;
                case AnalysisProcessing.PronyDamping:
                    sb.Append("prony damping");
                    break;
                case AnalysisProcessing.PronyZeta:
                    sb.Append("prony zeta");
                    break;
                case AnalysisProcessing.PronyEnergy:
                    sb.Append("prony energy");
                    break;
                case AnalysisProcessing.PronyFreq:
                    sb.Append("prony frequency");
                    break;
                case AnalysisProcessing.PronyPhase:
                    sb.Append("prony phase");
                    break;
                case AnalysisProcessing.DcBlock:
                    sb.Append("high pass");
                    break;
                case AnalysisProcessing.VectorAdd:
                    sb.Append("vector addition");
                    break;
                case AnalysisProcessing.VectorSubtract:
                    sb.Append("vector subtraction");
                    break;
                case AnalysisProcessing.VectorMean:
                    sb.Append("mean vector");
                    break;
                case AnalysisProcessing.ScalarAdd:
                    sb.Append("scalar addition");
                    break;
                default:
                    sb.Append("unknown transformation");
                    break;
            }
            sb.Append(" of ");
        }

        /// <summary>
        /// String-returning variant. It borrows a pooled builder inside a using block, so the text
        /// is copied out with ToString before the wrapper is disposed.
        /// </summary>
        public static string RenderValue(double value, ValueDefinition valDef, bool nbsp = false)
        {
            using (var b = StringBuilderPool.GetPooledObject256("RenderValue"))
            {
                var sb = b.Object;
                if (AnalysisRule.ShouldUseUnitPrefix(valDef))
                {
                    AnalysisRule.RenderValue(sb, Units.GetPrefixFor(value, false), value, valDef, nbsp);
                }
                else
                {
                    AnalysisRule.RenderValue(sb, Units.None, value, valDef, nbsp);
                }
                return sb.ToString();
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0"), SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
        public static void RenderValue(StringBuilder sb, double value, ValueDefinition valDef, bool nbsp = false)
        {
            // When a prefix is allowed, Units.GetPrefixFor picks it from the value itself;
            // otherwise Units.None is used, with the same choice as the string variant.
            if (AnalysisRule.ShouldUseUnitPrefix(valDef))
            {
                AnalysisRule.RenderValue(sb, Units.GetPrefixFor(value, false), value, valDef, nbsp);
            }
            else
            {
                AnalysisRule.RenderValue(sb, Units.None, value, valDef, nbsp);
            }
        }

        /// <summary>
        /// Angles never get a unit prefix, and neither do voltage magnitudes flagged as per-unit;
        /// everything else does, including values with no property.
        /// </summary>
        public static bool ShouldUseUnitPrefix(ValueDefinition valDef)
        {
            if (valDef.Property == AnalysisProperty.Angle)
            {
                return false;
            }
            if (valDef.Quantity == QuantityType.Voltage && valDef.Property == AnalysisProperty.Magnitude && valDef.PerUnitVoltage)
            {
                return false;
            }
            return true;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1"), SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0"), SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "2")]
        public static void RenderValue(StringBuilder sb, UnitPrefixInfo prefix, double value, ValueDefinition valDef, bool nbsp = false)
        {
            // The default keeps exactly one decimal when a prefix is in use. Unprefixed frequency
            // allows up to three decimals ("#,##0.0##") and other unprefixed values up to two
            // ("#,##0.0#"), with at least one decimal in every case.
            string numberFormatterOverride = "#,##0.0";
            if (valDef.Property == AnalysisProperty.Frequency && prefix == Units.None)
            {
                numberFormatterOverride = "#,##0.0##";
            }
            else if (prefix == Units.None)
            {
                numberFormatterOverride = "#,##0.0#";
            }
            // Hands the format, the value, the unit from GetUnit and the separator to the prefix's
            // renderer; nbsp picks "&nbsp;" as the separator for HTML.
            prefix.RenderValue(sb, numberFormatterOverride, value, valDef.GetUnit(), nbsp ? "&nbsp;" : " ");
        }
    }
}
