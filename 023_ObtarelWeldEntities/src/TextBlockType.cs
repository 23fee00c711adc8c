namespace Obtarel.Weld.Entities {
    public enum TextBlockType {
        Undefined = 0,
        Header,
        IpText,
        ArcText,
        FinalReport,
        InvalidRecord
    }
}
