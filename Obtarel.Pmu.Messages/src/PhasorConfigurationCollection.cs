/*
 * Ordered, mutable list of quantity configurations, built on Collection<T> with no added behavior.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Obtarel.Pmu.Messages
{
    [CLSCompliant(false)]
    public class PhasorConfigurationCollection : Collection<IQuantityConfiguration>
    {
    }
}
