/*
 * Stores one configuration entry as a string key and a string value.
 */
namespace Obtarel.Pmu.Entities
{
    public class DbConfig
    {
        public string CfgKey { get; set; }
        public string CfgVal { get; set; }
    }
}
