namespace Obtarel.MathExt
{
    /// <summary>
    /// A point of a graph: X is usually a time, Y the value at it.
    /// </summary>
    public struct Point
    {
        public double X { get; }

        public double Y { get; }

        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }
    }
}
