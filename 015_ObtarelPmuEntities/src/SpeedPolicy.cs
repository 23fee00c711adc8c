namespace Obtarel.Pmu.Entities
{
	/// <summary>
	/// No explicit values, so Full is 0 and is the default.
	/// </summary>
	public enum SpeedPolicy
	{
		Full,
		Relaxed
	}
}
