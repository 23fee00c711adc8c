namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// 64 digital inputs and outputs of one frame as one flag word.
    /// </summary>
    public struct DigitalChannel64x
    {
        public DigitalChannel64x(long flags)
        {
            Flags = flags;
        }

        public long Flags { get; }

        public override string ToString() => Flags.ToString("X16");
    }
}
