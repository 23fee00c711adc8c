/*
 * Stand-in for the simulator program's remoting interface (a host): the calls 005's Remoting port
 * makes.
 */
namespace ObtarelLcdRemoting
{
    public interface IPQSimulatedHandshake
    {
        void ClearBuffers();

        SimulationData ReadBuffer();

        void ExecuteCommand(byte[] command);
    }
}
