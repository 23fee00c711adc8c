namespace Obtarel.Weld.Entities {
    public enum ChannelType {
        Disabled = 0,
        AverageRectified,
        Average,
        AC
    }
}
