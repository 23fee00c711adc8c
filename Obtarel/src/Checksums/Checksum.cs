/*
 * The 16-bit checksum that the boot loader returns for a block of flash data ('C' command).
 * The device's own algorithm is not in the code; this is a chosen plain definition: the sum of
 * all bytes, modulo 65536. The boot-loader stand-in computes the same sum on its own.
 */
namespace Obtarel.Checksums
{
    public static class Checksum
    {
        public static ushort Calculate(byte[] data)
        {
            ushort sum = 0;
            foreach (var b in data)
            {
                sum += b;
            }
            return sum;
        }
    }
}
