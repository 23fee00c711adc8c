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

		// Negative checks value - expected, as Swell does.
		Negative = Swell,
		HigherThan = Swell,
	}
}
