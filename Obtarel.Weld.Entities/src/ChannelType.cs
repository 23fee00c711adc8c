namespace Obtarel.Weld.Entities {
    public enum ChannelType {
        Disabled = 0,
        AverageRectified,
        Average,
        AC,
        Void = Disabled,
        U = AverageRectified,
        I = Average,
        P = AC
    }
}
