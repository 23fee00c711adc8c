using System.IO;

namespace Obtarel.Flash.Parsers
{
    // On implementation:
    // ctor (StreamReader)
    public interface IFlashFileParser
    {
        IFlashData Parse();
    }
}
