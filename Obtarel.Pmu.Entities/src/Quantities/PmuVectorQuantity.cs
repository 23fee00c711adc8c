
/*
 * Binds a generic vector quantity to one PMU id, and its name joins both: PMU id 3 with generic
 * name Ua gives PMU#3_Ua.
 */
namespace Obtarel.Pmu.Entities.Quantities
{
    public class PmuVectorQuantity : VectorQuantity
    {
        public override string Name => $"PMU#{PmuId}_{Generic.Name}";

        public int PmuId { get; protected set; }

        public IVectorQuantity Generic { get; protected set; }

        public PmuVectorQuantity(int pmuId, IVectorQuantity quantity)
        {
            PmuId = pmuId;
            Generic = quantity;
        }
    }
}
