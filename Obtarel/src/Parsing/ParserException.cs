/*
 * Raised by a parser that recognised its message but found content it cannot accept.
 */
using System;

namespace Obtarel.Parsing
{
  public class ParserException : Exception
  {
    public ParserException(string message) : base(message)
    {
    }
  }
}
