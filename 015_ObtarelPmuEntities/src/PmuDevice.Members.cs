namespace Obtarel.Pmu.Entities
{
    public partial class PmuDevice
    {
        /// <summary>
        /// The serial number the device reports; the concentrator (011) reads it into the device's
        /// context.
        /// </summary>
        public virtual string Serial { get; set; }
    }
}
