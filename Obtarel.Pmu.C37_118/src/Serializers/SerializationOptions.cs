/*
 * Holds one setting: a map from integer keys to phasor component types.
 */
using System.Collections.Generic;
using Obtarel.Pmu.C37_118.Messages;

namespace Obtarel.Pmu.C37_118.Serializers
{
    public class SerializationOptions
    {
        /// <summary>
        /// Starts empty; callers may fill it or replace it.
        /// </summary>
        public Dictionary<int, PhasorComponentType> PhasorComponentMapping = new Dictionary<int, PhasorComponentType>();
    }
}
