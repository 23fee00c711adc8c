namespace Obtarel.Pmu.Entities.Quantities
{
    /// <summary>
    /// A quantity whose values are phasors.
    /// </summary>
    public interface IVectorQuantity : IQuantity
    {
    }

    /// <summary>
    /// A quantity whose values are plain numbers.
    /// </summary>
    public interface IScalarQuantity : IQuantity
    {
    }
}
