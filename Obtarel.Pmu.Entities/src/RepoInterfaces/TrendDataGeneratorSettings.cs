using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    /// <summary>
    /// Settings for one trend data request. Reference-type members are shared by Clone unless Clone
    /// copies them itself.
    /// </summary>
    public class TrendDataGeneratorSettings : IBasicGeneratorSettings
    {
        public TrendPronySettings Prony { get; set; } = new TrendPronySettings();

        public bool IncludeInvalidGps;

        public bool NoCompensation;

        public int RefPmu { get; set; }

        public bool IsVoltagePerUnit { get; set; }

        public bool ReturnFullFps;

        public ServerTrendSettings TrendSettings { get; set; } = new ServerTrendSettings();

        /// <summary>
        /// Gets/sets if want to have max  or fix 30 degree in 3P current - used for reducing/increasing distance during FA reporting.
        /// </summary>
        public CurrentAngleRef CurrentAngleRef;

        /// <summary>
        /// Gets/sets relevant for CurrentAngleRef=Phasor
        /// </summary>
        public int? RefPhase;

        private List<int> _devices = new List<int>();

        public List<int> Devices => _devices;

        /// <summary>
        /// Same list as Devices, exposed through the interface.
        /// </summary>
        public IEnumerable<int> Pmus => _devices;

        public int? TargetExportFps;

        private List<ValueDefinition> _defs = new List<ValueDefinition>();

        public List<ValueDefinition> RequestedDefinitions => _defs;

        /// <summary>
        /// Gets/sets what algo will use for reference for analysing vectors
        /// </summary>
        public AnalysisVectorType RefVector;

        /// <summary>
        /// If set, all calculators for each device controller will be completely flushed, so that any kind of users setting will be properly refreshed
        /// </summary>
        public bool FlushAllCachesBeforeReturning;

        /// <summary>
        /// If set, phase angles will be unwrapped - subsequent phases will be decreasing/increasing and wont be constantly bounded in -180:180 deg range
        /// </summary>
        public bool UnwrapAngles;

        private List<ValueDefinition> _defsToInvert = new List<ValueDefinition>();

        /// <summary>
        /// Allows for certain signals to invert 180 deg valueif that will make lines less clustered.
        /// </summary>
        public List<ValueDefinition> DefinitionsToInvert => _defsToInvert;

        public Obtarel.Collections.Range<long> AllowedRange { get; set; }

        /// <summary>
        /// If set will invalidate anything in proxy and shared memory so that its collected again from original chanel
        /// </summary>
        public bool ForceCacheRebuild;

        /// <summary>
        /// MemberwiseClone copies the references, so each mutable list is replaced with a copy
        /// afterwards. Any new list field has to be added here, or the clone and the source will
        /// share it.
        /// </summary>
        public TrendDataGeneratorSettings Clone()
        {
            // Prony, TrendSettings and AllowedRange are not copied, so the clone shares them with
            // the source.
            var clone = MemberwiseClone() as TrendDataGeneratorSettings;
            clone._defs = _defs.ToList();
            clone._devices = _devices.ToList();
            // This list is declared below Clone but still needs its own copy here.
            clone._hideCurrentForPmus = _hideCurrentForPmus.ToList();
            clone._defsToInvert = _defsToInvert.ToList();
            return clone;
        }

        private List<int> _hideCurrentForPmus = new List<int>();

        public List<int> HideCurrentForPmus => _hideCurrentForPmus;
    }
}
