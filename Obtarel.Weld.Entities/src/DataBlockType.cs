/*
 * Data block kinds run from 0 to 3. ErrorBlock, Dumb and SurveyBlock are aliases of SingleIP,
 * ArcTotals and PassTotals (1 to 3).
 */
namespace Obtarel.Weld.Entities {
    public enum DataBlockType {
        Undefined = 0,
        SingleIP,
        ArcTotals,
        PassTotals,
        ErrorBlock = SingleIP,
        Dumb = ArcTotals,
        SurveyBlock = PassTotals
    }
}
