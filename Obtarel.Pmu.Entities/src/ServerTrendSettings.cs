namespace Obtarel.Pmu.Entities
{
    public class ServerTrendSettings
    {
        // ReSharper disable InconsistentNaming
        public bool C37useNeutralForPosSymm;
        public bool Pmu10000Istra;
        // ReSharper restore InconsistentNaming
    }
}
