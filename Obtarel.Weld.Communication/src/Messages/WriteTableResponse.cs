/*
 * A simple response that also reports which table and row the write concerned.
 */
using System;

using Obtarel.Extensions;
using Obtarel.Parsing;

namespace Obtarel.Weld.Communication.Messages
{
    public class WriteTableResponse : SimpleResponse
    {
        public Byte TableID { get; set; }
        public Byte TableRow { get; set; }
    }
}
