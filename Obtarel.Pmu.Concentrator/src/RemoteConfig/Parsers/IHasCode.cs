namespace Obtarel.Pmu.Concentrator.RemoteConfig.Parsers
{
    /// <summary>
    /// A simple interface to return a constant (8-bit) code
    /// withing the 'Configuration Registers World'
    /// </summary>
    public interface IHasCode
    {
        /// <summary>
        /// Register code of the token; the code must fit in 8 bits.
        /// </summary>
        int Code { get; }
    }
}
