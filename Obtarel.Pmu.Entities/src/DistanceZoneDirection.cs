namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Zone direction. Forward is the default value 0.
    /// </summary>
    public enum DistanceZoneDirection
    {
        Forward = 0, //!< Forward direction
        Reverse = 1, //!< Backward direction
        Undirected = 2 //!< Undirected
    }
}
