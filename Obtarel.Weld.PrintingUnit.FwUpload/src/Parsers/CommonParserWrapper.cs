/*
 * Supplies a ParserWrapper preset with the fixed identifier "PUFU". It adds nothing else, so all
 * parsing behaviour comes from the base class.
 */
using Obtarel.Async;
using Obtarel.Collections;
using Obtarel.Connections.Ports;
using Obtarel.Conversion;
using Obtarel.Serialization;
using Obtarel.Parsing;
using Obtarel.Weld.PrintingUnit.FwUpload.Messages;

namespace Obtarel.Weld.PrintingUnit.FwUpload.Parsers
{
    /// <summary>Class that can parse response from Common communication.</summary>
    public class CommonParserWrapper : ParserWrapper
    {
        public CommonParserWrapper() : base("PUFU")
        {
        }
    }
}
