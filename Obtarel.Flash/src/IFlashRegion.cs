/*
 * A block of bytes at a start address, where EndAddress is the inclusive last byte.
 */
namespace Obtarel.Flash
{
    public interface IFlashRegion
    {
        uint StartAddress { get; }
        uint EndAddress { get; }
        byte[] Data { get; }
    }
}
