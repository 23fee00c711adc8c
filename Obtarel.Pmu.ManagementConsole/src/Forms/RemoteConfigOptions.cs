/*
 * Holds one option, whether the Ethernet medium is supported.
 */
namespace Obtarel.Pmu.ManagementConsole.Forms
{
    public class RemoteConfigOptions
    {
        public bool SupportsEthernetMedium { get; set; }
    }
}
