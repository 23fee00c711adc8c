/*
 * Outcome kinds for a wrapped result; Undefined is the zero default.
 */
namespace Obtarel.Threading
{
  public enum ResultWrapperType
  {
    Undefined,
    Success,
    Error,
    Exception,
    Timeout,
    Canceled,
    Disposed,
    GenericParserError = Error,
    SUCCESS = Success,
    Value = Success,
    ConsumerCanceled = Canceled
  }
}
