/*
 * Names two checksum kinds: CRC-16 and Modbus.
 */
namespace Obtarel.Checksums
{
  public enum ChecksumType
  {
    Crc16,
    ModBus
  }
}
