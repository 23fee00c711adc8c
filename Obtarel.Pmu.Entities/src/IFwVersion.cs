/*
 * Firmware version parts: major, bootloader and program numbers, an unofficial flag, and a branch.
 */
namespace Obtarel.Pmu.Entities
{
    public interface IFwVersion
    {
        ushort Major { get; }
        ushort BootloaderFw { get; }
        ushort ProgramFw { get; }
        bool IsUnofficial { get; }
        string Branch { get; }
    }
}
