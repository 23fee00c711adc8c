using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using System.Collections.Generic;

namespace Obtarel.Pmu.Analysis
{
    /// <summary>
    /// Configuration options for Trend mode analysis (Prony, FFT).
    /// </summary>
    public class TrendAnalysisOptions
    {
        /// <summary>
        /// Keys are compared case-sensitively, so "Order" and "order" are separate options.
        /// </summary>
        private readonly Dictionary<string, object> _customOptions = new Dictionary<string, object>();

        /// <summary>
        /// Reference PMU ID (for inter-PMU angle calculations).
        /// </summary>
        public int RefPmuId { get; set; }

        /// <summary>
        /// Reference phase (0=A, 1=B, 2=C).
        /// </summary>
        public int? RefPhase { get; set; }

        /// <summary>
        /// Reference vector type (Voltage or Current).
        /// </summary>
        public AnalysisVectorType RefVector { get; set; }

        /// <summary>
        /// Current angle reference (Local or Inter).
        /// </summary>
        public CurrentAngleRef CurrentAngleRef { get; set; }

        /// <summary>
        /// Prony-specific settings.
        /// </summary>
        public TrendPronySettings PronyOptions { get; set; }

        /// <summary>
        /// Trend Settings.
        /// </summary>
        public ServerTrendSettings TrendSettings { get; set; }

        /// <summary>
        /// Additional custom options for algorithm-specific parameters.
        /// </summary>
        public Dictionary<string, object> Options { get { return _customOptions; } }

        /// <summary>
        /// Get an option value with a default fallback.
        /// </summary>
        public T TryGetOption<T>(string optionName, T defaultValue)
        {
            object value = null;
            if (_customOptions.TryGetValue(optionName, out value))
            {
                // A stored value of another type throws InvalidCastException rather than falling
                // back to the default; a stored null throws for non-nullable value types.
                return (T)value;
            }
            return defaultValue;
        }

        /// <summary>
        /// Set an option value.
        /// </summary>
        public void AddOption<T>(string optionName, T value)
        {
            // Overwrites any existing value under the same name instead of throwing on duplicates.
            _customOptions[optionName] = value;
        }

        public TrendAnalysisOptions()
        {
            // Only PronyOptions gets a default instance; TrendSettings stays null until it is set.
            PronyOptions = new TrendPronySettings();
        }
    }
}
