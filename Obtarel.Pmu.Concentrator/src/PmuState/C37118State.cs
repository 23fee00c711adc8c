using Obtarel.Pmu.C37_118.Messages;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;

namespace Obtarel.Pmu.Concentrator.PmuState
{
    /// <summary>
    /// C37.118 configuration frames of one PMU: the one received from the device (input) and the
    /// one sent to external PDCs (output). Kept in the data store and cached to disk.
    /// </summary>
    public class C37118State
    {
        public ConfigurationFrame InputConfig { get; set; }
        public ConfigurationFrame OutputConfig { get; set; }

        /// <summary>
        /// Phasor setup of the packets converted from one C37.118 configuration cell; the values
        /// are already scaled, so the conversion factors are 1.
        /// </summary>
        public static IPhasorSetup GetPhasorSetup(ConfigurationFrameCell cell)
        {
            return new PhasorSetup
            {
                DeviceType = PmuProperties.Transmits_over_C37118,
                ConfigChangeCounter = (ushort)cell.ConfigurationChangeCounter,
                VoltagesIncluded = true,
                CurrentsIncluded = true,
                NeutralsIncluded = true,
                VoltageSetup = { ConversionFactor = 1d },
                CurrentSetup = { ConversionFactor = 1d },
            };
        }
    }

    /// <summary>
    /// Gives the configuration frame received from the device.
    /// </summary>
    public class C37118InputConfigProvider : IC37118ConfigProvider
    {
        private readonly C37118State _state;

        public C37118InputConfigProvider(C37118State state)
        {
            _state = state;
        }

        public ConfigurationFrame ConfigFrame { get { return _state.InputConfig; } }
    }

    /// <summary>
    /// Gives the configuration frame sent to external PDCs.
    /// </summary>
    public class C37118OutputConfigProvider : IC37118ConfigProvider
    {
        private readonly C37118State _state;

        public C37118OutputConfigProvider(C37118State state)
        {
            _state = state;
        }

        public ConfigurationFrame ConfigFrame { get { return _state.OutputConfig; } }
    }
}
