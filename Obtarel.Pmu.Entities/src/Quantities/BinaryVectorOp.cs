
/*
 * Abstract base for operations on two vector quantities. The constructor stores both operands, and
 * Name is null unless a subclass overrides it.
 */
namespace Obtarel.Pmu.Entities.Quantities
{
    public abstract class BinaryVectorOp : IBinaryVectorOp
    {
        public long Id { get; protected set; }

        public virtual string Name { get; }

        public IVectorQuantity Left { get; protected set; }

        public IVectorQuantity Right { get; protected set; }

        public BinaryVectorOp(IVectorQuantity left, IVectorQuantity right)
        {
            Left = left;
            Right = right;
        }
    }
}
