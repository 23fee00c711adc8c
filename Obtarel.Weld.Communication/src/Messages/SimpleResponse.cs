/*
 * Generic response carrying a parser result type and an error code, with a text form for logs;
 * ClearTableResponse adds nothing to it.
 */
using System;

using Obtarel.Extensions;
using Obtarel.Parsing;

namespace Obtarel.Weld.Communication.Messages
{
    public class ClearTableResponse : SimpleResponse { }

    public class SimpleResponse
    {
        public ParserResultType Type { get; set; }
        public int ErrorCode { get; set; }

        public override string ToString()
        {
            return "Response(type:{0}/code:{1})".FormatWith(Type, ErrorCode);
        }
    }
}
