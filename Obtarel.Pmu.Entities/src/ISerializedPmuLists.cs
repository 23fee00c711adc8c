/*
 * Three settable strings holding serialized PMU lists for view, admin and events.
 */
namespace Obtarel.Pmu.Entities
{
    public interface ISerializedPmuLists
    {
        string PmusView { get; set; }
        string PmusAdmin { get; set; }
        string PmusEvents { get; set; }
    }
}
