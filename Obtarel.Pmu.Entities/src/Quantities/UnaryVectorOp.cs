
/*
 * Abstract base for operations on one vector quantity. The constructor stores the operand, and
 * Name is null unless a subclass overrides it.
 */
namespace Obtarel.Pmu.Entities.Quantities
{
    public abstract class UnaryVectorOp : IUnaryVectorOp
    {
        public long Id { get; protected set; }

        public virtual string Name { get;  }

        public IVectorQuantity Parent { get; protected set; }

        public UnaryVectorOp(IVectorQuantity parent)
        {
            Parent = parent;
        }
    }
}
