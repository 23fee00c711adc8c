/*
 * Selects how a channel getter treats angles: unchanged, unwrapped or normalized.
 */
namespace Obtarel.Pmu.Analysis.ChannelGetters
{
    public enum AngleAdjustment
    {
        None,
        Unwrap,
        Normalize
    }
}
