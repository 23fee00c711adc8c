namespace Obtarel.Pmu.Remoting
{
    /// <summary>
    /// A message carried between the concentrator and its consoles inside an InterProcMsgWrapper;
    /// SerializationConfiguration registers every class of this assembly that implements it.
    /// </summary>
    public interface IInterProcMessage
    {
    }
}
