/*
 * Empty marker type that MissingRequestReceiveErrorParser returns. It carries no data.
 */
namespace Obtarel.Pmu.Concentrator.PacketTracking.Messages
{
  internal class MissingRequestReceiveError
  {
  }
}
