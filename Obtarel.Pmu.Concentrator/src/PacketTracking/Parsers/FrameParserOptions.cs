/*
 * Supplies parser header options taken from a PMU context's capabilities, which are read again on
 * each property access. PacketIsAlways60FramesLong is false here but virtual. DeviceTypeOverride
 * is a plain settable value that starts as null.
 */
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Parsing;

namespace Obtarel.Pmu.Concentrator.PacketTracking.Parsers
{
  internal class FrameParserOptions : IParserHeaderOptions
  {
    private readonly IPmuContext _pmuContext;

    public FrameParserOptions(IPmuContext ctx)
    {
      // A null context throws here rather than on the first property read.
      ObjectExt.ThrowIfNull(ctx, "ctx");
      _pmuContext = ctx;
    }

    public bool GpsStatusesAreFlags { get { return _pmuContext.Capabilities.GpsStatusReportedAsFlags; } }

    public virtual bool PacketIsAlways60FramesLong { get { return false; } }

    public bool DeviceReportsTemperature { get { return _pmuContext.Capabilities.DeviceReportsTemperature; } }

    public bool DeviceSupportsWaveforms { get { return _pmuContext.Capabilities.SupportsWaveforms; } }

    public PmuProperties? DeviceTypeOverride { get; set; }
  }
}
