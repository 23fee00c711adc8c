namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// A measurement that knows the device it came from.
    /// </summary>
    public interface IPmuMeasurement : IMeasurement, IHasPmuId
    {
    }

    /// <summary>
    /// A writable measurement of one device.
    /// </summary>
    public interface IMutablePmuMeasurement : IPmuMeasurement, IMutableMeasurement
    {
        new int PmuId { get; set; }
        new long Timestamp { get; set; }
        long ReportedTicks { get; }
    }

    /// <summary>
    /// One frame of one device in flat form, as read straight from the packet and phasor tables.
    /// </summary>
    public interface ISimplePhasor : IHasPmuId
    {
        long ReportedTicks { get; }
        long MessageCounter { get; }
        long QualityInfo { get; }
        long TimeReceived { get; }
        GpsStatus GpsStatus { get; }
        PacketStatus Status { get; }
        float UNreal { get; }
        float UNimag { get; }
        float U1real { get; }
        float U1imag { get; }
        float U2real { get; }
        float U2imag { get; }
        float U3real { get; }
        float U3imag { get; }
        float INreal { get; }
        float INimag { get; }
        float I1real { get; }
        float I1imag { get; }
        float I2real { get; }
        float I2imag { get; }
        float I3real { get; }
        float I3imag { get; }
        float Freq { get; }
        int NativeFlags { get; }
        long Digitals0 { get; }
        long ExtendedFlags0 { get; }
    }
}
