/*
 * Exposes a read-only C37.118 ConfigurationFrame to whatever code needs it.
 */
using Obtarel.Pmu.C37_118.Messages;

namespace Obtarel.Pmu.Concentrator.PmuState
{
    public interface IC37118ConfigProvider
    {
        ConfigurationFrame ConfigFrame { get; }
    }
}
