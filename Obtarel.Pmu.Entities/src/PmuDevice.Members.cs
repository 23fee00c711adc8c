namespace Obtarel.Pmu.Entities
{
    public partial class PmuDevice
    {
        /// <summary>
        /// The serial number the device reports.
        /// </summary>
        public virtual string Serial { get; set; }
    }
}
