/*
 * Text block kinds take values 0 to 5. The names from WeldingBlock down are aliases, so
 * WeldingBlock and Stx both equal Header (1).
 */
namespace Obtarel.Weld.Entities {
    public enum TextBlockType {
        Undefined = 0,
        Header,
        IpText,
        ArcText,
        FinalReport,
        InvalidRecord,
        WeldingBlock = Header,
        GrindingBlock = IpText,
        TrimmingBlock = ArcText,
        MoldingBlock = FinalReport,
        TestBlock = InvalidRecord,
        Stx = Header
    }
}
