/*
 * Reuses the record request with record number 0xFFFF and the chosen block.
 */
namespace Obtarel.Weld.Communication.Commands
{
    public class FlashDownloadCommand : RecordRequestCommand // Hack, FFFF,0
    {
        public FlashDownloadCommand(int blockNumber = 0) : base(0xffff, blockNumber)
        {
        }
    }
}
