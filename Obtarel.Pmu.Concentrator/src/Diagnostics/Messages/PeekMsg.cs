/*
 * Carries an address and a byte count as settable properties.
 */
namespace Obtarel.Pmu.Concentrator.Diagnostics.Messages
{
    internal class PeekMsg
    {
        public uint Address { get; set; }
        public int Bytes { get; set; }
    }
}
