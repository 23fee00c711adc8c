/*
 * Read-only description of a range request: frame rate, speed policy, priority and a source
 * string.
 */
using Obtarel.Collections;

namespace Obtarel.Pmu.Entities
{
    public interface IRangeRequestInfo
    {
		Fps	Fps	{ get; }
		SpeedPolicy Policy { get; }
		RequestPriority	Priority { get; }
		string Source { get; }
    }
}
