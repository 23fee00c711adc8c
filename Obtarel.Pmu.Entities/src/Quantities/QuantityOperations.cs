/*
 * Interfaces for quantity expression nodes. Every node has an id and a name, IDbQuantity carries a
 * QuantityType and a phase number, and operation nodes hold their operands as Left and Right or as
 * Parent. Vector and scalar operations are kept apart by type. The internal IVectorToScalarOp
 * gives a scalar quantity from a vector operand, and the array interfaces group several quantities
 * of one kind.
 */
using Obtarel.Pmu.Entities.Quantities;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Entities.Quantities
{
    public interface IBinaryVectorOp : IVectorQuantity, IQuantity
    {
        IVectorQuantity Left { get; }
        IVectorQuantity Right { get; }
    }

    public interface IUnaryVectorOp : IVectorQuantity, IQuantity
    {
        IVectorQuantity Parent { get; }
    }

    interface IVectorToScalarOp : IScalarQuantity, IQuantity
    {
        IVectorQuantity Parent { get; }
    }

    public interface IBinaryScalarOp : IScalarQuantity, IQuantity
    {
        IScalarQuantity Left { get; }
        IScalarQuantity Right { get; }
    }

    public interface IUnaryScalarOp : IScalarQuantity, IQuantity
    {
        IScalarQuantity Parent { get; }
    }

    public interface IDbQuantity : IQuantity
    {
        QuantityType Quantity { get; }
        int PhaseNumber { get; }
    }

    public interface IScalarArray : IQuantity
    {
        IScalarQuantity[] Scalars { get; }
    }
    public interface IVectorArrayQuantity : IQuantity
    {
        IVectorQuantity[] Vectors { get; }
    }

    public interface IQuantity
    {
        long Id { get; }
        string Name { get; }
    }
}
