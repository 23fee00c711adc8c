namespace Obtarel.Pmu.Entities
{
	/// <summary>
	/// Both is 0, so a default-initialized value means both directions.
	/// </summary>
	public enum ThresholdDirection
	{
		Both = 0,
		Dip = 1,
		Swell = 2,

		// Names used by the other parts: Negative checks value - expected, as Swell does.
		Negative = Swell,
		// Name the concentrator (011) uses.
		HigherThan = Swell,
	}
}
