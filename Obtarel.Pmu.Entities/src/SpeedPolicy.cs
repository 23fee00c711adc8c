namespace Obtarel.Pmu.Entities
{
	/// <summary>
	/// No explicit values, so Full is 0 and is the default.
	/// </summary>
	public enum SpeedPolicy
	{
		Full,
		Relaxed,
		// Only IfBackloggedUseFps1 lets a range go slower.
		Normal = Full,
		ExactOrFaster = Full,
		GreaterOrEqual = Full,
		FailOnUnavailable = Full,
		IgnoreCurrentSpeedPolicy = Full,
		IfBackloggedUseFps1 = Relaxed,
	}
}
