/*
 * A weld record whose content is a settable array of IBlock entries.
 */
namespace Obtarel.Weld.Entities {
    public interface IIpRecord : IObtarelWeldRecord {
        IBlock[] Blocks { get; set; }
    }
}
