/*
 * Sizes a request by frame rate, linearly from maxAt50fps at 50 fps up to maxAt1fps at 1 fps,
 * clamped to 1..maxAt1fps.
 */
using System;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.PacketTracking {
  internal class RequestSizeLimiter : IRequestSizeLimiter {
    private readonly double _ratio;
    private readonly double _offset;
    private readonly int _min;
    private readonly int _max;

    public RequestSizeLimiter(uint maxAt1fps, uint maxAt50fps) {
      if (maxAt1fps < maxAt50fps) {
        throw new ArgumentOutOfRangeException(string.Format("maxAt1Fps ({0}) should be LARGER than maxAt50Fps ({1})", maxAt1fps, maxAt50fps));
      }

      _ratio = (maxAt1fps - maxAt50fps) / 49.0;
      _offset = maxAt50fps;
      _max = (int)maxAt1fps;
      _min = 1;
    }

    public int GetRequestLength(Fps fps) {
      // Example with 1000 and 20: the ratio is 20, so 25 fps gives 520, and 60 fps gives -180,
      // clamped to 1.
      return ((int)Math.Round((50 - fps.Value) * _ratio + _offset)).LimitTo(_min, _max);
    }
  }
}
