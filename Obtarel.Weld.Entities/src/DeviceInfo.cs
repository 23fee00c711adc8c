using ProtoBuf;

namespace Obtarel.Weld.Entities
{
  [ProtoContract]
  public class DeviceInfo : IDeviceInfo
  {
    [ProtoMember( 1 )]
    public int FwBuildRaw { get; set; }

    ushort IDeviceFirmwareInfo.FWBuildRaw
    {
      get { return (ushort)FwBuildRaw; }
    }

    [ProtoMember( 2 )]
    public string SerialNumber { get; set; }

    /// <remarks>
    /// Some imagescript code relies on this is mostly implemented to allow using this
    /// Entity in in-memory collections (it's a result of having copy-paste this class from v3).
    /// Using a strongly-typed class for the firmware string would be way better, but because this
    /// is currently an internal-use only program, it's okay.
    /// </remarks>
    public bool Equals(IDeviceInfo other)
    {
      if (other == null)
      {
        return false;
      }
      if (ReferenceEquals(this, other))
      {
        return true;
      }
      return FwBuildRaw == other.FWBuildRaw && SerialNumber == other.SerialNumber;
    }

    public override bool Equals(object obj)
    {
      return Equals(obj as IDeviceInfo);
    }
    
    public override int GetHashCode()
    {
      var hash = 51;
      hash = hash * 17 + FwBuildRaw;
      if (SerialNumber != null)
      {
        hash = hash * 17 + SerialNumber.GetHashCode();
      }
      return hash;
    }
  }
}
