using Obtarel.Connections.Commands;
using Obtarel.Parsing;

namespace Obtarel.Weld.Communication.Commands
{

    /// <summary>
    /// Full message is in the form uMSGxx0000[...data...]0000
    /// This class automatically wraps provided uCxxxxx... message in uMSGxxxx[uCxxx...]0000 message, so the only thing that one have to
    /// do is to provide xx command numbers identifying the communication purpose.
    /// </summary>
    public abstract class AsciiCommandWrapper : AsciiCrcCommand
    {
        protected abstract string GetActualMessage(); // Should return result in in the form xx[xxxxx...], where first 2 bytes are command numbers
        public override string Cookie { get { return Config.MessageCookie; } }
        public override string Data { get { return GetActualMessage(); } }
      
        protected AsciiCommandWrapper() : base(LengthIncludes.LengthSupplied) { }
    }
}
