/*
 * Common shape of parsed flash replies, exposing only the kind of reply.
 */
using Obtarel.Connections.Commands;

namespace Obtarel.Pmu.Concentrator.FlashUpload.Messages
{
    public interface IFlashUploadResponse
    {
        FlashResponseType Type { get; }
    }
}
