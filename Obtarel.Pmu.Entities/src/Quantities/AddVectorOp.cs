/*
 * Pairs a left and a right vector quantity under the operation name "add".
 */
namespace Obtarel.Pmu.Entities.Quantities
{
    public class AddVectorOp : BinaryVectorOp
    {
        public override string Name
        {
            get { return "add"; }
        }

        public AddVectorOp(VectorQuantity left, VectorQuantity right)
            : base(left, right)
        {
        }
    }
}
