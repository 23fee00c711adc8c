using Obtarel.Collections;
using Obtarel.Parsing;
using System.Text;

namespace Obtarel.Pmu.Concentrator.PmuState.Messages
{
    /// <summary>Holds stack dump message.</summary>
    public class StackDump
    {
        readonly byte[] _rawMessage;

        /// <summary>Raw message with the full memory (512 bytes.)</summary>
        public byte[] RawMessage { get { return _rawMessage; } }
        

        /// <summary>Constructor.</summary>
        /// <param name="data">Raw message.</param>
        public StackDump(byte[] data)
        {
            // Keeps the caller's array without copying, so later changes to it show up here.
            _rawMessage = data;
        }


        /// <summary>Returns full stack dump in ASCII format.</summary>
        /// <returns>ASCII string.</returns>
        public override string ToString()
        {
            var str = new StringBuilder();
            // Renders the whole buffer; a null array throws here.
            ParserErrorLogger.AppendAsAscii(_rawMessage.AsIndexable(), _rawMessage.Length, str);
            return str.ToString();
        }
    }
}
