/*
 * A numbered block of bytes, one piece of a larger download.
 */
using Obtarel.Collections;

namespace Obtarel.Weld.Communication.Messages
{
    public interface IPartialDataBlock
    {
        int BlockNumber { get; }
        IIndexable<byte> Data { get; } 
    }
}
