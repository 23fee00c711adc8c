/*
 * Lists time units from second up to year in ascending order.
 */
namespace Obtarel
{
    public enum BaselineTimeInterval
    {
        Second,
        Minute,
        Hour,
        Day,
        Month,
        Year
    }
}
