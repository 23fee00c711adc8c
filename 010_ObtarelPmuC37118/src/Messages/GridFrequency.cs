namespace Obtarel.Pmu.C37_118.Messages
{
    public enum GridFrequency
    {
        Undefined = 0,
        Hz50 = 1,
        Hz60 = 2
    }
}
