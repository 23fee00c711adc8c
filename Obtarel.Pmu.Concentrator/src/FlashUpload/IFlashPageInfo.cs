/*
 * Describes one flash page by its start, size and target memory location.
 */
using Obtarel.Conversion;

namespace Obtarel.Pmu.Concentrator.FlashUpload
{
    public interface IFlashPageInfo
    {
        ushort PageStart { get; }
        ushort PageSize { get; }
        FlashMemoryLocation Type { get; }
    }
}
