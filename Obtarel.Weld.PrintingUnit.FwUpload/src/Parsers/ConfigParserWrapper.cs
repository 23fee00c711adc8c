/*
 * Supplies a ParserWrapper preset with the identifier "PUCF". It has no members of its own, so
 * everything is inherited.
 */
using Obtarel.Async;
using Obtarel.Collections;
using Obtarel.Connections.Ports;
using Obtarel.Conversion;
using Obtarel.Serialization;
using Obtarel.Parsing;
using Obtarel.Weld.PrintingUnit.FwUpload;
using Obtarel.Weld.PrintingUnit.FwUpload.Messages;

namespace Obtarel.Weld.PrintingUnit.FwUpload.Parsers
{
    public class ConfigParserWrapper : ParserWrapper
    {
        public ConfigParserWrapper() : base("PUCF")
        {
        }
    }
}
