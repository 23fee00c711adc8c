/*
 * Holds the time base and phasor configuration list of a configuration frame, and shares one
 * default instance through Empty.
 */
using System;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Obtarel.Pmu.Messages
{
    [CLSCompliant(false)]
    public class ConfigFrame : IConfigFrame
    {
        public static IConfigFrame Empty
        {
            get { return _empty; }
        }
        /// <summary>
        /// Created once when the type initializes, so every caller of Empty receives this same
        /// object.
        /// </summary>
        private static readonly ConfigFrame _empty = new ConfigFrame();

        public UInt24 TimeBase { get; set; }

        public PhasorConfigurationCollection PhasorsConfig { get; private set; }

        public ConfigFrame()
        {
            // Default time base is UInt24.FromLowBits(1000000), with an empty PhasorsConfig list.
            TimeBase = UInt24.FromLowBits(1000000);
            PhasorsConfig = new PhasorConfigurationCollection();
        }
    }
}
