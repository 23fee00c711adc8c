/*
 * Kinds of parse outcome, stored as a byte; Success has the value zero.
 */
using System;

namespace Obtarel.Parsing
{
  /// <summary>
  /// Members take consecutive byte values from zero upward, so CrcError is 2, Fatal is 6 and
  /// NotAParserResult is 12.
  /// </summary>
  [Flags]
  public enum ParserResultType : byte
  {
    Success,
    NotEnoughData,
    CrcError,
    ErrorDuringParsing,
    UnsupportedData,
    FormattingError,
    Fatal,
    InvalidCookie,
    Corrupted,
    InvalidSource,
    BufferOverrun,
    FailedUserValidation,
    NotAParserResult,

    /// <summary>
    /// Each name from here on is an alias holding its target's value, so Ok compares equal to
    /// Success and CrcMismatch to CrcError.
    /// </summary>
    Ok = Success,
    OK = Success,
    Completed = Success,
    InsufficientData = NotEnoughData,
    DataTooSmall = NotEnoughData,
    InvalidCrc = CrcError,
    InvalidCRCError = CrcError,
    WrongCrcValue = CrcError,
    CrcMismatch = CrcError,
    CrcBad = CrcError,
    Crc = CrcError,
    FrameCksErr = CrcError,
    Error = ErrorDuringParsing,
    ParserError = ErrorDuringParsing,
    Unsupported = UnsupportedData,
    NotSupported = UnsupportedData,
    SyntaxError = FormattingError,
    SemanticError = FormattingError,
    /// <summary>
    /// These three cookie aliases all carry InvalidCookie's value, 7.
    /// </summary>
    WrongCookie = InvalidCookie,
    CookieMismatch = InvalidCookie,
    NoMatch = InvalidCookie,
    TotalInvalidData = Corrupted
  }
}
