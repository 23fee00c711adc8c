using System;

namespace Obtarel.Parsing
{
    /// <summary>
    /// Provides the result of the parsing of a block or part of it.
    /// </summary>
    [CLSCompliant(false)]
    public interface ICrcResult
    {
        /// <summary>
        /// Outcome of parsing the block or part, alongside both checksums for comparison.
        /// </summary>
        ParserResultType Type { get; }
        UInt16 CalculatedCrc { get; }
        UInt16 ReceivedCrc { get; }
    }
}
