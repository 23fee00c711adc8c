/*
 * An immutable holder for a range request's frame rate, speed policy, priority and source label,
 * exposed through IRangeRequestInfo. The constructor sets each field once with no validation. A
 * null source is kept as null and prints as empty in ToString.
 */
namespace Obtarel.Pmu.Entities
{
    public class RangeRequestInfo : IRangeRequestInfo
    {
        private readonly Fps _fps;
        public Fps Fps { get { return this._fps; } }
        private readonly SpeedPolicy _policy;
        public SpeedPolicy Policy { get { return this._policy; } }
        private readonly RequestPriority _priority;
        public RequestPriority Priority { get { return this._priority; } }
        private readonly string _source;
        public string Source { get { return this._source; } }

        public RangeRequestInfo(Fps fps, SpeedPolicy policy, string source, RequestPriority priority)
        {
            _policy = policy;
            _priority = priority;
            _fps = fps;
            _source = source;
        }

        public override string ToString()
        {
            return "(Fps:" + _fps + ",Policy:" + _policy + ",Priority:" + _priority + ",Source:" + _source + ")";
        }
    }
}
