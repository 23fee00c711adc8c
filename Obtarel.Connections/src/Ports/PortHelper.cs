/*
 * Shared zero-length byte array, so no new empty buffer is allocated each time.
 */
using System.IO.Ports;
using Obtarel.Connections.PortProviders;
using Obtarel.Extensions;

namespace Obtarel.Connections.Ports
{
    class PortHelper
    {
        public static readonly byte[] EmptyBuffer = new byte[0];
    }
}
