/*
 * Mutable phasor setup whose voltage and current configurations are created in the constructor and
 * then edited in place. A shared Default instance includes all quantity groups, with conversion
 * factor 1.0 for both voltage and current.
 */
using System;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Messages
{
    /// <summary>
    /// Represents setup options for phasors configuration
    /// </summary>
    [CLSCompliant(false)]
    public class PhasorSetup : IPhasorSetup
    {
        private readonly QuantityConfiguration _voltageSetup;
        private readonly QuantityConfiguration _currentSetup;

        private static IPhasorSetup CreateDefault()
        {
            // Nested initializers such as VoltageSetup = { ConversionFactor = 1.0 } set properties
            // on the objects the constructor already made, which is how the getter-only setup
            // properties get configured here.
            return new PhasorSetup
            {
                VoltagesIncluded = true,
                CurrentsIncluded = true,
                NeutralsIncluded = true,
                VoltageSetup = { ConversionFactor = 1.0 },
                CurrentSetup = { ConversionFactor = 1.0 },
            };
        }

        public static IPhasorSetup Default
        {
            get { return _phasorSetup; }
        }

        /// <summary>
        /// Built once when the type loads; Default returns this same object to every caller, typed
        /// as IPhasorSetup.
        /// </summary>
        private static readonly IPhasorSetup _phasorSetup = CreateDefault();

        public PmuProperties DeviceType { get; set; }
        public ushort? ConfigChangeCounter { get; set; }

        public bool VoltagesIncluded { get; set; }
        public bool CurrentsIncluded { get; set; }
        public bool NeutralsIncluded { get; set; }

        public QuantityConfiguration VoltageSetup { get { return _voltageSetup; } }
        public QuantityConfiguration CurrentSetup { get { return _currentSetup; } }

        /// <summary>
        /// After construction both setups are non-null and never replaced.
        /// </summary>
        public PhasorSetup()
        {
            _voltageSetup = new QuantityConfiguration();
            _currentSetup = new QuantityConfiguration();
        }
    }
}
