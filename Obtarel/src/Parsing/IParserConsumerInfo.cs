/*
 * Untyped base of the parser/consumer pairing; cast it to the typed form to reach the parser and
 * its consumers.
 */
namespace Obtarel.Parsing
{
  public interface IParserConsumerInfo
  {
  }
}
