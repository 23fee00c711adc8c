/*
 * Transport for a C37 connection: Tcp is 0 and Udp is 1.
 */
namespace Obtarel.Pmu.Entities
{
    public enum C37PortType
    {
        Tcp = 0,
        Udp = 1
    }
}
