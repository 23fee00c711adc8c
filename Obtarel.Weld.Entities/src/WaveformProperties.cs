using ProtoBuf;

namespace Obtarel.Weld.Entities
{
  [ProtoContract]
  public class WaveformProperties
  {
    // The WPR Peak values read off the Obtarel Weld, eg. from the header
    // The values have already been scaled and is in Voltage / Ampere values
    // in the units: Volt, Ampere, microsecond, kilohertz, etc
    [ProtoMember(3)] public float PeakU { get; set; }
    [ProtoMember(4)] public float PeakI { get; set; }
    [ProtoMember(5)] public float PeakMs { get; set; }

    // The WPR Base values read off the Obtarel Weld, eg. from the header
    // The values have already been scaled and is in Voltage / Ampere values
    // in the units: Volt, Ampere, microsecond, kilohertz, etc
    [ProtoMember(6)] public float BaseU { get; set; }
    [ProtoMember(7)] public float BaseI { get; set; }
    [ProtoMember(8)] public float BaseMs { get; set; }

    [ProtoMember(9)] public float Freq { get; set; }
    [ProtoMember(10)] public float Trig_I { get; set; }

    public override string ToString()
    {
      return RawProperties.ToStringSafe();
    }

    public WaveformProperties()
    {
      RawProperties = new RawProperties();
    }

    public RawProperties RawProperties { get; set; }
  }

  // These are the raw values stored in the Waveform Properties Record
  [ProtoContract]
  public class RawProperties
  {
    [ProtoMember(1)] public ushort GainU { get; set; }
    [ProtoMember(2)] public ushort GainI { get; set; }

    [ProtoMember(3)] public short PeakU { get; set; }
    [ProtoMember(4)] public short PeakI { get; set; }
    [ProtoMember(5)] public ushort PeakMs { get; set; }

    [ProtoMember(6)] public short BaseU { get; set; }
    [ProtoMember(7)] public short BaseI { get; set; }
    [ProtoMember(8)] public ushort BaseMs { get; set; }

    [ProtoMember(9)] public ushort Freq { get; set; }
    [ProtoMember(10)] public short Trig_I { get; set; }
    [ProtoMember(11)] public ushort Spare { get; set; }

    [ProtoMember(12)] public int TotalLengthInBytes { get; set; }
  }
}
