namespace Obtarel.Weld.Entities {
    public enum RecordType {
        Undefined = 0,
        IPRecord,
        WaveformSnapshot,
        Pulse
    }
}
