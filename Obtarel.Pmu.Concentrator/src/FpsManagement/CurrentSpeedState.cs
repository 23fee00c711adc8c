/*
 * Holds a default and a current frame rate, both starting at the speed given to the constructor.
 */
namespace Obtarel.Pmu.Concentrator.FpsManagement
{
	using Obtarel.Pmu.Entities;

	internal class CurrentSpeedState : ICurrentSpeedStateInternal
	{
		public Fps DefaultFps { get; set; }
		public Fps CurrentFps { get; set; }

		public CurrentSpeedState(Fps defaultSpeed)
		{
			DefaultFps = defaultSpeed;
			CurrentFps = defaultSpeed;
		}
	}
}
