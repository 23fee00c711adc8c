
/*
 * A unary vector operation that passes its parent to the base and adds no behavior.
 */
namespace Obtarel.Pmu.Entities.Quantities
{
    public class NegateVectorOp : UnaryVectorOp
    {
        public NegateVectorOp(IVectorQuantity parent)
            :base(parent)
        {
        }
    }
}
