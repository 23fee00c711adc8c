/*
 * Kinds of parse outcome, stored as a byte; Success has the value zero.
 */
using System;

namespace Obtarel.Parsing
{
  [Flags]
  public enum ParserResultType : byte
  {
    Success,
    NotEnoughData,
    CrcError,
    ErrorDuringParsing,
    UnsupportedData
  }
}
