/*
 * A single shared header-options object that reports every capability as false and returns null
 * for DeviceTypeOverride. Unlike FrameParserOptions, it needs no PMU context.
 */
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Parsing;

namespace Obtarel.Pmu.Concentrator.PacketTracking.Parsers
{
  internal class MostCompatibleOptions : IParserHeaderOptions
  {
    /// <summary>
    /// Stateless, so one instance is shared by all callers.
    /// </summary>
    private static readonly MostCompatibleOptions _instance = new MostCompatibleOptions();
    public static MostCompatibleOptions Instance { get { return _instance; } }

    public bool GpsStatusesAreFlags { get { return false; } }
    
    public bool PacketIsAlways60FramesLong { get { return false; } }

    public bool DeviceReportsTemperature { get { return false; } }
    
    public bool DeviceSupportsWaveforms { get { return false; } }

    public PmuProperties? DeviceTypeOverride { get { return null; } }
  }
}
