/*
 * Internal contract that turns a frame rate into an integer request length.
 */
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Parsing;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    internal interface IRequestSizeLimiter
    {
        int GetRequestLength(Fps fps);
    }
}
