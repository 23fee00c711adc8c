/*
 * Pairs a left and a right vector quantity under the operation name "sub", keeping left before
 * right.
 */
namespace Obtarel.Pmu.Entities.Quantities
{
    public class SubtractVectorOp : BinaryVectorOp
    {
        public override string Name
        {
            get { return "sub"; }
        }

        public SubtractVectorOp(VectorQuantity left, VectorQuantity right)
            : base(left, right)
        {
        }
    }
}
