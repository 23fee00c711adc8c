
/*
 * Base vector quantity whose Id only subclasses can set and whose Name subclasses override.
 */
namespace Obtarel.Pmu.Entities.Quantities
{
    public class VectorQuantity : IVectorQuantity
    {
        public long Id { get; protected set; }

        public virtual string Name { get; }
    }
}
