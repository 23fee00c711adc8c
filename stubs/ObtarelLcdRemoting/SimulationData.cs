/*
 * Stand-in for the simulator program's reply (a host): the bytes the simulated device sent.
 */
using System;

namespace ObtarelLcdRemoting
{
    [Serializable]
    public class SimulationData
    {
        public byte[] Buffer { get; set; }
    }
}
